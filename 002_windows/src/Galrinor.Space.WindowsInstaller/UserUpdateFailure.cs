/*
 * Records the failure of a per-user NSIS update in the launcher state.ini under
 * LocalApplicationData, then tells the user with a message box. Run accepts either a start
 * timestamp or a context file whose snapshot supplies that timestamp. Commit retries CommitOnce
 * briefly on IO and access errors. Under the state write lock, CommitOnce skips system updates and
 * non-matching transactions. It then either restores the state saved before the update, if nothing
 * has changed since the snapshot, or marks the NSIS installation as failed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Galrinor.Space.WindowsLauncher;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class UserUpdateFailure
    {
        /// <summary>
        /// The slot at argument 0 is not checked. Slots 1–2 hold the install directory, 3–4 the
        /// version, and 5–6 either --apply-started-at with a timestamp or --context with a path.
        /// Every no-op path returns 0 and shows no dialog, and exceptions are logged and return
        /// HealthCheckFailed.
        /// </summary>
        public static int Run(string[] arguments)
        {
            try
            {
                if (arguments.Length != 7 || arguments[1] != "--install-directory" || arguments[3] != "--target-version" ||
                    (arguments[5] != "--apply-started-at" && arguments[5] != "--context")) throw new InvalidDataException("User 更新失败参数无效。");
                if (!WindowsProcessSecurity.IsElevationCompatibleWithInteractiveUser())
                    throw new UnauthorizedAccessException("User 更新不能跨账户写入状态。");
                InstallerManifest manifest = InstallerManifest.Load();
                if (arguments[4] != manifest.installerVersion) throw new InvalidDataException("User 更新版本不匹配。");
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galrinor CN", "Galrinor CN Launcher", "state.ini");
                string startedAt = arguments[6];
                UserUpdateState.Context context = null;
                if (arguments[5] == "--context")
                {
                    context = UserUpdateState.ReadContext(arguments[6], arguments[4]);
                    // A context that carries a repair hash ends the call without touching the
                    // state.
                    if (context.RepairStateHash != null) return 0;
                    System.Collections.Generic.IDictionary<string, string> snapshot = context.State;
                    if (UserUpdateState.Get(snapshot, "status") != "applying" || UserUpdateState.Get(snapshot, "applyMode") != "nsis" ||
                        UserUpdateState.Get(snapshot, "targetVersion") != arguments[4] ||
                        !WindowsSystemNsisUpdate.SamePath(UserUpdateState.Get(snapshot, "installDir"), arguments[2])) return 0;
                    // In context mode, arguments[6] is the context path, so the timestamp comes
                    // from the snapshot instead.
                    startedAt = UserUpdateState.Get(snapshot, "applyStartedAt");
                }
                // The dialog appears only when state was written. It says "not installed" after a
                // restore and "failed" otherwise.
                if (!Commit(path, arguments[2], arguments[4], startedAt, context, out bool recovered)) return 0;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                InstallerLocalization localization = new InstallerLocalization();
                MessageBox.Show(
                    localization.Text(recovered ? "userUpdateNotInstalled" : "userUpdateFailed"),
                    localization.Text("windowTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 0;
            }
            catch (Exception error)
            {
                InstallerPerformanceMeasurement measurement = InstallerPerformanceLog.Begin("user_update_failure", "failed");
                measurement.Complete("failure", InstallerExitCodes.HealthCheckFailed,
                    InstallerPerformanceLog.ErrorCode(error));
                return InstallerExitCodes.HealthCheckFailed;
            }
        }

        /// <summary>
        /// Without a context the restore path never applies, so a matching transaction is always
        /// marked failed.
        /// </summary>
        internal static bool Commit(string path, string installDirectory, string targetVersion, string applyStartedAt)
        {
            return Commit(path, installDirectory, targetVersion, applyStartedAt, null, out bool ignored);
        }

        internal static bool Commit(string path, string installDirectory, string targetVersion, string applyStartedAt,
            UserUpdateState.Context context, out bool recovered)
        {
            string directory = WindowsIdeIdentity.NormalizeInstallDirectory(installDirectory);
            // The timestamp is parsed with invariant culture and RoundtripKind, then converted to
            // UTC so it can be compared with ApplyStartedAtUtc.
            if (directory == null || !DateTime.TryParse(applyStartedAt, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out DateTime startedAt))
                throw new InvalidDataException("User 更新事务参数无效。");
            // Only IOException and UnauthorizedAccessException are retried, every 100 ms until
            // 2000 ms have elapsed. CommitOnce throws IOException on purpose for a reparse point,
            // an unreadable state and an incomplete transaction, so those cases are retried too.
            System.Diagnostics.Stopwatch retryTimer = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                try { return CommitOnce(path, directory, targetVersion, startedAt.ToUniversalTime(), context, out recovered); }
                catch (Exception error)
                {
                    if ((!(error is IOException) && !(error is UnauthorizedAccessException)) || retryTimer.ElapsedMilliseconds >= 2000)
                        throw;
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        private static bool CommitOnce(string path, string directory, string targetVersion, DateTime startedAt,
            UserUpdateState.Context context, out bool recovered)
        {
            recovered = false;
            if (!WindowsIdeIdentity.HasNoReparsePoint(path)) throw new IOException("User 更新状态不可用。");
            using (IDisposable _ = LauncherState.AcquireStateWriteLock(path))
            {
                bool readFailed;
                System.Collections.Generic.IDictionary<string, string> current = KeyValueFile.Read(path, out readFailed);
                if (readFailed || current.Count == 0) throw new IOException("User 更新状态读取失败。");
                // Returning false leaves system-update state alone and suppresses the dialog.
                if (WindowsSystemNsisUpdate.Get(current, "systemNsisUpdate") == "1")
                    return false;
                string marker = Path.Combine(directory, "resources", "install-type.json");
                // A missing marker file or folder counts as a non-system install. Other read
                // errors propagate.
                try
                {
                    if (WindowsSystemNsisUpdate.IsSystemMarker(File.ReadAllText(marker))) return false;
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                LauncherState state = LauncherState.Read(path);
                if (state.ReadFailed || state.Status == null) throw new IOException("User 更新状态读取失败。");
                // An NSIS apply that lacks its version, start time or directory throws instead of
                // being treated as a mismatch, so it is retried and then reported.
                if (state.Status == "applying" && state.ApplyMode == "nsis" &&
                    (string.IsNullOrWhiteSpace(state.TargetVersion) || !state.ApplyStartedAtUtc.HasValue || string.IsNullOrWhiteSpace(state.InstallDirectory)))
                    throw new IOException("User 更新事务不完整。");
                // Any other mismatch leaves the state file unchanged.
                if (state.Status != "applying" || state.ApplyMode != "nsis" || state.TargetVersion != targetVersion ||
                    !state.ApplyStartedAtUtc.HasValue || state.ApplyStartedAtUtc.Value != startedAt ||
                    !WindowsSystemNsisUpdate.SamePath(state.InstallDirectory, directory)) return false;
                System.Collections.Generic.IDictionary<string, string> rollback = RecoveryBeforeReplacement(
                    context, current, state, targetVersion);
                if (rollback != null)
                {
                    KeyValueFile.WriteAtomically(path, rollback);
                    recovered = true;
                    InstallerPerformanceLog.RecordOutcome("user_update_failure", "preflight", "recovered");
                    return true;
                }
                LauncherState failed = state.MarkNsisInstallationFailed();
                failed.Write(path);
                InstallerPerformanceLog.RecordOutcome("user_update_failure", "mutation_or_unknown", "repair_required");
                return true;
            }
        }

        /// <summary>
        /// Returns the decoded previous state only when the current file still equals the context
        /// snapshot exactly: the same key count, every pair equal and no mutation or transaction
        /// keys. Otherwise it returns null, and the caller marks the installation failed.
        /// </summary>
        private static System.Collections.Generic.IDictionary<string, string> RecoveryBeforeReplacement(
            UserUpdateState.Context context, System.Collections.Generic.IDictionary<string, string> current,
            LauncherState state, string targetVersion)
        {
            if (context == null || context.RepairStateHash != null || context.Version != targetVersion ||
                context.State.Count != current.Count || current.ContainsKey("nsisMutationStarted") ||
                current.ContainsKey("userNsisTransaction")) return null;
            foreach (System.Collections.Generic.KeyValuePair<string, string> pair in context.State)
                if (UserUpdateState.Get(current, pair.Key) != pair.Value) return null;
            string encoded = UserUpdateState.Get(context.State, "previousState");
            // The encoded previous state must be between 1 and 65536 characters.
            if (encoded.Length == 0 || encoded.Length > 65536) return null;
            System.Collections.Generic.Dictionary<string, string> previous;
            try
            {
                // Converts URL-safe Base64 to the standard alphabet and pads to a multiple of 4.
                // For example, 10 characters give (10+3)/4*4 = 12, adding two '='. A length of 9
                // also pads to 12 but is invalid, so decoding throws FormatException and the
                // method returns null.
                string base64 = encoded.Replace('-', '+').Replace('_', '/');
                base64 = base64.PadRight((base64.Length + 3) / 4 * 4, '=');
                // The UTF-8 decoder throws on invalid bytes, which also yields null.
                previous = KeyValueFile.Parse(new UTF8Encoding(false, true).GetString(Convert.FromBase64String(base64)));
            }
            catch (FormatException) { return null; }
            catch (DecoderFallbackException) { return null; }
            string previousStatus = UserUpdateState.Get(previous, "status");
            // The previous state must be settled (idle, healthy, degraded or rollback-blocked),
            // must not be a system or in-progress NSIS state, and must have a target version. Its
            // install directory and executable must match the current state, with the executable
            // compared case-insensitively.
            if ((previousStatus != "idle" && previousStatus != "healthy" && previousStatus != "degraded" && previousStatus != "rollback-blocked") ||
                UserUpdateState.Get(previous, "systemNsisUpdate") == "1" || previous.ContainsKey("nsisMutationStarted") ||
                previous.ContainsKey("userNsisTransaction") || string.IsNullOrWhiteSpace(UserUpdateState.Get(previous, "targetVersion")) ||
                !WindowsSystemNsisUpdate.SamePath(UserUpdateState.Get(previous, "installDir"), state.InstallDirectory) ||
                !string.Equals(UserUpdateState.Get(previous, "appExecutable"), state.ApplicationExecutable, StringComparison.OrdinalIgnoreCase)) return null;
            string target = state.ResolveApplicationPath();
            if (string.IsNullOrWhiteSpace(target) || !File.Exists(target) || !WindowsIdeIdentity.HasNoReparsePoint(target)) return null;
            // The restored state gets a new updatedAt in round-trip "o" format (UTC).
            previous["updatedAt"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            return previous;
        }
    }
}
