/*
 * Each test runs the built uninstaller as a child process against a throwaway layout. The
 * constructor builds that layout under a fresh temporary root, and Dispose deletes it. Run starts
 * the program with redirected input and output, the stubs folder first on PATH and
 * SYSTEMD_UNIT_PATH set to the test's unit folder. The tests then check the exit code, the printed
 * text and the sorted folder listing from Entries. AssertUninstalled also waits for the folder to
 * empty after the process has exited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Xunit;

namespace Brilara.Honeypot.Uninstaller.Tests
{
    /// <summary>Runs the built uninstaller as its users do: from a fresh application folder that also
    /// holds data files, with the systemctl stand-in of stubs/ first on PATH.</summary>
    public sealed class UninstallTests : IDisposable
    {
        /// <summary>
        /// Kept in ordinal order because the tests compare it directly with the sorted output of
        /// Entries; these are the only entries expected right after a successful run.
        /// </summary>
        static readonly string[] programFiles = { "brilara-honeypot-common.dll", "uninstall", "uninstall.dll" };

        /// <summary>
        /// xUnit creates a new instance for each test case, so every test gets its own root and no
        /// state is shared.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory("uninstall-tests-").FullName;

        readonly string app;

        readonly string units;

        readonly string link;

        /// <summary>Lays out the application folder and a unit folder with the service enabled.</summary>
        public UninstallTests()
        {
            app = Path.Combine(root, "app");
            units = Path.Combine(root, "units");
            // The symlink marks the service as enabled; the tests read its LinkTarget to tell
            // enabled from disabled.
            link = Path.Combine(units, "multi-user.target.wants", "brilara-honeypot.service");
            Directory.CreateDirectory(Path.Combine(app, "captures", "2026"));
            Directory.CreateDirectory(Path.GetDirectoryName(link)!);
            // The runtimeconfig and deps files are copied too so the apphost can start from the
            // new folder, but they are not in programFiles, so they must be gone after
            // uninstalling.
            foreach (string file in programFiles.Concat(new[] { "uninstall.runtimeconfig.json", "uninstall.deps.json" }))
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(app, file));
            File.WriteAllText(Path.Combine(app, "honeypot.log"), "log");
            // A nested data file checks that subfolders are removed, not just top-level files.
            File.WriteAllText(Path.Combine(app, "captures", "2026", "session.bin"), "data");
            File.WriteAllText(Path.Combine(units, "brilara-honeypot.service"), "[Service]\n");
            File.CreateSymbolicLink(link, Path.Combine(units, "brilara-honeypot.service"));
        }

        /// <summary>Removes the temporary folders.</summary>
        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void AutoUninstallsWithoutPrompt()
        {
            (int exitCode, string output) = Run("-auto", "");

            Assert.Equal(0, exitCode);
            Assert.Contains("Program successfully uninstalled.", output);
            // With no "(y/n)" text in the output, the program never prompted.
            Assert.DoesNotContain("(y/n)", output);
            AssertUninstalled();
        }

        [Fact]
        public void InteractiveAsksAgainOnIllegalAnswerThenUninstalls()
        {
            (int exitCode, string output) = Run("", "maybe\ny\n\n");

            Assert.Equal(0, exitCode);
            // The one bad answer "maybe" must give exactly one retry message before "y" is
            // accepted.
            Assert.Single(Regex.Matches(output, "Illegal answer\\."));
            Assert.Contains("Program successfully uninstalled.", output);
            AssertUninstalled();
        }

        [Theory]
        [InlineData("n\n")]
        [InlineData("")]
        public void InteractiveNoOrEndOfInputTouchesNothing(string input)
        {
            // Snapshot taken before the run so the test can prove nothing changed.
            string[] before = Entries(app);

            (int exitCode, string output) = Run("", input);

            Assert.Equal(0, exitCode);
            Assert.Contains("Exiting...", output);
            Assert.DoesNotContain("Stopping the service", output);
            Assert.Equal(before, Entries(app));
            // A non-null LinkTarget means the symlink still exists, so the service stays enabled.
            Assert.NotNull(new FileInfo(link).LinkTarget);
        }

        [Fact]
        public void UnknownServiceReportsErrorsAndStillDeletesFiles()
        {
            // With the unit gone, the stub systemctl cannot find the service, which should yield
            // exactly two error lines and exit code 1.
            File.Delete(link);
            File.Delete(Path.Combine(units, "brilara-honeypot.service"));

            (int exitCode, string output) = Run("-auto", "");

            Assert.Equal(1, exitCode);
            // Multiline makes ^ match at each line start, so this counts lines that begin with
            // "Error: ".
            Assert.Equal(2, Regex.Matches(output, "^Error: ", RegexOptions.Multiline).Count);
            Assert.Contains("THERE ARE ERRORS", output);
            Assert.Equal(programFiles, Entries(app));
        }

        /// <summary>Checks that the service is disabled, that only the program files are left right
        /// after the exit, and that the self-delete script removes them a few seconds later.</summary>
        void AssertUninstalled()
        {
            // A null LinkTarget means the link is gone, so the service has been disabled.
            Assert.Null(new FileInfo(link).LinkTarget);
            Assert.Equal(programFiles, Entries(app));
            // Polls for at most 100 × 100 ms = 10 seconds and stops as soon as the folder is
            // empty.
            for (int i = 0; i < 100 && Entries(app).Length > 0; i++)
                Thread.Sleep(100);
            Assert.Empty(Entries(app));
        }

        /// <summary>Runs the uninstaller from its folder with the given arguments and input.</summary>
        (int exitCode, string output) Run(string arguments, string input)
        {
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(app, "uninstall"), arguments)
            {
                WorkingDirectory = app,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            // Prepending the stubs folder makes its systemctl be found before any system one.
            start.Environment["PATH"] = StubsFolder() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            start.Environment["SYSTEMD_UNIT_PATH"] = units;

            using Process process = Process.Start(start)!;
            // Output is read before input is written, so a full output pipe cannot block the child
            // while the test writes.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            if (input.Length > 0)
                process.StandardInput.Write(input);
            // Closing stdin signals end of input; with empty input this is the whole answer.
            process.StandardInput.Close();
            if (!process.WaitForExit(30000))
            {
                // Kill(true) also ends any processes the uninstaller started.
                process.Kill(true);
                Assert.Fail("The uninstaller did not exit.");
            }
            return (process.ExitCode, output.Result);
        }

        /// <summary>The names of the files and folders in a folder, sorted.</summary>
        static string[] Entries(string folder) =>
            Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray()!;

        /// <summary>The repository's stubs/ folder, found above the test's output folder.</summary>
        static string StubsFolder()
        {
            DirectoryInfo? folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the output folder until a parent holds stubs/systemctl.
            while (!File.Exists(Path.Combine(folder!.FullName, "stubs", "systemctl")))
                folder = folder.Parent;
            return Path.Combine(folder.FullName, "stubs");
        }
    }
}
