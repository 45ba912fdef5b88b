/*
 * Waits for a concurrently running IDE setup program to finish, then re-detects the IDE
 * installation and turns the outcome into a migration result. A running setup is recognized by the
 * presence of named mutexes. The wait polls every 500 ms, honors cancellation and gives up after
 * five minutes. Completed and blocked outcomes are recorded as transaction stages.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Galrinor.Space.WindowsInstaller
{
    internal sealed class ConcurrentIdeInstallerCoordinator
    {
        /// <summary>
        /// Five minutes at 500 ms per poll allows about 600 checks before the wait times out.
        /// </summary>
        private const int PollMilliseconds = 500;
        private static readonly TimeSpan WaitLimit = TimeSpan.FromMinutes(5);
        private readonly string ideDetectionDirectory;
        private readonly InstallerManifest manifest;
        private readonly InstallerTransaction transaction;
        private readonly MigrationCallbacks callbacks;
        private readonly WindowsIdeDetector detector;

        public ConcurrentIdeInstallerCoordinator(string ideDetectionDirectory, InstallerManifest manifest,
            InstallerTransaction transaction, MigrationCallbacks callbacks, WindowsIdeDetector detector)
        {
            this.ideDetectionDirectory = ideDetectionDirectory;
            this.manifest = manifest;
            this.transaction = transaction;
            this.callbacks = callbacks;
            this.detector = detector;
        }

        /// <summary>
        /// Returns null only when re-detection still finds a legacy IDE needing migration, which
        /// tells the caller to proceed. In every case that gets past the wait, currentState is
        /// replaced by the fresh detection result.
        /// </summary>
        public MigrationOperationResult WaitAndRefresh(ref IdeDetectionResult currentState, string stageId)
        {
            // Scope is null when detection found no single registration.
            IdeInstallScope? scope = currentState.Registration == null ? (IdeInstallScope?)null : currentState.Registration.Scope;
            if (WaitForRunningInstaller(scope, stageId) == RunningIdeInstallerWaitResult.TimedOut)
            {
                transaction.RecordStage("blocked", manifest, scope, InstallerExitCodes.AmbiguousIde, stageId);
                return new MigrationOperationResult(InstallerExitCodes.AmbiguousIde, "ideInstallerRunning");
            }
            // The earlier state may be stale after another setup ran, so detection is repeated.
            currentState = detector.Detect(ideDetectionDirectory);
            scope = currentState.Registration == null ? (IdeInstallScope?)null : currentState.Registration.Scope;
            // No IDE, or an already migrated IDE, leaves nothing to migrate, so the stage
            // completes with success.
            if (currentState.State == IdeDetectionState.NoIde || currentState.State == IdeDetectionState.IdeReady)
            {
                transaction.RecordStage("completed", manifest, scope, null, stageId);
                return new MigrationOperationResult(InstallerExitCodes.Success, "completing");
            }
            if (currentState.State == IdeDetectionState.IdeMigrationRequired)
            {
                return null;
            }
            // Any other state maps to its blocking result through Program.
            MigrationOperationResult blocked = Program.ResultForDetectionState(currentState.State);
            transaction.RecordStage("blocked", manifest, scope, blocked.ExitCode, stageId);
            return blocked;
        }

        /// <summary>
        /// True only when both registrations name the same scope, hive, app id, architecture and
        /// install location (app id and location compared ignoring case) and both still have the
        /// legacy layout.
        /// </summary>
        public static bool IsSameMigrationTarget(IdeRegistration expected, IdeRegistration current)
        {
            return expected != null && current != null && expected.Scope == current.Scope && expected.Hive == current.Hive &&
                string.Equals(expected.AppId, current.AppId, StringComparison.OrdinalIgnoreCase) &&
                expected.Architecture == current.Architecture &&
                string.Equals(expected.InstallLocation, current.InstallLocation, StringComparison.OrdinalIgnoreCase) &&
                expected.Layout == IdeLayout.Legacy && current.Layout == IdeLayout.Legacy;
        }

        /// <summary>
        /// Returns NotFound without recording a stage when no setup is running at the first check;
        /// cancellation throws rather than returning.
        /// </summary>
        private RunningIdeInstallerWaitResult WaitForRunningInstaller(IdeInstallScope? scope, string stageId)
        {
            if (!IsIdeInstallerRunning())
            {
                return RunningIdeInstallerWaitResult.NotFound;
            }
            transaction.RecordStage("waitingForConcurrentIdeInstaller", manifest, scope, null, stageId);
            callbacks.SetStatus("waitingForIdeInstaller");
            Stopwatch waited = Stopwatch.StartNew();
            while (IsIdeInstallerRunning())
            {
                if (callbacks.IsCancellationRequested())
                {
                    throw new InstallerFailureException(InstallerExitCodes.Cancelled, "cancelled");
                }
                if (waited.Elapsed >= WaitLimit)
                {
                    return RunningIdeInstallerWaitResult.TimedOut;
                }
                Thread.Sleep(PollMilliseconds);
            }
            return RunningIdeInstallerWaitResult.Completed;
        }

        // Inno Setup 的 SetupMutex：安装时为 "<AppMutex>setup"，后台更新时为 "<AppMutex>-updating"。
        private static bool IsIdeInstallerRunning()
        {
            foreach (string name in new[] { InstallerIdentity.IdeMutexName + "setup", InstallerIdentity.IdeMutexName + "-updating" })
            {
                try
                {
                    Mutex mutex;
                    if (Mutex.TryOpenExisting(name, out mutex))
                    {
                        // Only existence matters, so the handle is closed immediately.
                        mutex.Dispose();
                        return true;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Access denied means the mutex exists but cannot be opened, so setup is
                    // treated as running.
                    return true;
                }
                catch (Exception)
                {
                }
            }
            return false;
        }
    }
}
