/*
 * Removes an installed program: after an optional yes/no confirmation it stops and unregisters its
 * service through the platform's service manager, then deletes everything under the application
 * folder except the uninstaller's own three files. Each step reports failures on the console and
 * sets a shared error flag rather than aborting, so later steps still run, and Main turns the flag
 * into exit code 1. Last, a foreground thread writes and starts a temporary shell script. The
 * script waits a few seconds, so this process can exit first, then deletes those three files and
 * itself.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

using Brilara.Honeypot.Classes;
using Brilara.Honeypot.Enumerations;

namespace Brilara.Honeypot.Uninstaller
{
    /// <summary>Host application.</summary>
    internal class Program
    {
        /// <summary>
        /// Computed once. It picks Windows or Unix tools, the script syntax, and case-insensitive
        /// or ordinal path comparison everywhere below.
        /// </summary>
        static readonly bool isWindows = ElementalTool.RunningOS == OsTypes.Windows;

        /// <summary>
        /// The executable has no extension on non-Windows hosts; this is the only file name that
        /// differs by platform.
        /// </summary>
        static readonly string shortAssemblyName = ElementalTool.RunningOS == OsTypes.Windows ? "uninstall.exe" : "uninstall";

        /// <summary>
        /// This path, the next one and assemblyName are skipped by DeleteFiles and removed later by
        /// the script from DeleteMe, so a file the uninstaller needs while running must be listed
        /// in all three places.
        /// </summary>
        static readonly string assemblyNameDll = Path.Combine(ElementalTool.FolderApplication, "uninstall.dll");

        static readonly string assemblyNameCommon = Path.Combine(ElementalTool.FolderApplication, "brilara-honeypot-common.dll");

        /// <summary>
        /// Must stay declared after shortAssemblyName: static initializers run in textual order,
        /// and an earlier position would pass null to Path.Combine, which throws.
        /// </summary>
        static readonly string assemblyName = Path.Combine(ElementalTool.FolderApplication, shortAssemblyName);

        /// <summary>
        /// Set by any failing step and never cleared; Main reads it once, after deletion, to choose
        /// exit code 1 instead of 0.
        /// </summary>
        static bool errors;

        /// <summary>
        /// Skips both the confirmation and the final wait for Enter, so the run needs no console
        /// input.
        /// </summary>
        static bool automatic;

        #region Entry point

        /// <summary>Entry point.</summary>
        /// <param name="args"><c>string[]</c> with command line arguments.</param>
        /// <returns><c>int</c> for the exit code.</returns>
        private static int Main(string[] args)
        {
            // Only the first argument is examined, trimmed and compared case-insensitively, so "
            // -AUTO" also matches; any other arguments are ignored.
            if ((args.Length > 0) && args[0].Trim().Equals("-auto", StringComparison.OrdinalIgnoreCase))
                automatic = true;

            Console.WriteLine();
            Console.WriteLine("Brilara Honeypot uninstaller.");

            if (!automatic)
            {
                Console.WriteLine();
                // Answering n, or closing input, returns 0 before anything is touched, so a
                // cancelled run also exits with success.
                if (!PromptYesNo("Do you really want to uninstall the program? (y/n)"))
                {
                    Console.WriteLine("Exiting...");
                    return 0;
                }
            }

            // The service is stopped before it is unregistered and its files deleted, so it no
            // longer holds them open. Failures are recorded in errors and do not prevent the later
            // steps.
            StopService();
            UninstallService();

            // topLevel true prints the heading once and keeps the application folder itself.
            DeleteFiles(ElementalTool.FolderApplication, true);

            int ret;
            if (errors)
            {
                Console.WriteLine();
                Console.WriteLine("THERE ARE ERRORS");
                ret = 1;
            }
            else
            {
                Console.WriteLine();
                Console.WriteLine("Program successfully uninstalled.");
                ret = 0;
            }

            if (!automatic)
            {
                Console.WriteLine();
                Console.WriteLine("Press enter to exit");
                Console.ReadLine();
            }

            // Runs after the Enter prompt, so the script's delay starts only once the user is
            // done. Main returns right after starting the thread, but because the thread is
            // foreground the process lives until DeleteMe has launched the script.
            DeleteThread();

            return ret;
        }
        #endregion

        /// <summary>Delete thread.</summary>
        static void DeleteThread()
        {
            // A background thread would be ended when Main returns, possibly before the script is
            // written or started.
            Thread thread = new Thread(DeleteMe) { IsBackground = false };
            thread.Start();
        }

        /// <summary>Method to delete our own file.</summary>
        static void DeleteMe()
        {
            // Create a temporary file.
            string tempBatPath = Path.Combine(ElementalTool.FolderTemporary, Guid.NewGuid().ToString());
            // The GUID name avoids clashes in the temporary folder; the extension is chosen to
            // match the interpreter started below.
            if (isWindows) tempBatPath = Path.ChangeExtension(tempBatPath, ".bat");
            else tempBatPath = Path.ChangeExtension(tempBatPath, ".sh");
            using (FileStream fsBat = new FileStream(tempBatPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                // Write to the temporary file.
                using (StreamWriter sw = new StreamWriter(fsBat, new UTF8Encoding(false)))
                {
                    if (isWindows)
                    {
                        // The script waits about three seconds (timeout, with ping as a fallback
                        // if timeout fails), force-deletes the three skipped files with errors
                        // hidden, then deletes itself through %~f0, its own full path.
                        sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "\r\n@echo off\r\n\r\ntimeout /t 3 /nobreak >nul 2>&1 || ping 127.0.0.1 -n 4 >nul\r\n\r\ndel /f /q \"{0}\" 2>nul\r\ndel /f /q \"{1}\" 2>nul\r\ndel /f /q \"{2}\" 2>nul\r\n\r\ndel /f /q \"%~f0\" 2>nul\r\n\r\n", assemblyName, assemblyNameDll, assemblyNameCommon));
                    }
                    else
                    {
                        // Written with \r\n, then converted to \n, because bash would read a
                        // trailing carriage return as part of each command and file name. The
                        // script sleeps 3 seconds, removes the three files, then removes itself
                        // through $0.
                        sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "\r\n\r\n#!/usr/bin/env bash\r\n\r\nset -u    \r\n\r\nsleep 3\r\n\r\nrm -f -- \\\r\n    \"{0}\" \\\r\n    \"{1}\" \\\r\n    \"{2}\"\r\n\r\n\r\nrm -f -- \"$0\" 2>/dev/null || :\r\n\r\n", assemblyName, assemblyNameDll, assemblyNameCommon).Replace("\r\n", "\n"));
                    }

                    // The script must be complete on disk and closed before the interpreter opens
                    // it. UTF8Encoding(false) writes no byte-order mark, which would otherwise
                    // come before the first command.
                    sw.Flush();
                    sw.Close();
                    fsBat.Close();

                    // Create a new process to execute the temporary batch file.
                    ProcessStartInfo processStartInfo = new ProcessStartInfo();
                    if (isWindows)
                    {
                        processStartInfo.FileName = "cmd.exe";
                        processStartInfo.Arguments = $"/C \"{tempBatPath}\"";
                        processStartInfo.RedirectStandardOutput = true;
                        processStartInfo.RedirectStandardError = true;
                        processStartInfo.UseShellExecute = false;
                        processStartInfo.CreateNoWindow = true;
                        processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    }
                    else
                    {
                        processStartInfo.FileName = "bash";
                        processStartInfo.Arguments = $"\"{tempBatPath}\"";
                        processStartInfo.RedirectStandardOutput = true;
                        processStartInfo.RedirectStandardError = true;
                        processStartInfo.UseShellExecute = false;
                        processStartInfo.CreateNoWindow = true;
                        processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    }
                    try
                    {
                        // The process is started and not waited on; disposing the Process object
                        // releases only the handle, and the script keeps running. Failures here
                        // cannot change the exit code, which Main has already chosen.
                        using (Process process = Process.Start(processStartInfo))
                        {
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>Delete all files.</summary>
        /// <param name="folder"><c>string</c> with the folder of the program.</param>
        /// <param name="topLevel"><c>bool</c> flag to determine if we are in the top folder.</param>
        static void DeleteFiles(string folder, bool topLevel)
        {
            if (topLevel)
            {
                Console.WriteLine();
                Console.WriteLine("Deleting all files...");
            }

            // Subfolders are emptied and removed first, depth-first, because Directory.Delete
            // without recursion only removes an empty folder.
            foreach (string subfolder in Directory.EnumerateDirectories(folder))
                DeleteFiles(subfolder, false);

            foreach (string archivo in Directory.EnumerateFiles(folder))
            {
                try
                {
                    // EnumerateFiles returns paths prefixed with the folder passed in. At the top
                    // level that is ElementalTool.FolderApplication, the same prefix used to build
                    // the skipped paths, so whole paths can be compared. On Windows a differently
                    // cased entry still matches.
                    if (archivo.Equals(assemblyName, isWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                        continue;
                    if (archivo.Equals(assemblyNameDll, isWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                        continue;
                    if (archivo.Equals(assemblyNameCommon, isWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                        continue;

                    // Each file has its own try, so a file that can't be deleted is reported and
                    // the rest are still tried.
                    File.Delete(archivo);
                }
                catch(Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                    errors = true;
                }
            }

            // The top folder keeps the uninstaller's own files and so is not removed. A nested
            // folder fails to delete, and is recorded in errors, if any file inside it could not
            // be deleted.
            if (!topLevel)
            {
                try { Directory.Delete(folder); }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                    errors = true;
                }
            }
        }

        /// <summary>Stop the service.</summary>
        /// <returns><c>true</c> if no problem happens.</returns>
        static bool StopService()
        {
            Console.WriteLine();
            Console.WriteLine("Stopping the service...");

            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            if (isWindows)
            {
                // "sc.exe stop" returns as soon as the request is sent; "net stop" waits until the
                // service has stopped, so its files are closed before they are deleted.
                processStartInfo.FileName = "net.exe";
                // The Windows service name and the systemd unit name differ; both are repeated in
                // UninstallService and must be changed together.
                processStartInfo.Arguments = string.Format(CultureInfo.InvariantCulture, "stop {0}", "BrilaraHoneypot");
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.UseShellExecute = false;
                processStartInfo.CreateNoWindow = true;
            }
            else
            {
                processStartInfo.FileName = "systemctl";
                processStartInfo.Arguments = string.Format(CultureInfo.InvariantCulture, "stop {0}", "brilara-honeypot");
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.UseShellExecute = false;
                processStartInfo.CreateNoWindow = true;
            }

            try
            {
                using (Process process = Process.Start(processStartInfo))
                {
                    if (process == null)
                    {
                        Console.WriteLine("Error: The service manager couldn't be started.");
                        errors = true;
                        return false;
                    }

                    // Stderr is read to the end before WaitForExit, because waiting first can
                    // deadlock if the child fills the stderr pipe buffer.
                    string errorOutput = process.StandardError.ReadToEnd();

                    process.WaitForExit();

                    if (process.ExitCode == 0)
                        Console.WriteLine("The service has been successfully stopped.");
                    else
                    {
                        // A non-zero exit prints stderr, or only the code when stderr is blank;
                        // for example, exit code 2 with empty stderr prints "Error: 2".
                        Console.WriteLine("Error: " + (!string.IsNullOrWhiteSpace(errorOutput) ? errorOutput : process.ExitCode.ToString(CultureInfo.CurrentCulture)));
                        errors = true;
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                errors = true;
                return false;
            }
        }

        /// <summary>Uninstall the service.</summary>
        /// <returns><c>true</c> if no error happens.</returns>
        static bool UninstallService()
        {
            Console.WriteLine();
            Console.WriteLine("Uninstalling the service...");

            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            if (isWindows)
            {
                processStartInfo.FileName = "sc.exe";
                processStartInfo.Arguments = string.Format(CultureInfo.InvariantCulture, "delete {0}", "BrilaraHoneypot");
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.UseShellExecute = false;
                processStartInfo.CreateNoWindow = true;
            }
            else
            {
                processStartInfo.FileName = "systemctl";
                // On Linux the unit is disabled, which stops it starting at boot; unlike sc
                // delete, this does not remove the service definition.
                processStartInfo.Arguments = string.Format(CultureInfo.InvariantCulture, "disable {0}", "brilara-honeypot");
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.UseShellExecute = false;
                processStartInfo.CreateNoWindow = true;
            }

            try
            {
                using (Process process = Process.Start(processStartInfo))
                {
                    if (process == null)
                    {
                        Console.WriteLine("Error: The service manager couldn't be started.");
                        errors = true;
                        return false;
                    }

                    // Read before waiting, for the same deadlock reason as in StopService.
                    string errorOutput = process.StandardError.ReadToEnd();

                    process.WaitForExit();

                    if (process.ExitCode == 0)
                        Console.WriteLine("The service has been successfully uninstalled.");
                    else
                    {
                        Console.WriteLine("Error: " + (!string.IsNullOrWhiteSpace(errorOutput) ? errorOutput : process.ExitCode.ToString(CultureInfo.CurrentCulture)));
                        errors = true;
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                errors = true;
                return false;
            }
        }

        /// <summary>Show a query to the user, expecting a yes or no answer.</summary>
        /// <param name="theQuery"><c>string</c> with the query.</param>
        /// <returns><c>bool</c> with the response.</returns>
        static bool PromptYesNo(string theQuery)
        {
            Console.WriteLine(theQuery);

            // Repeats until y or n is read, in any case with spaces trimmed. Anything else,
            // including an empty line, prints "Illegal answer." and waits again without repeating
            // the question.
            while (true)
            {
                // A null line means input has ended. No answer can come any more, so it counts
                // as "n".
                string? line = Console.ReadLine();
                if (line == null)
                    return false;
                else if (line.Trim().Equals("y", StringComparison.OrdinalIgnoreCase))
                    return true;
                else if (line.Trim().Equals("n", StringComparison.OrdinalIgnoreCase))
                    return false;
                else
                    Console.WriteLine("Illegal answer.");
            }
        }
    }
}
