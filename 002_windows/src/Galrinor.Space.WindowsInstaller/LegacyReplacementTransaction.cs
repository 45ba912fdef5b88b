/*
 * Runs a crash-recoverable replacement of an existing installation. Prepare stops the running
 * application and writes a state file in the installer transaction's root. It then backs up the
 * target's application-owned files into a sibling recovery folder, and backs up and removes the
 * registry entries. Commit checks that the new installation is finalized, drops both backups,
 * deletes the state and reclaims older recovery folders beside the target. Rollback restores files
 * first and then the registry. Each load validates the state against its target, recovery folder
 * name and registry key. Prepare first recovers any state left by an interrupted process.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;

namespace Galrinor.Space.WindowsInstaller
{
    /// <summary>
    /// 以持久化的状态文件记录旧安装的替换事务，使中断后可以提交或回滚目录与注册表。
    /// </summary>
    internal sealed class LegacyReplacementTransaction
    {
        internal const string StateFileName = "legacy-replacement.json";
        /// <summary>
        /// Recovery folder names are this prefix followed by a 32-hex-digit GUID in "N" format. The
        /// name check and the consistency check accept only that exact shape.
        /// </summary>
        internal const string BackupDirectoryPrefix = ".galrinor-installer-recovery-";

        /// <summary>
        /// Negative codes for cleanup outcomes, kept apart from the nonzero native Win32 codes that
        /// cleanup can also report.
        /// </summary>
        private const int BackupCleanupUntrustedTarget = -1;
        private const int BackupCleanupUnexpectedFailure = -2;
        private const int BackupCleanupRetainedFiles = -3;
        /// <summary>
        /// Orphan reclaim stops taking new work after 20,000 ms, or as soon as any candidate root
        /// holds a state file.
        /// </summary>
        private const int OrphanReclaimBudgetMilliseconds = 20000;
        private const string ReplacementStateMismatchMessageKey = "replacementStateMismatch";
        /// <summary>
        /// Mode written by Prepare. Any other value, including a missing one, makes Commit restore
        /// missing files before the backup folder is cleaned.
        /// </summary>
        private const string BackupModeOwnedFiles = "ownedFiles";
        private const string PhasePrepared = "prepared";

        private readonly InstallerManifest manifest;
        private readonly InstallerTransaction transaction;
        private readonly string statePath;

        public LegacyReplacementTransaction(
            InstallerManifest installerManifest,
            InstallerTransaction installerTransaction)
        {
            manifest = installerManifest;
            transaction = installerTransaction;
            statePath = Path.Combine(transaction.RootDirectory, StateFileName);
        }

        /// <summary>
        /// The second case makes even a new or different directory go through the upgrade path
        /// while an older replacement is still unresolved.
        /// </summary>
        public static bool RequiresExistingGalrinorUpgrade(
            string installDirectory,
            InstallerManifest manifest)
        {
            string normalized = WindowsIdeIdentity.NormalizeInstallDirectory(installDirectory);
            if (normalized != null
                && WindowsIdeIdentity.IsExistingGalrinorInstallation(normalized, manifest))
            {
                return true;
            }
            // 即使用户选择不同或新的安装目录，也要先恢复旧事务。
            return HasPersistedState();
        }

        /// <summary>
        /// Returns true at the first candidate root holding a regular state file. A directory or
        /// reparse point at that name, or any error other than not-found, is raised as
        /// storageUnavailable instead of being read as absent.
        /// </summary>
        public static bool HasPersistedState()
        {
            foreach (string root in InstallerTransaction.ResolveCandidateRootDirectories())
            {
                try
                {
                    string candidateStatePath = Path.Combine(root, StateFileName);
                    FileAttributes attributes = File.GetAttributes(candidateStatePath);
                    if ((attributes & FileAttributes.Directory) != 0
                        || (attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new IOException("安装恢复事务文件类型无效。");
                    }
                    return true;
                }
                catch (FileNotFoundException)
                {
                    // 该位置没有状态文件，继续检查下一个候选位置。
                }
                catch (DirectoryNotFoundException)
                {
                    // 路径前缀中的文件也表示没有状态文件。
                }
                catch (Exception error)
                {
                    throw new InstallerFailureException(
                        InstallerExitCodes.ArtifactUnavailable,
                        "storageUnavailable",
                        error);
                }
            }
            return false;
        }

        /// <summary>
        /// Works on this transaction's state file only. Null means there is nothing to recover, and
        /// the out scope stays User. A finalized installation at the recorded target is committed
        /// and anything else is rolled back. Commit and Rollback re-check the target against
        /// itself, which passes because EnsureConsistentState already required it to be normalized.
        /// </summary>
        public string RecoverInterrupted(out IdeInstallScope recoveredScope)
        {
            recoveredScope = IdeInstallScope.User;
            ReplacementState state = LoadState();
            if (state == null)
            {
                return null;
            }
            EnsureConsistentState(state);
            string recoveredDirectory = state.targetDirectory;
            IdeInstallScope scope = ParseScope(state.scope);
            recoveredScope = scope;
            if (IsFinalizedReplacement(state))
            {
                Commit(recoveredDirectory);
            }
            else
            {
                Rollback(recoveredDirectory);
            }
            transaction.RecordStage(
                "legacyReplacementTargetRecovered",
                manifest,
                scope);
            return recoveredDirectory;
        }

        /// <summary>
        /// A recovered target that differs from the requested directory, or a requested directory
        /// that fails normalization, stops the process with ReplacementRecovered instead of going
        /// on to prepare. A matching target lets the caller continue.
        /// </summary>
        private void RecoverInterruptedForTarget(string installDirectory)
        {
            IdeInstallScope scope;
            string recoveredDirectory = RecoverInterrupted(out scope);
            if (recoveredDirectory == null)
            {
                return;
            }
            if (!string.Equals(
                recoveredDirectory,
                WindowsIdeIdentity.NormalizeInstallDirectory(installDirectory),
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InstallerFailureException(
                    InstallerExitCodes.ReplacementRecovered,
                    "replacementRecovered");
            }
        }

        /// <summary>
        /// Order: recover older state, validate the target, stop the application, choose a new
        /// recovery folder beside the target, then persist "preparing" before anything changes.
        /// Files and registry are backed up next, and "prepared" is persisted last. Returns
        /// ReplacementPrepared.
        /// </summary>
        public int Prepare(string installDirectory, IdeInstallScope scope)
        {
            RecoverInterruptedForTarget(installDirectory);

            string targetDirectory = WindowsIdeIdentity.NormalizeInstallDirectory(installDirectory);
            bool hadTargetDirectory = targetDirectory != null
                && Directory.Exists(targetDirectory);
            // Rejects a target that fails normalization, exists as a file, or exists as a folder
            // for which HasNoReparsePoint is false. A target that doesn't exist yet is allowed.
            if (targetDirectory == null || File.Exists(targetDirectory)
                || (hadTargetDirectory
                    && !WindowsIdeIdentity.HasNoReparsePoint(targetDirectory)))
            {
                throw Failure("replacementUnavailable");
            }

            ForceStopTargetApplication(targetDirectory);
            // One GUID names both the recovery folder and the registry backup key, and
            // EnsureConsistentState later re-derives the key from the folder name to check that
            // they pair up.
            string recoveryIdentifier = Guid.NewGuid().ToString("N");
            string backupDirectory = Path.Combine(
                Path.GetDirectoryName(targetDirectory),
                BackupDirectoryPrefix + recoveryIdentifier);
            if (Directory.Exists(backupDirectory) || File.Exists(backupDirectory))
            {
                throw Failure("replacementUnavailable");
            }

            // The manifest is captured here, before the state is saved, so a failing uninstaller
            // check throws before any state file exists. Schema 2 requires both the manifest and
            // the version.
            ReplacementState state = new ReplacementState
            {
                schemaVersion = 2,
                phase = "preparing",
                targetDirectory = targetDirectory,
                backupDirectory = backupDirectory,
                hadTargetDirectory = hadTargetDirectory,
                registryBackupKey = LegacyReplacementRegistry.CreateBackupKey(
                    recoveryIdentifier),
                scope = scope == IdeInstallScope.System ? "system" : "user",
                backupMode = BackupModeOwnedFiles,
                applicationFileManifest = CaptureReplacementManifest(scope),
                installerVersion = manifest.installerVersion
            };
            // Saved before any file or registry change. In owned-files mode, an interrupted
            // process leaves a "preparing" state, which RestoreBackup treats as nothing to restore
            // from the folder.
            SaveState(state);

            try
            {
                if (hadTargetDirectory)
                {
                    BackupTargetFiles(state);
                }
                LegacyReplacementRegistry.BackupAndRemove(
                    state.scope,
                    state.registryBackupKey);
                // Only from this phase does a later rollback first remove the target's matching
                // files before restoring from the recovery folder.
                state.phase = PhasePrepared;
                SaveState(state);
                transaction.RecordStage(
                    "legacyReplacementPrepared",
                    manifest,
                    scope);
                return InstallerExitCodes.ReplacementPrepared;
            }
            catch (Exception error)
            {
                try
                {
                    RollbackState(state);
                }
                catch (Exception)
                {
                    // 原始更改失败优先。下一次安装进程仍会有状态文件可继续执行回滚。
                }
                throw Failure("replacementUnavailable", error);
            }
        }

        /// <summary>
        /// Returns 0 without preparing when the directory holds no recognised installation, though
        /// older state is still recovered first. The second recovery inside Prepare finds nothing,
        /// because a successful recovery deletes the state.
        /// </summary>
        public int PrepareExistingGalrinorUpgrade(string installDirectory, IdeInstallScope scope)
        {
            RecoverInterruptedForTarget(installDirectory);
            string normalized = WindowsIdeIdentity.NormalizeInstallDirectory(installDirectory);
            if (normalized == null || !WindowsIdeIdentity.IsExistingGalrinorInstallation(normalized, manifest))
            {
                return 0;
            }
            return Prepare(normalized, scope);
        }

        /// <summary>
        /// Returns 0 with no action when there is no state. A failed finalization check keeps all
        /// backups and the state. Once the check passes, a cleanup failure does not stop the
        /// commit: it is logged and recorded, and the state is still deleted.
        /// </summary>
        public int Commit(string installDirectory)
        {
            ReplacementState state = LoadState();
            if (state == null)
            {
                return 0;
            }
            EnsureExpectedTarget(state, installDirectory);
            InstallerPerformanceMeasurement validate = InstallerPerformanceLog.Begin(
                "replacement_finalization_validation",
                state.scope);
            bool finalized;
            try
            {
                finalized = IsFinalizedReplacement(state);
                // IdentityInvalid here is only the measurement's code; the failure thrown below
                // uses the replacementVerificationFailed key.
                validate.Complete(
                    finalized ? "success" : "failure",
                    finalized ? InstallerExitCodes.Success : InstallerExitCodes.IdentityInvalid);
            }
            catch (Exception error)
            {
                validate.Complete("exception", null, InstallerPerformanceLog.ErrorCode(error));
                throw;
            }
            if (!finalized)
            {
                // 保留状态以便下一次安装进程在备份被删除之前恢复原始目录和注册表。
                throw Failure("replacementVerificationFailed");
            }

            // The registry backup goes first because the installation has already been verified as
            // finalized.
            LegacyReplacementRegistry.DeleteBackup(
                state.scope,
                state.registryBackupKey);
            int cleanupFailure;
            InstallerPerformanceMeasurement cleanup = InstallerPerformanceLog.Begin(
                "replacement_backup_cleanup",
                state.scope);
            if (state.backupMode != BackupModeOwnedFiles)
            {
                ApplicationOwnedFileCleaner.RestoreMissingFiles(
                    state.backupDirectory,
                    state.targetDirectory,
                    discardReplaced: false);
            }
            // Owned-files mode removes the whole tree. Other modes remove only matching files and
            // then pass the folder to RemoveEmptyDirectory.
            bool cleanupSucceeded = TryDeleteBackupDirectory(
                state.backupDirectory,
                state.backupMode == BackupModeOwnedFiles,
                out cleanupFailure);
            cleanup.Complete(
                cleanupSucceeded ? "success" : "failure",
                cleanupSucceeded ? InstallerExitCodes.Success : InstallerExitCodes.HealthCheckFailed,
                cleanupSucceeded ? null : (long?)cleanupFailure);
            DeleteState();
            if (!cleanupSucceeded)
            {
                transaction.RecordStage(
                    "legacyReplacementBackupRetained",
                    manifest,
                    ParseScope(state.scope),
                    cleanupFailure);
            }
            // Does nothing unless the state file is gone, which DeleteState above ensures on this
            // path.
            ReclaimOrphanBackups(state);
            transaction.RecordStage(
                "legacyReplacementCommitted",
                manifest,
                ParseScope(state.scope));
            return 0;
        }

        /// <summary>
        /// Returns 0 when there is no state. Otherwise the stored target must match the requested
        /// directory before anything is restored.
        /// </summary>
        public int Rollback(string installDirectory)
        {
            ReplacementState state = LoadState();
            if (state == null)
            {
                return 0;
            }
            EnsureExpectedTarget(state, installDirectory);
            RollbackState(state);
            transaction.RecordStage(
                "legacyReplacementRolledBack",
                manifest,
                ParseScope(state.scope));
            return 0;
        }

        private void BackupTargetFiles(ReplacementState state)
        {
            // The backup runs inside WithReplacementManifest with the manifest captured at prepare
            // time and is logged under the existing_target context.
            RunMeasuredAction("replacement_backup_files", "existing_target", () =>
                ApplicationOwnedFileCleaner.WithReplacementManifest(
                    state.applicationFileManifest,
                    () => ApplicationOwnedFileCleaner.BackupReplacedFiles(
                        state.targetDirectory,
                        state.backupDirectory)));
        }

        /// <summary>
        /// If a recovery folder exists, files are restored from it. If there is no folder and the
        /// target didn't exist before, whatever now sits at the target is deleted under the
        /// captured manifest. Otherwise files are left alone. A throw anywhere keeps the state file
        /// for the next process.
        /// </summary>
        private void RollbackState(ReplacementState state)
        {
            Action discardAppManagedFiles = null;
            ForceStopTargetApplication(state.targetDirectory);
            if (Directory.Exists(state.backupDirectory))
            {
                RestoreBackup(state);
            }
            else if (!state.hadTargetDirectory && Directory.Exists(state.targetDirectory))
            {
                string replacementManifest = state.applicationFileManifest;
                if (discardAppManagedFiles == null)
                {
                    discardAppManagedFiles = () =>
                        DeleteDirectoryWithoutFollowingReparsePoints(state.targetDirectory);
                }
                ApplicationOwnedFileCleaner.WithReplacementManifest(
                    replacementManifest,
                    discardAppManagedFiles);
            }

            // 文件恢复之后才恢复注册表。
            LegacyReplacementRegistry.Restore(state.scope, state.registryBackupKey);
            // The registry backup is deleted only after Restore returns, so a failing restore
            // keeps it for another attempt.
            LegacyReplacementRegistry.DeleteBackup(state.scope, state.registryBackupKey);
            DeleteState();
        }

        /// <summary>
        /// Owned-files mode in "preparing" returns without changes. In "prepared", the target's
        /// matching files are removed first, and then files are restored from the folder with
        /// replaced ones discarded. In other modes "preparing" skips the removal step. A failed
        /// restore raises replacementUnavailable and leaves the folder in place.
        /// </summary>
        private void RestoreBackup(ReplacementState state)
        {
            if (state.backupMode == BackupModeOwnedFiles
                && state.phase == "preparing")
            {
                return;
            }
            if (string.Equals(state.phase, PhasePrepared, StringComparison.Ordinal))
            {
                ApplicationOwnedFileCleaner.WithReplacementManifest(
                    state.applicationFileManifest,
                    () => ApplicationOwnedFileCleaner.RemoveMatchingFiles(
                        state.targetDirectory,
                        "",
                        false,
                        null));
            }
            if (!ApplicationOwnedFileCleaner.RestoreMissingFiles(
                state.backupDirectory,
                state.targetDirectory,
                discardReplaced: true))
            {
                throw Failure("replacementUnavailable");
            }
            ApplicationOwnedFileCleaner.RemoveEmptyDirectory(state.backupDirectory);
        }

        /// <summary>
        /// The browser connector step runs even when the main executable is missing. A Check status
        /// of 1 returns at once, 0 or 3 lead to a forced Stop, and any other status fails. Stop
        /// returning 2 fails without waiting.
        /// </summary>
        private static void ForceStopTargetApplication(string targetDirectory)
        {
            // 停止主程序之前先处理浏览器连接器。
            BrowserConnectorUpgrade.Run(targetDirectory, null);
            string mainExecutable = Path.Combine(targetDirectory, "Galrinor CN.exe");
            if (!File.Exists(mainExecutable))
            {
                // 没有主程序时无需停止。
                return;
            }
            int status = ApplicationProcessManager.Check(targetDirectory);
            if (status == 1)
            {
                // 应用已不在运行。
                return;
            }
            if (status != 0 && status != 3)
            {
                throw Failure("replacementApplicationRunning");
            }
            if (ApplicationProcessManager.Stop(targetDirectory, force: true) == 2)
            {
                throw Failure("replacementApplicationRunning");
            }
            // 最多轮询 5 秒等待应用退出。
            for (int wait = 0; wait < 20; wait++)
            {
                Thread.Sleep(250);
                status = ApplicationProcessManager.Check(targetDirectory);
                if (status == 1)
                {
                    return;
                }
            }
            throw Failure("replacementApplicationRunning");
        }

        /// <summary>
        /// Anything other than "system", including null, maps to User. On recovery paths,
        /// EnsureConsistentState has already limited the value to "user" or "system".
        /// </summary>
        private static IdeInstallScope ParseScope(string scope)
        {
            return scope == "system"
                ? IdeInstallScope.System
                : IdeInstallScope.User;
        }

        /// <summary>
        /// Logs success with code 0, or "exception" with the derived error code, and then rethrows
        /// with the original stack.
        /// </summary>
        private static void RunMeasuredAction(
            string stage,
            string context,
            Action action)
        {
            InstallerPerformanceMeasurement measurement = InstallerPerformanceLog.Begin(
                stage,
                context);
            try
            {
                action();
                measurement.Complete("success", 0);
            }
            catch (Exception error)
            {
                measurement.Complete(
                    "exception",
                    null,
                    InstallerPerformanceLog.ErrorCode(error));
                throw;
            }
        }

        /// <summary>
        /// The uninstaller beside this assembly must have no reparse point and pass the
        /// Authenticode check for manifest.expectedSignerSubject, or replacementVerificationFailed
        /// is thrown. Its output for the scope becomes the manifest string stored in state.
        /// </summary>
        private string CaptureReplacementManifest(IdeInstallScope scope)
        {
            string uninstaller = Path.Combine(
                Path.GetDirectoryName(typeof(LegacyReplacementTransaction).Assembly.Location),
                "GalrinorReplacementUninstaller.exe");
            if (!WindowsIdeIdentity.HasNoReparsePoint(uninstaller)
                || !AuthenticodeVerifier.IsTrustedFile(
                    uninstaller,
                    manifest.expectedSignerSubject))
            {
                throw Failure("replacementVerificationFailed");
            }
            return ApplicationOwnedFileCleaner.CaptureReplacementManifest(
                uninstaller,
                scope == IdeInstallScope.System ? "system" : "user");
        }

        /// <summary>
        /// Temporarily puts the version recorded at prepare time into the shared manifest so the
        /// check is made against that version. The finally block puts the current version back even
        /// if the check throws. Schema 1 states may carry no version, in which case the current one
        /// is used.
        /// </summary>
        private bool IsFinalizedReplacement(ReplacementState state)
        {
            GalrinorInstallScope galrinorScope = state.scope == "system"
                ? GalrinorInstallScope.System
                : GalrinorInstallScope.User;
            string currentProductVersion = manifest.installerVersion;
            try
            {
                if (state.installerVersion != null)
                {
                    manifest.installerVersion = state.installerVersion;
                }
                return GalrinorInstallationRegistration.IsFinalizedInstallation(
                    state.targetDirectory,
                    Path.Combine(state.targetDirectory, "Uninstall Galrinor CN.exe"),
                    galrinorScope,
                    manifest);
            }
            finally
            {
                manifest.installerVersion = currentProductVersion;
            }
        }

        private void EnsureExpectedTarget(ReplacementState state, string installDirectory)
        {
            EnsureConsistentState(state);
            // The comparison ignores case. A directory that fails normalization is a mismatch.
            string normalizedTarget = WindowsIdeIdentity.NormalizeInstallDirectory(installDirectory);
            if (normalizedTarget == null
                || !string.Equals(
                    normalizedTarget,
                    state.targetDirectory,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw Failure(ReplacementStateMismatchMessageKey);
            }
        }

        /// <summary>
        /// Accepts schema 1 or 2, with schema 2 also needing the manifest and version. The stored
        /// target must already be normalized, compared ordinally. The recovery folder must be named
        /// prefix plus GUID in the same parent, and the registry key must equal CreateBackupKey of
        /// that same GUID. The phase and scope must be known values. Example: target C:\Apps\X with
        /// C:\Apps\.galrinor-installer-recovery-&lt;32 hex digits&gt; passes, while the same folder
        /// under C:\Other fails.
        /// </summary>
        private void EnsureConsistentState(ReplacementState state)
        {
            string normalizedTarget = WindowsIdeIdentity.NormalizeInstallDirectory(
                state.targetDirectory);
            string normalizedBackup = WindowsIdeIdentity.NormalizeInstallDirectory(
                state.backupDirectory);
            string backupName = normalizedBackup == null
                ? null
                : Path.GetFileName(normalizedBackup);
            Guid recoveryId;
            bool consistent = normalizedTarget != null
                && backupName != null
                && backupName.StartsWith(BackupDirectoryPrefix, StringComparison.Ordinal)
                && Guid.TryParseExact(
                    backupName.Substring(BackupDirectoryPrefix.Length),
                    "N",
                    out recoveryId)
                && string.Equals(
                    Path.GetDirectoryName(normalizedBackup),
                    Path.GetDirectoryName(normalizedTarget),
                    StringComparison.OrdinalIgnoreCase)
                && state.registryBackupKey == LegacyReplacementRegistry.CreateBackupKey(
                    recoveryId.ToString("N"));
            if ((state.schemaVersion != 1 && state.schemaVersion != 2)
                || (state.schemaVersion == 2
                    && (string.IsNullOrEmpty(state.applicationFileManifest)
                        || string.IsNullOrEmpty(state.installerVersion)))
                || normalizedTarget == null
                || !string.Equals(
                    normalizedTarget,
                    state.targetDirectory,
                    StringComparison.Ordinal)
                || !consistent
                || (state.phase != "preparing" && state.phase != PhasePrepared)
                || (state.scope != "user" && state.scope != "system"))
            {
                throw Failure(ReplacementStateMismatchMessageKey);
            }
        }

        /// <summary>
        /// A missing file gives null. An unreadable or malformed file throws a mismatch instead, so
        /// damaged state is never read as nothing to recover.
        /// </summary>
        private ReplacementState LoadState()
        {
            if (!File.Exists(statePath))
            {
                return null;
            }
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Raises the serializer's length limit to 64 MiB of characters so a large captured
                // manifest can be read back.
                serializer.MaxJsonLength = 64 * 1024 * 1024;
                return serializer.Deserialize<ReplacementState>(File.ReadAllText(statePath));
            }
            catch (Exception error)
            {
                throw Failure(ReplacementStateMismatchMessageKey, error);
            }
        }

        /// <summary>
        /// Writes statePath.tmp and then replaces or moves it over the state file, so the file is
        /// swapped in one step rather than rewritten in place. A leftover .tmp is overwritten on
        /// the next save.
        /// </summary>
        private void SaveState(ReplacementState state)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 64 * 1024 * 1024;
            string payload = serializer.Serialize(state) + Environment.NewLine;
            string temporaryPath = statePath + ".tmp";
            File.WriteAllText(temporaryPath, payload);
            if (File.Exists(statePath))
            {
                File.Replace(temporaryPath, statePath, null, true);
            }
            else
            {
                File.Move(temporaryPath, statePath);
            }
        }

        private void DeleteState()
        {
            if (File.Exists(statePath))
            {
                File.Delete(statePath);
            }
        }

        /// <summary>
        /// Skips when a state file still exists or the target has no parent. The reclaimer receives
        /// the parent, a cursor file in the transaction root, the budget test and a per-folder
        /// callback in historical mode. A nonzero result is recorded, not thrown.
        /// </summary>
        private void ReclaimOrphanBackups(ReplacementState state)
        {
            if (File.Exists(statePath))
            {
                return;
            }
            string parent = Path.GetDirectoryName(state.targetDirectory);
            if (string.IsNullOrEmpty(parent))
            {
                return;
            }
            Stopwatch budget = Stopwatch.StartNew();
            // HasPersistedState runs on every check, so state appearing in any candidate root ends
            // the reclaim early.
            Func<bool> remaining = () => budget.ElapsedMilliseconds
                < OrphanReclaimBudgetMilliseconds
                && !HasPersistedState();
            int orphanFailure = HistoricalBackupReclaimer.Run(
                parent,
                Path.Combine(transaction.RootDirectory, "legacy-backup-reclaim-cursor"),
                remaining,
                (path, continueWork) =>
                {
                    int failure;
                    TryDeleteBackupDirectoryCore(
                        path,
                        false,
                        continueWork,
                        out failure,
                        true);
                    return failure;
                });
            if (orphanFailure != 0)
            {
                transaction.RecordStage(
                    "legacyReplacementOrphansRetained",
                    manifest,
                    ParseScope(state.scope),
                    orphanFailure);
            }
        }

        private static bool TryDeleteBackupDirectory(
            string path,
            bool discardReplacedFiles,
            out int failureCode)
        {
            return TryDeleteBackupDirectoryCore(
                path,
                discardReplacedFiles,
                null,
                out failureCode);
        }

        /// <summary>
        /// A missing folder counts as removed. The name must be prefix plus GUID and the folder
        /// must not be a reparse point, or the result is -1. Other codes: -3 if the folder remains
        /// afterwards, the native code of a Win32Exception (for example 5), or -2 for a zero native
        /// code or any other exception.
        /// </summary>
        private static bool TryDeleteBackupDirectoryCore(
            string path,
            bool discardReplacedFiles,
            Func<bool> canContinue,
            out int failureCode,
            bool reclaimHistoricalPaths = false)
        {
            failureCode = 0;
            try
            {
                if (!Directory.Exists(path))
                {
                    return true;
                }
                if (!IsGeneratedBackupDirectory(path))
                {
                    failureCode = BackupCleanupUntrustedTarget;
                    return false;
                }
                DirectoryInfo info = new DirectoryInfo(path);
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    failureCode = BackupCleanupUntrustedTarget;
                    return false;
                }
                if (discardReplacedFiles)
                {
                    LongPathDirectoryRemover.RemoveTree(path);
                }
                else if (reclaimHistoricalPaths)
                {
                    // 历史备份只有在其中的卸载器仍受信任时才会被清理。
                    ApplicationOwnedFileCleaner.RemoveHistoricalBackupFiles(
                        path,
                        canContinue,
                        uninstaller => string.Equals(
                            FileVersionInfo.GetVersionInfo(uninstaller).ProductName,
                            "Galrinor CN",
                            StringComparison.Ordinal)
                            && AuthenticodeVerifier.IsTrustedFile(
                                uninstaller,
                                "CN=\"Ixvonex Cloud Computing Co., Ltd.\", O=\"Ixvonex Cloud Computing Co., Ltd.\", L=示例市, S=示例省, C=CN, SERIALNUMBER=000000000000000000, OID.2.5.4.15=Private Organization, OID.1.3.6.1.4.1.311.60.2.1.1=示例区, OID.1.3.6.1.4.1.311.60.2.1.2=示例省, OID.1.3.6.1.4.1.311.60.2.1.3=CN"));
                }
                else
                {
                    // With canContinue set, file removal gets the budget test. The folder is then
                    // passed to RemoveEmptyDirectory only while budget remains.
                    ApplicationOwnedFileCleaner.RemoveMatchingFiles(
                        path,
                        "",
                        canContinue != null,
                        canContinue);
                    if (canContinue == null || canContinue())
                    {
                        ApplicationOwnedFileCleaner.RemoveEmptyDirectory(path);
                    }
                }
                // Success is judged by whether the folder is gone, whatever the calls above did.
                bool removed = !Directory.Exists(path);
                if (!removed)
                {
                    failureCode = BackupCleanupRetainedFiles;
                }
                return removed;
            }
            catch (Win32Exception error)
            {
                failureCode = error.NativeErrorCode != 0
                    ? error.NativeErrorCode
                    : BackupCleanupUnexpectedFailure;
                return false;
            }
            catch (Exception)
            {
                failureCode = BackupCleanupUnexpectedFailure;
                return false;
            }
        }

        /// <summary>
        /// Trailing separators are trimmed first, so a path ending in a separator still yields the
        /// last segment. Only that segment is checked: a GUID in hyphenated "D" format fails the
        /// exact "N" parse.
        /// </summary>
        internal static bool IsGeneratedBackupDirectory(string path)
        {
            string name = Path.GetFileName(
                path.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(name)
                || !name.StartsWith(BackupDirectoryPrefix, StringComparison.Ordinal))
            {
                return false;
            }
            Guid recoveryId;
            return Guid.TryParseExact(
                name.Substring(BackupDirectoryPrefix.Length),
                "N",
                out recoveryId);
        }

        /// <summary>
        /// Used when the target did not exist before the replacement. It removes matching files and
        /// then passes the folder to RemoveEmptyDirectory.
        /// </summary>
        private static void DeleteDirectoryWithoutFollowingReparsePoints(string path)
        {
            ApplicationOwnedFileCleaner.RemoveMatchingFiles(path, "", false, null);
            ApplicationOwnedFileCleaner.RemoveEmptyDirectory(path);
        }

        /// <summary>
        /// Failures built here report PermissionDenied, and the message key tells the cases apart.
        /// </summary>
        private static InstallerFailureException Failure(
            string messageKey)
        {
            return new InstallerFailureException(InstallerExitCodes.PermissionDenied, messageKey);
        }

        private static InstallerFailureException Failure(
            string messageKey,
            Exception error)
        {
            return new InstallerFailureException(
                InstallerExitCodes.PermissionDenied,
                messageKey,
                error);
        }

        /// <summary>
        /// JSON keys are matched to these properties by name. Renaming one changes the state file
        /// format, and values saved under the old name would no longer be read.
        /// </summary>
        private sealed class ReplacementState
        {
            public int schemaVersion { get; set; }
            /// <summary>
            /// Only "preparing" and "prepared" pass validation.
            /// </summary>
            public string phase { get; set; }
            public string targetDirectory { get; set; }
            public string backupDirectory { get; set; }
            /// <summary>
            /// Decides whether a rollback with no recovery folder deletes what now sits at the
            /// target.
            /// </summary>
            public bool hadTargetDirectory { get; set; }
            public string registryBackupKey { get; set; }
            public string scope { get; set; }
            public string backupMode { get; set; }
            public string applicationFileManifest { get; set; }
            public string installerVersion { get; set; }
        }
    }
}
