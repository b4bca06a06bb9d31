using System;
using System.IO;

using Brilara.Honeypot.Enumerations;

namespace Brilara.Honeypot.Classes
{
    /// <summary>Basic facts about the system and the running program.</summary>
    public static class ElementalTool
    {
        /// <summary>Operating system the program runs on.</summary>
        public static OsTypes RunningOS { get; } = OperatingSystem.IsWindows() ? OsTypes.Windows : OsTypes.Linux;

        /// <summary>Folder that holds the running program, without a trailing separator, in the
        /// same form as the paths that <see cref="Directory.EnumerateFiles(string)"/> gives for it.</summary>
        public static string FolderApplication { get; } = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

        /// <summary>Temporary folder of the system.</summary>
        public static string FolderTemporary { get; } = Path.GetTempPath();
    }
}
