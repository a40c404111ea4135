/*
 * Builds file-system paths under a "bin" folder next to the executing assembly; that folder is
 * resolved once through a lazy static and combined with fixed names, including an executable name
 * chosen by operating-system bitness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Paths
{
    internal  abstract class AppPaths
    {
        /// <summary>
        /// Computed on first use and then cached, so the assembly location is read only once.
        /// </summary>
        private static readonly Lazy<string> AgentWin32Lazy =
            new Lazy<string>(() => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "bin\\"));

        public static string GetDataDirectory() => AgentWin32Lazy.Value;

        public static string GetPlatformDataDirectory() => Path.Combine(GetDataDirectory(), NameWinExe);

        public static string GetDataSubdirectory() => Path.Combine(GetDataDirectory(), "data");

        /// <summary>
        /// On a 64-bit operating system this gives "vpnsoft-64.exe", otherwise "vpnsoft.exe".
        /// </summary>
        private static string NameWinExe => "vpnsoft" + (Environment.Is64BitOperatingSystem ? "-64" : "") + ".exe";

        /// <summary>
        /// Gets the candidate paths inside the data directory.
        /// </summary>
        public static IEnumerable<string> EnumerateDataPaths()
        {
            // Paths are yielded lazily in this order: "entry", "data", then the executable.
            foreach (var name in new[] { "entry", "data", NameWinExe })
            {
                yield return Path.Combine(GetDataDirectory(), name);
            }
        }
    }
}
