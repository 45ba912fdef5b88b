/*
 * Reads the fast-update handoff token from the launcher's arguments and answers it with a
 * key/value file. TryWrite writes the data to a uniquely named temporary file next to the target
 * and then moves it into place. File.Move fails when the target already exists, so an existing
 * answer is never overwritten. Every failure returns false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Galrinor.Space.WindowsLauncher {
    // launcher-handoff-<token>.ini tells the waiting application whether this launcher took over
    // the fast update it handed off. The first answer stands.
    internal static class LauncherHandoffAcknowledgement {
        private const string ApplyUpdatePrefix = "--apply-update=";

        /// <summary>
        /// When several arguments carry the prefix, the last one wins. The result is null when none
        /// does, and an empty string for a bare "--apply-update=".
        /// </summary>
        public static string ExtractApplyToken(string[] arguments) {
            string token = null;
            foreach (string argument in arguments ?? new string[0]) {
                if (argument != null && argument.StartsWith(ApplyUpdatePrefix, StringComparison.Ordinal)) {
                    token = argument.Substring(ApplyUpdatePrefix.Length);
                }
            }
            return token;
        }

        public static bool TryWrite(string token, string status) {
            string temporary = null;
            try {
                // The token is limited to 1 to 128 letters, digits, underscores or hyphens, so it
                // cannot bring separators or dots into the file name. The status must start with a
                // lowercase letter and have at most 64 characters.
                if (token == null || status == null || !Regex.IsMatch(token, @"\A[A-Za-z0-9_-]{1,128}\z") ||
                    !Regex.IsMatch(status, @"\A[a-z][a-z_]{0,63}\z")) {
                    return false;
                }
                string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string path = Path.Combine(localData, "Galrinor CN\\Galrinor CN Launcher", "launcher-handoff-" + token + ".ini");
                temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                KeyValueFile.WriteAtomically(temporary, new Dictionary<string, string> {
                    { "token", token },
                    { "status", status },
                    { "pid", Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) },
                    { "protocol", Program.ProtocolMarker.Substring(Program.ProtocolMarker.IndexOf('=') + 1) },
                    { "writtenAt", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                });
                File.Move(temporary, path);
                return true;
            } catch (Exception) {
                return false;
            } finally {
                // Removes a leftover temporary file when the write or the move failed. After a
                // successful move the temporary file no longer exists and nothing is deleted.
                try {
                    if (temporary != null && File.Exists(temporary)) {
                        File.Delete(temporary);
                    }
                } catch (Exception) {
                }
            }
        }
    }
}
