/*
 * Parses the installer's command line into a strict set of flags and named values and exposes them
 * as typed properties. Parse walks the arguments once, storing action and switch flags and taking
 * the next argument as the value of each known option. It then checks the whole set: an install
 * directory is required, at most one action may appear, each action's required options must be
 * present, and scope and window handle must have valid forms. Every violation throws the same
 * failure, so no partially parsed arguments are returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Galrinor.Space.WindowsInstaller
{
    internal sealed class InstallerArguments
    {
        /// <summary>
        /// At most one of these actions may be given per run.
        /// </summary>
        private static readonly string[] Actions =
        {
            "--copy-application-files", "--check-application-process", "--stop-application-process",
            "--validate-shortcut-ownership", "--validate-galrinor-installation", "--remove-application-update-directories",
            "--finalize-galrinor-installation", "--prepare-galrinor-upgrade", "--commit-legacy-replacement",
            "--rollback-legacy-replacement"
        };
        private static readonly string[] Switches = { "--silent", "--force", "--remove-application-files", "--preserve-launcher" };
        /// <summary>
        /// Directory and file options are normalized by WindowsIdeIdentity; text options are stored
        /// as given.
        /// </summary>
        private static readonly string[] DirectoryOptions = { "--install-directory", "--source-directory", "--legacy-ide-directory" };
        private static readonly string[] FileOptions = { "--uninstaller", "--shortcut", "--launcher", "--application-file-manifest" };
        private static readonly string[] TextOptions =
        {
            "--install-scope", "--progress-window", "--diagnostic-transaction", "--diagnostic-version",
            "--diagnostic-install-kind", "--diagnostic-install-scope"
        };
        /// <summary>
        /// Lists the options each action cannot run without. An action missing from this map needs
        /// only --install-directory, which every run requires.
        /// </summary>
        private static readonly Dictionary<string, string[]> Required = new Dictionary<string, string[]>
        {
            { "--copy-application-files", new[] { "--source-directory" } },
            { "--validate-shortcut-ownership", new[] { "--shortcut", "--launcher" } },
            { "--validate-galrinor-installation", new[] { "--uninstaller" } },
            { "--remove-application-update-directories", new[] { "--uninstaller" } },
            { "--finalize-galrinor-installation", new[] { "--uninstaller", "--install-scope" } },
        };

        /// <summary>
        /// Names are matched ordinally, so "--Silent" is rejected as unknown.
        /// </summary>
        private readonly HashSet<string> flags = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);

        private InstallerArguments()
        {
        }

        public bool Silent { get { return flags.Contains("--silent"); } }
        public string InstallDirectory { get { return Value("--install-directory"); } }
        public string UninstallerPath { get { return Value("--uninstaller"); } }
        public string LegacyIdeDirectory { get { return Value("--legacy-ide-directory"); } }
        public string ApplicationFileManifest { get { return Value("--application-file-manifest"); } }
        public string SourceDirectory { get { return Value("--source-directory"); } }
        public string ShortcutPath { get { return Value("--shortcut"); } }
        public string LauncherPath { get { return Value("--launcher"); } }
        public string DiagnosticTransaction { get { return Value("--diagnostic-transaction"); } }
        public string DiagnosticVersion { get { return Value("--diagnostic-version"); } }
        public string DiagnosticInstallKind { get { return Value("--diagnostic-install-kind"); } }
        public string DiagnosticInstallScope { get { return Value("--diagnostic-install-scope"); } }
        public bool CopyApplicationFiles { get { return flags.Contains("--copy-application-files"); } }
        public bool CheckApplicationProcess { get { return flags.Contains("--check-application-process"); } }
        public bool StopApplicationProcess { get { return flags.Contains("--stop-application-process"); } }
        public bool ForceApplicationProcessStop { get { return flags.Contains("--force"); } }
        public bool ValidateShortcutOwnership { get { return flags.Contains("--validate-shortcut-ownership"); } }
        public bool ValidateGalrinorInstallation { get { return flags.Contains("--validate-galrinor-installation"); } }
        public bool RemoveApplicationUpdateDirectories { get { return flags.Contains("--remove-application-update-directories"); } }
        public bool RemoveApplicationFiles { get { return flags.Contains("--remove-application-files"); } }
        public bool PreserveLauncher { get { return flags.Contains("--preserve-launcher"); } }
        public bool FinalizeGalrinorInstallation { get { return flags.Contains("--finalize-galrinor-installation"); } }
        public bool PrepareGalrinorUpgrade { get { return flags.Contains("--prepare-galrinor-upgrade"); } }
        public bool CommitLegacyReplacement { get { return flags.Contains("--commit-legacy-replacement"); } }
        public bool RollbackLegacyReplacement { get { return flags.Contains("--rollback-legacy-replacement"); } }

        /// <summary>
        /// Any value other than "system" maps to User, though Parse accepts only "user" or
        /// "system".
        /// </summary>
        public GalrinorInstallScope? InstallScope
        {
            get
            {
                string scope = Value("--install-scope");
                return scope == null ? (GalrinorInstallScope?)null
                    : scope == "system" ? GalrinorInstallScope.System : GalrinorInstallScope.User;
            }
        }

        public IntPtr ProgressWindowHandle
        {
            get
            {
                string handle = Value("--progress-window");
                // Parse has already checked that the digits fit in a uint, so this parse cannot
                // fail. For example, "4294967295" becomes 0xFFFFFFFF, widened to long so that the
                // value stays positive.
                return handle == null ? IntPtr.Zero : new IntPtr((long)uint.Parse(handle, NumberStyles.None, CultureInfo.InvariantCulture));
            }
        }

        public static InstallerArguments Parse(string[] arguments)
        {
            InstallerArguments parsed = new InstallerArguments();
            // A null argument array parses as empty and then fails for lack of
            // --install-directory.
            for (int index = 0; arguments != null && index < arguments.Length; index++)
            {
                string name = arguments[index];
                if (Actions.Contains(name) || Switches.Contains(name))
                {
                    // Repeating a flag is an error rather than a no-op.
                    if (!parsed.flags.Add(name))
                    {
                        throw Invalid();
                    }
                    continue;
                }
                bool directory = DirectoryOptions.Contains(name);
                bool file = FileOptions.Contains(name);
                // Unknown names, repeated options, and an option in last position with no value
                // are all rejected.
                if ((!directory && !file && !TextOptions.Contains(name)) || parsed.values.ContainsKey(name) ||
                    index + 1 >= arguments.Length)
                {
                    throw Invalid();
                }
                string value = arguments[++index];
                // A value starting with "--" is refused, so a missing value cannot swallow the
                // next option, as in "--shortcut --silent".
                if (string.IsNullOrWhiteSpace(value) || value.StartsWith("--", StringComparison.Ordinal))
                {
                    throw Invalid();
                }
                value = directory ? WindowsIdeIdentity.NormalizeInstallDirectory(value)
                    : file ? WindowsIdeIdentity.NormalizePath(value)
                    : value;
                // A null result from normalization means the path form was not accepted.
                if (value == null)
                {
                    throw Invalid();
                }
                parsed.values[name] = value;
            }

            string[] actions = Actions.Where(parsed.flags.Contains).ToArray();
            string[] required;
            uint handle;
            if (parsed.InstallDirectory == null || actions.Length > 1 ||
                (actions.Length == 1 && Required.TryGetValue(actions[0], out required) && required.Any(option => parsed.Value(option) == null)) ||
                (parsed.Value("--install-scope") != null && parsed.Value("--install-scope") != "user" && parsed.Value("--install-scope") != "system") ||
                (parsed.Value("--progress-window") != null &&
                    !uint.TryParse(parsed.Value("--progress-window"), NumberStyles.None, CultureInfo.InvariantCulture, out handle)))
            {
                throw Invalid();
            }
            return parsed;
        }

        /// <summary>
        /// Options that are absent read as null.
        /// </summary>
        private string Value(string name)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : null;
        }

        private static InstallerFailureException Invalid()
        {
            // Every argument error maps to HealthCheckFailed with the generic unexpectedFailure
            // key, without naming which argument was at fault.
            return new InstallerFailureException(InstallerExitCodes.HealthCheckFailed, "unexpectedFailure");
        }
    }
}
