/*
 * Runs the elevated steps of a system-wide update that an NSIS installer performs for the
 * user-mode launcher, with the action chosen by a mode argument. Run checks the eight arguments,
 * the elevation and the context-file location before it dispatches. The begin mode writes a
 * transaction to the context file, and every later mode reads that transaction back and rejects it
 * if it does not match. The modes are meant to be called in order: begin, then converge or
 * replacing, then one terminal mode. The terminal mode decides the result and writes it to both
 * the user state and the context file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Galrinor.Space.WindowsLauncher;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class SystemUpdateCommands
    {
        /// <summary>
        /// Expects arguments in pairs: the flag and mode at 0–1, the install directory at 2–3, the
        /// context path at 4–5 and the target version at 6–7. Every exception is logged as a
        /// failure measurement. UnauthorizedAccessException maps to PermissionDenied, and anything
        /// else maps to HealthCheckFailed.
        /// </summary>
        public static int Run(string[] arguments)
        {
            try
            {
                if (arguments.Length != 8 || arguments[0] != "--system-nsis-update" ||
                    arguments[2] != "--install-directory" || arguments[4] != "--context" || arguments[6] != "--target-version")
                    throw new InvalidDataException("System 更新参数无效。");
                if (!WindowsProcessSecurity.IsCurrentProcessElevated() ||
                    !WindowsProcessSecurity.IsElevationCompatibleWithInteractiveUser())
                    throw new UnauthorizedAccessException("System 更新需要原用户授权提权。");
                string directory = WindowsIdeIdentity.NormalizeInstallDirectory(arguments[3]);
                string context = Path.GetFullPath(arguments[5]);
                // The raw argument must be rooted, not just its full path, and the file must be
                // named exactly galrinor-system-update.ini. Its folder must pass
                // HasNoReparsePoint.
                if (directory == null || !Path.IsPathRooted(arguments[5]) ||
                    Path.GetFileName(context) != "galrinor-system-update.ini" ||
                    !WindowsIdeIdentity.HasNoReparsePoint(Path.GetDirectoryName(context)))
                    throw new InvalidDataException("System 更新上下文无效。");
                InstallerManifest manifest = InstallerManifest.Load();
                if (arguments[7] != manifest.installerVersion)
                    throw new InvalidDataException("System 更新目标版本不匹配。");
                string mode = arguments[1];
                if (mode == "begin")
                    return Begin(directory, context, manifest);
                // Each mode after begin trusts only a context that still names this directory and
                // this version and carries systemNsisUpdate=1.
                Dictionary<string, string> transaction = WindowsSystemNsisUpdate.Read(context);
                if (!WindowsSystemNsisUpdate.SamePath(directory, Get(transaction, "installDir")) ||
                    Get(transaction, "targetVersion") != manifest.installerVersion ||
                    Get(transaction, "systemNsisUpdate") != "1")
                    throw new InvalidDataException("System 更新事务不匹配。");
                // Reuses the transaction id stored by Begin, so these log entries join the same
                // transaction.
                InstallerPerformanceLog.StartTransaction(
                    Get(transaction, "systemTransactionId"), manifest.installerVersion, "update", "system");
                if (mode == "converge") return Converge(directory);
                if (mode == "replacing")
                {
                    // Records that files are about to change. Complete treats "0" as proof that
                    // rolling back needed nothing, while "1" requires a mode ending in
                    // -rollback-verified.
                    transaction["systemMutationStarted"] = "1";
                    KeyValueFile.WriteAtomically(context, transaction);
                    return 0;
                }
                if (mode == "installed" || mode == "cancelled" || mode == "failed" ||
                    mode == "cancelled-rollback-verified" || mode == "failed-rollback-verified")
                    return Complete(directory, context, transaction, mode, manifest);
                // An unknown mode reaches the catch block and exits with HealthCheckFailed.
                throw new InvalidDataException("System 更新操作无效。");
            }
            catch (Exception error)
            {
                InstallerPerformanceMeasurement measurement =
                    InstallerPerformanceLog.Begin("system_update_handoff", "failure");
                measurement.Complete("failure", InstallerExitCodes.HealthCheckFailed,
                    InstallerPerformanceLog.ErrorCode(error));
                return error is UnauthorizedAccessException ? InstallerExitCodes.PermissionDenied : InstallerExitCodes.HealthCheckFailed;
            }
        }

        /// <summary>
        /// Accepts only a verifiable system install whose user state is an NSIS apply for the same
        /// directory and version. It stores a fresh transaction id, the SHA-256 of the current
        /// executable and a mutation flag of "0", and it drops any earlier result. The context is
        /// written before the user state.
        /// </summary>
        private static int Begin(string directory, string contextPath, InstallerManifest manifest)
        {
            string marker = Path.Combine(directory, "resources", "install-type.json");
            if (!File.Exists(marker) || !WindowsSystemNsisUpdate.IsSystemMarker(File.ReadAllText(marker)) ||
                !ValidateInstallation(directory, manifest))
                throw new InvalidDataException("现有安装不是可验证的 System 安装。");
            Dictionary<string, string> state = SystemUpdateUserState.Read();
            if (Get(state, "status") != "applying" || Get(state, "applyMode") != "nsis" ||
                !WindowsSystemNsisUpdate.SamePath(Get(state, "installDir"), directory) ||
                Get(state, "targetVersion") != manifest.installerVersion)
                throw new InvalidDataException("没有匹配的 System 应用内更新。");
            state["systemNsisUpdate"] = "1";
            if (!WindowsSystemNsisUpdate.Matches(state, state))
                throw new InvalidDataException("System 更新缺少开始时间。");
            state["systemTransactionId"] = Guid.NewGuid().ToString("N");
            // This hash is what Complete compares against to accept a rollback as restoring the
            // original executable.
            state["systemSourceHash"] = Digest(Path.Combine(directory, "Galrinor CN.exe"));
            state["systemMutationStarted"] = "0";
            state.Remove("systemNsisResult");
            state["appExecutable"] = "Galrinor CN.exe";
            KeyValueFile.WriteAtomically(contextPath, state);
            // A case-insensitive copy whose appExecutable names the repair-required executable.
            // Write receives it alongside the unchanged transaction.
            Dictionary<string, string> quarantine = new Dictionary<string, string>(state, StringComparer.OrdinalIgnoreCase);
            quarantine["appExecutable"] = ".galrinor-system-update-repair-required.exe";
            SystemUpdateUserState.Write(state, quarantine, false);
            InstallerPerformanceLog.StartTransaction(
                Get(state, "systemTransactionId"), manifest.installerVersion, "update", "system");
            return 0;
        }

        /// <summary>
        /// Maps the convergence result to an exit code, for example 3 to SystemConnectorRestarting.
        /// 1 and any other unlisted value become SystemProcessTimeout.
        /// </summary>
        private static int Converge(string directory)
        {
            InstallerPerformanceMeasurement measurement =
                InstallerPerformanceLog.Begin("system_application_process_convergence", "nsis");
            int result = ApplicationProcessManager.ConvergeSystemUpdate(directory);
            int code = result == 0 ? InstallerExitCodes.Success
                : result == 2 ? InstallerExitCodes.IdentityInvalid
                : result == 3 ? InstallerExitCodes.SystemConnectorRestarting
                : result == 4 ? InstallerExitCodes.SystemOtherSession
                : InstallerExitCodes.SystemProcessTimeout;
            measurement.Complete(code == 0 ? "success" : "failure", code);
            return code;
        }

        /// <summary>
        /// Repeat calls are idempotent: once a systemNsisResult exists, it alone decides the exit
        /// code. Otherwise, "installed" requires a valid install whose executable FileVersion
        /// equals the manifest version. A rollback is accepted when the install is valid and the
        /// executable hash matches systemSourceHash. For example, "cancelled" with the flag "0" and
        /// a matching hash gives "cancelled", and "failed-rollback-verified" with a matching hash
        /// gives "failed-recoverable". A hash mismatch gives "repair-required".
        /// </summary>
        private static int Complete(string directory, string contextPath, Dictionary<string, string> transaction,
            string mode, InstallerManifest manifest)
        {
            if (Get(transaction, "systemNsisResult") != null)
                return Get(transaction, "systemNsisResult") == "repair-required" ? InstallerExitCodes.HealthCheckFailed : InstallerExitCodes.Success;
            bool installed = mode == "installed" && ValidateInstallation(directory, manifest) &&
                System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(directory, "Galrinor CN.exe")).FileVersion.Trim() == manifest.installerVersion;
            bool rolledBack = mode != "installed" && (Get(transaction, "systemMutationStarted") == "0" ||
                mode.EndsWith("-rollback-verified", StringComparison.Ordinal)) &&
                ValidateInstallation(directory, manifest) && Digest(Path.Combine(directory, "Galrinor CN.exe")) == Get(transaction, "systemSourceHash");
            string result = installed ? "installed" : rolledBack
                ? mode.StartsWith("cancelled", StringComparison.Ordinal) ? "cancelled" : "failed-recoverable" : "repair-required";
            Dictionary<string, string> completion = WindowsSystemNsisUpdate.Complete(transaction, result);
            // The user state is written before the launcher refresh. A failed refresh rewrites
            // both the state and the result as repair-required.
            SystemUpdateUserState.Write(transaction, completion, true);
            if (installed && !RefreshLauncher(directory, manifest))
            {
                completion = WindowsSystemNsisUpdate.Complete(transaction, "repair-required");
                SystemUpdateUserState.Write(transaction, completion, true);
                result = "repair-required";
            }
            // The final completion goes to the context last, so a rerun takes the early return.
            KeyValueFile.WriteAtomically(contextPath, completion);
            InstallerPerformanceMeasurement measurement = InstallerPerformanceLog.Begin("system_update_result", result);
            measurement.Complete(result == "installed" ? "success" : "failure");
            return result == "repair-required" ? InstallerExitCodes.HealthCheckFailed : InstallerExitCodes.Success;
        }

        /// <summary>
        /// Installs the signed launcher from the install directory into a fixed folder under
        /// CommonApplicationData. It returns false if the folder or an existing destination fails
        /// HasNoReparsePoint, or if the source is not signed by the expected subject.
        /// </summary>
        private static bool RefreshLauncher(string directory, InstallerManifest manifest)
        {
            string source = Path.Combine(directory, "resources", "launcher", "Galrinor CN Launcher.exe");
            string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Galrinor CN", "Galrinor CN Launcher");
            if (!WindowsIdeIdentity.HasNoReparsePoint(target) || !AuthenticodeVerifier.IsTrustedFile(source, manifest.expectedSignerSubject)) return false;
            string destination = Path.Combine(target, "Galrinor CN Launcher.exe");
            if (File.Exists(destination) && !WindowsIdeIdentity.HasNoReparsePoint(destination)) return false;
            // A unique temporary name means the copy never overwrites an existing file (overwrite
            // is false). The finally block removes the temporary file if the swap did not consume
            // it.
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.Copy(source, temporary, false);
                System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
                // Retries the swap every 100 ms for up to 5 s while it fails with IO or access
                // errors. Success also requires the destination to hash-match the source and pass
                // the signature check.
                while (timer.ElapsedMilliseconds < 5000)
                {
                    try
                    {
                        if (File.Exists(destination)) File.Replace(temporary, destination, null, true);
                        else File.Move(temporary, destination);
                        return Digest(source) == Digest(destination) && AuthenticodeVerifier.IsTrustedFile(destination, manifest.expectedSignerSubject);
                    }
                    catch (IOException) { System.Threading.Thread.Sleep(100); }
                    catch (UnauthorizedAccessException) { System.Threading.Thread.Sleep(100); }
                }
                return false;
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Validation also passes the uninstaller path inside the install directory.
        /// </summary>
        private static bool ValidateInstallation(string directory, InstallerManifest manifest)
        {
            return WindowsIdeIdentity.IsSafeExistingGalrinorInstallation(directory,
                Path.Combine(directory, "Uninstall Galrinor CN.exe"), manifest);
        }

        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex characters with no separators.
        /// </summary>
        private static string Digest(string path)
        {
            using (FileStream stream = File.OpenRead(path)) using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        private static string Get(System.Collections.Generic.IDictionary<string, string> values, string key)
        {
            return WindowsSystemNsisUpdate.Get(values, key);
        }
    }
}
