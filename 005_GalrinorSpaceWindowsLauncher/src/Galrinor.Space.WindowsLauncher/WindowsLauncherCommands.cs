/*
 * Three launcher subcommands that work on an installation directory, plus the helpers they share.
 * The exit codes mean 64 for bad arguments, 65 when the launcher state, registry or marker does
 * not fit the directory, 1 for an unexpected failure and 0 for success. SelectedExecutable loads
 * the launcher state and resolves the executable it would start for the directory. ReadMarker
 * reads the install-type marker that separates all-users from per-user installs. WriteOutput sends
 * results to standard output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Galrinor.Space.WindowsLauncher {
    // --query-data-directory-processes <dir>: the processes whose image lies under <dir>, one
    // "pid<TAB>startUnixMs<TAB>path" line each; they lock the files of a data directory.
    internal static class WindowsDataDirectoryProcesses {
        /// <summary>
        /// arguments[0] is the subcommand itself, so exactly one rooted directory must follow it.
        /// </summary>
        public static int Run(string[] arguments) {
            string prefix;
            try {
                if (arguments.Length != 2 || !Path.IsPathRooted(arguments[1])) {
                    return 64;
                }
                // The trailing separator keeps "C:\data" from matching an image under "C:\data2".
                prefix = Path.GetFullPath(arguments[1]).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            } catch (Exception) {
                return 64;
            }
            // Keyed by process id, so the output lines come out sorted by pid. With no match the
            // output is empty.
            SortedDictionary<int, string> lines = new SortedDictionary<int, string>();
            try {
                int self = Process.GetCurrentProcess().Id;
                foreach (Process process in Process.GetProcesses()) {
                    using (process) {
                        // A process whose main module cannot be read, for example because access
                        // is denied or it has just exited, is skipped silently.
                        try {
                            if (process.Id == self || process.HasExited) {
                                continue;
                            }
                            string image = Path.GetFullPath(process.MainModule.FileName);
                            if (!image.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                                continue;
                            }
                            long started = 0;
                            try {
                                // Start time in milliseconds since the Unix epoch, or 0 when it
                                // cannot be read.
                                started = (long)(process.StartTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                            } catch (Exception) {
                            }
                            lines[process.Id] = process.Id.ToString(CultureInfo.InvariantCulture) + "\t" +
                                started.ToString(CultureInfo.InvariantCulture) + "\t" + image + "\n";
                        } catch (Exception) {
                        }
                    }
                }
            } catch (Exception) {
                return 1;
            }
            LauncherCommandState.WriteOutput(string.Concat(lines.Values));
            return 0;
        }
    }

    // --sync-installed-version <installDir> <version>: Apps & Features shows the version the
    // launcher now starts.
    internal static class WindowsInstalledApplicationMetadata {
        private const string InstallKey = @"SOFTWARE\f160a86b-5726-553b-9fff-d78743c4373f";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\f160a86b-5726-553b-9fff-d78743c4373f";

        public static int Run(string[] arguments) {
            if (arguments.Length != 3 || !Path.IsPathRooted(arguments[1]) || arguments[2].Length > 64 ||
                !Regex.IsMatch(arguments[2], @"\A[0-9]+(\.[0-9]+){1,3}([-+][0-9A-Za-z.-]+)?\z")) {
                return 64;
            }
            string installDirectory = arguments[1];
            string version = arguments[2];
            string executable = LauncherCommandState.SelectedExecutable(installDirectory, true);
            if (executable == null) {
                return 65;
            }
            string fileVersion = FileVersionInfo.GetVersionInfo(executable).FileVersion;
            if (fileVersion == null || fileVersion.Trim() != version) {
                return 65;
            }
            // An all-users marker selects the machine hive; otherwise the current user's hive is
            // used.
            RegistryHive hive = WindowsSystemNsisUpdate.IsSystemMarker(LauncherCommandState.ReadMarker(installDirectory))
                ? RegistryHive.LocalMachine
                : RegistryHive.CurrentUser;
            string displayName = "Galrinor CN " + version;
            bool registered = false;
            List<RegistryView> stale = new List<RegistryView>();
            try {
                // Both registry views are checked before anything is written. A view with neither
                // key is skipped. Having only one of the keys, or an InstallLocation for another
                // directory, returns 65 with no change made.
                foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey install = baseKey.OpenSubKey(InstallKey))
                    using (RegistryKey uninstall = baseKey.OpenSubKey(UninstallKey)) {
                        if (install == null && uninstall == null) {
                            continue;
                        }
                        if (install == null || uninstall == null ||
                            !WindowsSystemNsisUpdate.SamePath(install.GetValue("InstallLocation") as string, installDirectory)) {
                            return 65;
                        }
                        registered = true;
                        if (uninstall.GetValue("DisplayName") as string != displayName ||
                            uninstall.GetValue("DisplayVersion") as string != version) {
                            stale.Add(view);
                        }
                    }
                }
                // Neither view held the keys, so the installation is not registered here.
                if (!registered) {
                    return 65;
                }
                // Only views whose name or version differ are rewritten. The uninstall key is
                // opened for writing, and under the machine hive a write that is refused ends in
                // exit code 1.
                foreach (RegistryView view in stale) {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey uninstall = baseKey.OpenSubKey(UninstallKey, true)) {
                        uninstall.SetValue("DisplayName", displayName, RegistryValueKind.String);
                        uninstall.SetValue("DisplayVersion", version, RegistryValueKind.String);
                    }
                }
                return 0;
            } catch (Exception) {
                return 1;
            }
        }
    }

    // --sync-system-application-icon <installDir>: publishes the selected version's icon as
    // <installDir>\galrinor-application.ico for the shortcuts of an all-users installation.
    internal static class WindowsPublicApplicationIcon {
        internal const string IconFileName = "galrinor-application.ico";

        public static int Run(string[] arguments) {
            if (arguments.Length != 2 || !Path.IsPathRooted(arguments[1])) {
                return 64;
            }
            string installDirectory = arguments[1];
            string executable = LauncherCommandState.SelectedExecutable(installDirectory, false);
            // This command applies only to an all-users install, shown by the marker.
            if (executable == null || !WindowsSystemNsisUpdate.IsSystemMarker(LauncherCommandState.ReadMarker(installDirectory))) {
                return 65;
            }
            try {
                byte[] bytes;
                using (Icon icon = Icon.ExtractAssociatedIcon(executable))
                using (MemoryStream stream = new MemoryStream()) {
                    icon.Save(stream);
                    bytes = stream.ToArray();
                }
                string target = Path.Combine(Path.GetFullPath(installDirectory), IconFileName);
                // The icon file is rewritten only when it is missing or its bytes differ, so
                // running the command again with the same version changes nothing.
                if (!File.Exists(target) || !File.ReadAllBytes(target).SequenceEqual(bytes)) {
                    string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try {
                        File.WriteAllBytes(temporary, bytes);
                        if (File.Exists(target)) {
                            // Replaces the existing file in one step, without a backup, and
                            // ignores metadata errors.
                            File.Replace(temporary, target, null, true);
                        } else {
                            File.Move(temporary, target);
                        }
                    } finally {
                        // Removes the temporary file if the replace or move did not consume it.
                        if (File.Exists(temporary)) {
                            File.Delete(temporary);
                        }
                    }
                }
                // Prints the icon path whether or not the file was rewritten.
                LauncherCommandState.WriteOutput(target);
                return 0;
            } catch (Exception) {
                return 1;
            }
        }
    }

    internal static class LauncherCommandState {
        // The executable the launcher would start for installDir, or null when the launcher's state
        // names another installation, failed to read, or (with settledOnly) an update is under way.
        internal static string SelectedExecutable(string installDirectory, bool settledOnly) {
            // Loads the launcher's state with no command-line arguments.
            LauncherState state = LauncherContext.Load(new string[0]).State;
            // With settledOnly, a state that is applying, needs repair, or has any "starting-"
            // status is treated as having no executable.
            if (state.ReadFailed || !WindowsSystemNsisUpdate.SamePath(state.InstallDirectory, installDirectory) ||
                settledOnly && (state.Status == "applying" || state.Status == "repair-required" ||
                    (state.Status ?? "").StartsWith("starting-", StringComparison.Ordinal))) {
                return null;
            }
            string executable = state.ResolveApplicationPath();
            return executable != null && File.Exists(executable) ? executable : null;
        }

        internal static string ReadMarker(string installDirectory) {
            try {
                FileInfo marker = new FileInfo(Path.Combine(installDirectory, @"resources\install-type.json"));
                // Only a marker smaller than 1024 bytes is read. A missing, larger or unreadable
                // marker gives null.
                return marker.Exists && marker.Length < 1024 ? File.ReadAllText(marker.FullName) : null;
            } catch (Exception) {
                return null;
            }
        }

        internal static void WriteOutput(string text) {
            // Writes UTF-8 without a byte order mark. Disposing the writer also closes the
            // standard output stream.
            using (StreamWriter writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))) {
                writer.Write(text);
            }
        }
    }
}
