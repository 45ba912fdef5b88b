/*
 * Writes and checks receipts that tie the end of an NSIS install back to the launcher state that
 * started it. TryWrite writes only while the state shows an NSIS apply in progress with a
 * directory, a target version and a start time. TryConsume accepts a receipt only when its
 * directory, version and start time match the current state, and, when they are present, its apply
 * mode and release id as well. It can additionally check the installed state and can delete the
 * receipt through Acknowledge. All three methods catch every exception and report false or do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Galrinor.Space.WindowsLauncher {
    // nsis-install-completed.ini (written by a second launcher that NSIS started with
    // --galrinor-nsis-installed) and nsis-install-failed.ini name the NSIS attempt they end.
    internal static class LauncherNsisInstallReceipt {
        public static bool TryWrite(string path, LauncherState state) {
            try {
                if (state == null || state.ReadFailed || state.InstallationMismatch ||
                    state.Status != "applying" || state.ApplyMode != "nsis" ||
                    string.IsNullOrWhiteSpace(state.InstallDirectory) ||
                    string.IsNullOrWhiteSpace(state.TargetVersion) || !state.ApplyStartedAtUtc.HasValue) {
                    return false;
                }
                KeyValueFile.WriteAtomically(path, new Dictionary<string, string> {
                    { "schemaVersion", "1" },
                    { "installDir", state.InstallDirectory },
                    { "targetVersion", state.TargetVersion },
                    { "applyStartedAt", state.ApplyStartedAtUtc.Value.ToString("o", CultureInfo.InvariantCulture) },
                    { "applyMode", "nsis" },
                    { "releaseId", state.ReleaseId },
                    { "writtenAt", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                    { "pid", Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) },
                });
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// With deleteOnMatch set to false, a caller can test a receipt without consuming it.
        /// </summary>
        public static bool TryConsume(string path, LauncherState state, LauncherState installedState, bool deleteOnMatch) {
            try {
                Dictionary<string, string> receipt = KeyValueFile.Read(path);
                string applyMode = WindowsSystemNsisUpdate.Get(receipt, "applyMode");
                string releaseId = WindowsSystemNsisUpdate.Get(receipt, "releaseId");
                string targetVersion = WindowsSystemNsisUpdate.Get(receipt, "targetVersion");
                DateTime applyStartedAt;
                // An empty or unreadable receipt fails here. The start time is parsed with
                // RoundtripKind and converted to UTC before comparison, which matches the "o"
                // format TryWrite uses. If the state has no start time, the comparison with a null
                // value is unequal and the receipt is rejected. A receipt without applyMode or
                // releaseId is still accepted.
                if (receipt.Count == 0 || state == null || state.Status != "applying" || state.ApplyMode != "nsis" ||
                    !WindowsSystemNsisUpdate.SamePath(WindowsSystemNsisUpdate.Get(receipt, "installDir"), state.InstallDirectory) ||
                    string.IsNullOrWhiteSpace(targetVersion) || !string.Equals(targetVersion, state.TargetVersion, StringComparison.Ordinal) ||
                    !DateTime.TryParse(WindowsSystemNsisUpdate.Get(receipt, "applyStartedAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out applyStartedAt) ||
                    applyStartedAt.ToUniversalTime() != state.ApplyStartedAtUtc ||
                    (applyMode != null && applyMode != "nsis") || (releaseId != null && releaseId != state.ReleaseId)) {
                    return false;
                }
                // When installedState is null this check is skipped. Otherwise it must have read
                // cleanly, name the same directory and target version, and resolve an application
                // path.
                if (installedState != null && (installedState.ReadFailed ||
                    !WindowsSystemNsisUpdate.SamePath(installedState.InstallDirectory, state.InstallDirectory) ||
                    installedState.TargetVersion != state.TargetVersion || installedState.ResolveApplicationPath() == null)) {
                    return false;
                }
                if (deleteOnMatch) {
                    Acknowledge(path);
                }
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Deletes the receipt and ignores any failure to do so.
        /// </summary>
        public static void Acknowledge(string path) {
            try {
                File.Delete(path);
            } catch (Exception) {
            }
        }
    }
}
