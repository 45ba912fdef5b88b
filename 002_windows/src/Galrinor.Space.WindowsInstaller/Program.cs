/*
 * Runs a Windows installer helper that picks one job from its command-line arguments. A few
 * leading flags go straight to connector-host, connector-upgrade and update-state commands. All
 * other input is parsed into InstallerArguments, which selects either a single-purpose operation
 * or the full legacy IDE migration. Most operations run only after an elevation check and under a
 * per-session named mutex, and they share one InstallerManifest loaded inside that lock. The
 * migration path first resumes any interrupted replacement, then detects the installed IDE. It
 * then exits, offers a replacement, or runs ExecuteMigration through MigrationUi to download,
 * verify, install and re-check. Failures become exit codes, which FinishBlocked also shows to the
 * user unless the run is silent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Galrinor.Space.BrowserConnector;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class Program
    {
        /// <summary>
        /// The Local\ prefix limits the mutex to the current logon session. Main uses it to turn
        /// away a second instance running at the same time.
        /// </summary>
        private const string HelperMutexName = @"Local\GalrinorWindowsMigrationInstaller";

        [STAThread]
        private static int Main(string[] arguments)
        {
            // These raw-argument checks run before visual styles and argument parsing. Each mode
            // returns its own exit code without touching the Windows Forms setup below.
            if (WindowsBrowserConnectorFiles.IsHost(arguments))
            {
                return WindowsBrowserConnectorHost.Run();
            }
            // This mode needs exactly two arguments. With any other count the flag falls through
            // to InstallerArguments.Parse.
            if (arguments.Length == 2 && arguments[0] == "--upgrade-browser-connector-host")
            {
                return BrowserConnectorUpgrade.Run(arguments[1], null);
            }
            if (arguments.Length > 0 && arguments[0] == "--user-nsis-state")
            {
                return UserUpdateState.Run(arguments);
            }
            if (arguments.Length > 0 && arguments[0] == "--fail-user-nsis-update")
            {
                return UserUpdateFailure.Run(arguments);
            }
            if (arguments.Length > 0 && arguments[0] == "--system-nsis-update")
            {
                return SystemUpdateCommands.Run(arguments);
            }

            // Both calls come before any window is created. SetCompatibleTextRenderingDefault must
            // be called before the first window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            InstallerLocalization localization = new InstallerLocalization();
            InstallerArguments parsedArguments;
            try
            {
                parsedArguments = InstallerArguments.Parse(arguments);
            }
            catch (InstallerFailureException exception)
            {
                // Parsing failed, so there is no parsed Silent flag and the raw array is scanned
                // for "--silent" instead. For example, ["--silent", "--bogus"] returns the
                // exception's exit code and shows no dialog.
                return FinishBlocked(
                    localization,
                    arguments != null && Array.IndexOf(arguments, "--silent") >= 0,
                    exception.ExitCode,
                    exception.MessageKey);
            }
            // This and the next few operations run before the elevation check and the mutex. They
            // can therefore run while another instance holds the lock.
            if (parsedArguments.CopyApplicationFiles)
            {
                return ApplicationFileCopier.Run(
                    parsedArguments.SourceDirectory,
                    parsedArguments.InstallDirectory,
                    parsedArguments.ProgressWindowHandle);
            }
            // Check results 0, 1 and 3 are logged as success. Whatever value comes back is
            // returned unchanged, so the caller can still tell them apart.
            if (parsedArguments.CheckApplicationProcess)
            {
                // A performance-log transaction is started only when a diagnostic transaction id
                // was passed. The measurement below runs either way.
                if (parsedArguments.DiagnosticTransaction != null)
                {
                    InstallerPerformanceLog.StartTransaction(
                        parsedArguments.DiagnosticTransaction,
                        parsedArguments.DiagnosticVersion,
                        parsedArguments.DiagnosticInstallKind,
                        parsedArguments.DiagnosticInstallScope);
                }
                return RunMeasuredOperation(
                    "application_process_check",
                    "nsis",
                    () => ApplicationProcessManager.Check(parsedArguments.InstallDirectory),
                    0,
                    1,
                    3);
            }
            // The context string records whether the stop was forced or graceful. Only exit code 0
            // is logged as success.
            if (parsedArguments.StopApplicationProcess)
            {
                return RunMeasuredOperation(
                    "application_process_stop",
                    parsedArguments.ForceApplicationProcessStop ? "force" : "graceful",
                    () => ApplicationProcessManager.Stop(
                        parsedArguments.InstallDirectory,
                        parsedArguments.ForceApplicationProcessStop),
                    0);
            }
            if (parsedArguments.ValidateShortcutOwnership)
            {
                return ShortcutOwnership.Evaluate(
                    parsedArguments.ShortcutPath,
                    parsedArguments.LauncherPath,
                    parsedArguments.InstallDirectory);
            }
            // If elevation does not match the interactive user, the run ends with PermissionDenied
            // before any lock is taken.
            if (!WindowsProcessSecurity.IsElevationCompatibleWithInteractiveUser())
            {
                return FinishBlocked(localization, parsedArguments.Silent, InstallerExitCodes.PermissionDenied, "permissionDenied");
            }
            bool createdNew;
            // The mutex is requested already owned. createdNew is false when another process in
            // this session created it first, and that run is reported as ambiguousIde. The using
            // block holds the handle until every return below has been taken.
            using (Mutex helperMutex = new Mutex(true, HelperMutexName, out createdNew))
            {
                if (!createdNew)
                {
                    return FinishBlocked(localization, parsedArguments.Silent, InstallerExitCodes.AmbiguousIde, "ambiguousIde");
                }

                try
                {
                    // The manifest is loaded inside the try, so a load failure reaches the catch
                    // handlers below and becomes an exit code.
                    InstallerManifest manifest = InstallerManifest.Load();
                    // The cleaner is initialized before any branch below that may remove
                    // application files.
                    ApplicationOwnedFileCleaner.Initialize(
                        parsedArguments.ApplicationFileManifest);
                    // Validation and update-directory cleanup come before the migrationEnabled
                    // check, so they still work when the manifest disables migration.
                    if (parsedArguments.ValidateGalrinorInstallation)
                    {
                        return WindowsIdeIdentity.IsSafeExistingGalrinorInstallation(
                            parsedArguments.InstallDirectory,
                            parsedArguments.UninstallerPath,
                            manifest)
                            ? InstallerExitCodes.Success
                            : InstallerExitCodes.IdentityInvalid;
                    }
                    if (parsedArguments.RemoveApplicationUpdateDirectories)
                    {
                        return ApplicationUpdateDirectoryCleaner.Run(
                            parsedArguments.InstallDirectory,
                            parsedArguments.UninstallerPath,
                            manifest,
                            parsedArguments.RemoveApplicationFiles,
                            parsedArguments.PreserveLauncher)
                            ? InstallerExitCodes.Success
                            : InstallerExitCodes.HealthCheckFailed;
                    }
                    // From here on, every branch is refused with ArtifactUnavailable when the
                    // manifest disables migration. That includes finalization, upgrade
                    // preparation, commit and rollback.
                    if (!manifest.migrationEnabled)
                    {
                        return FinishBlocked(localization, parsedArguments.Silent, InstallerExitCodes.ArtifactUnavailable, "artifactUnavailable");
                    }
                    if (parsedArguments.FinalizeGalrinorInstallation)
                    {
                        // InstallScope.Value throws InvalidOperationException when no scope was
                        // given. The general catch below reports that as unexpectedFailure.
                        return GalrinorInstallationRegistration.FinalizeInstallation(
                            parsedArguments.InstallDirectory,
                            parsedArguments.UninstallerPath,
                            parsedArguments.InstallScope.Value,
                            manifest)
                            ? InstallerExitCodes.Success
                            : InstallerExitCodes.IdentityInvalid;
                    }
                    if (parsedArguments.PrepareGalrinorUpgrade)
                    {
                        // When no existing-installation upgrade is needed, the method returns 0
                        // without creating a replacement transaction.
                        if (!LegacyReplacementTransaction.RequiresExistingGalrinorUpgrade(
                            parsedArguments.InstallDirectory,
                            manifest))
                        {
                            return 0;
                        }
                        InstallerTransaction upgradeTransaction;
                        LegacyReplacementTransaction upgrade = CreateReplacementTransaction(manifest, out upgradeTransaction);
                        return upgrade.PrepareExistingGalrinorUpgrade(
                            parsedArguments.InstallDirectory,
                            ResolveInstallScope(parsedArguments));
                    }
                    if (parsedArguments.CommitLegacyReplacement)
                    {
                        InstallerTransaction commitTransaction;
                        LegacyReplacementTransaction commit = CreateReplacementTransaction(manifest, out commitTransaction);
                        return commit.Commit(parsedArguments.InstallDirectory);
                    }
                    if (parsedArguments.RollbackLegacyReplacement)
                    {
                        InstallerTransaction rollbackTransaction;
                        LegacyReplacementTransaction rollback = CreateReplacementTransaction(manifest, out rollbackTransaction);
                        return rollback.Rollback(parsedArguments.InstallDirectory);
                    }

                    // Persisted replacement state is checked first. If it exists, the quick exit
                    // below is skipped, so an interrupted replacement is always recovered, even
                    // when the IDE already looks ready.
                    bool hadPersistedReplacementState = LegacyReplacementTransaction.HasPersistedState();
                    WindowsIdeDetector detector = new WindowsIdeDetector(manifest);
                    if (!hadPersistedReplacementState)
                    {
                        // This first detection runs before any transaction exists. The common case
                        // of nothing to migrate therefore records no stages.
                        IdeDetectionResult initial = detector.Detect(parsedArguments.LegacyIdeDirectory);
                        if (initial.State == IdeDetectionState.NoIde ||
                            initial.State == IdeDetectionState.IdeReady)
                        {
                            return 0;
                        }
                    }

                    InstallerTransaction transaction;
                    LegacyReplacementTransaction replacement = CreateReplacementTransaction(manifest, out transaction);
                    IdeInstallScope recoveredScope;
                    // Returns the install directory of an interrupted replacement, or null when
                    // there is nothing to recover. The recovered scope comes back through the out
                    // parameter.
                    string recoveredInstallDirectory = replacement.RecoverInterrupted(out recoveredScope);
                    // A recovered directory equal to the requested one (normalized,
                    // case-insensitive) falls through to normal detection. A different directory
                    // is accepted only when the recovered scope matches the resolved scope.
                    if (recoveredInstallDirectory != null &&
                        !string.Equals(
                            recoveredInstallDirectory,
                            WindowsIdeIdentity.NormalizeInstallDirectory(parsedArguments.InstallDirectory),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        if (recoveredScope != ResolveInstallScope(parsedArguments))
                        {
                            // The message key names the recovered scope. For example, a System
                            // recovery during a user-scope run shows
                            // replacementScopeMismatchSystem.
                            return FinishBlocked(
                                localization,
                                parsedArguments.Silent,
                                InstallerExitCodes.IdentityInvalid,
                                recoveredScope == IdeInstallScope.System
                                    ? "replacementScopeMismatchSystem"
                                    : "replacementScopeMismatchUser");
                        }
                        // After recovering elsewhere, a report is written for that directory and
                        // the caller gets ReplacementRecovered instead of a migration.
                        LegacyReplacementRecoveryReport.Write(recoveredInstallDirectory);
                        return InstallerExitCodes.ReplacementRecovered;
                    }

                    // Detection runs again and is now recorded as a stage, because recovery above
                    // may have changed what is installed.
                    transaction.RecordStage("detecting", manifest, null, null, null);
                    IdeDetectionResult result = detector.Detect(parsedArguments.LegacyIdeDirectory);
                    if (result.State == IdeDetectionState.NoIde ||
                        result.State == IdeDetectionState.IdeReady)
                    {
                        transaction.RecordStage("completed", manifest, null, null, null);
                        return 0;
                    }
                    // Ambiguous, scope-conflict, unsupported-architecture, occupied-target and
                    // identity states are mapped to an exit code, and a replacement is offered
                    // instead.
                    if (result.State != IdeDetectionState.IdeMigrationRequired)
                    {
                        MigrationOperationResult blocked = ResultForDetectionState(result.State);
                        // Registration can be null in these states, so the recorded scope is null
                        // then.
                        transaction.RecordStage("blocked", manifest, result.Registration == null
                            ? null
                            : (IdeInstallScope?)result.Registration.Scope, blocked.ExitCode, null);
                        return OfferReplacement(
                            localization,
                            parsedArguments.Silent,
                            blocked.ExitCode,
                            blocked.MessageKey,
                            parsedArguments.InstallDirectory,
                            ResolveInstallScope(parsedArguments),
                            manifest,
                            transaction,
                            replacement);
                    }
                    // Migration needs the interactive UI. In silent mode a migration-required
                    // state therefore ends with IdeInstallerFailed.
                    if (parsedArguments.Silent)
                    {
                        transaction.RecordStage("blocked", manifest, result.Registration.Scope, InstallerExitCodes.IdeInstallerFailed, null);
                        return InstallerExitCodes.IdeInstallerFailed;
                    }

                    // MigrationUi runs the delegate with its callbacks and turns the outcome into
                    // a status code. The catch blocks only record a blocked stage and then
                    // rethrow, so MigrationUi still decides the status.
                    int status = MigrationUi.Run(localization, delegate(MigrationCallbacks callbacks)
                    {
                        try
                        {
                            return ExecuteMigration(parsedArguments.LegacyIdeDirectory, manifest, transaction, callbacks);
                        }
                        catch (InstallerFailureException exception)
                        {
                            transaction.RecordStage("blocked", manifest, result.Registration.Scope, exception.ExitCode, null);
                            throw;
                        }
                        catch (Exception)
                        {
                            transaction.RecordStage("blocked", manifest, result.Registration.Scope, InstallerExitCodes.HealthCheckFailed, null);
                            throw;
                        }
                    });
                    // Success, completed migration and user cancellation end here. Any other
                    // status leads to a replacement offer.
                    if (status == InstallerExitCodes.Success || status == InstallerExitCodes.MigrationCompleted || status == InstallerExitCodes.Cancelled)
                    {
                        return status;
                    }
                    // Silent is passed as false because silent runs already returned before the
                    // migration UI.
                    return OfferReplacement(
                        localization,
                        false,
                        status,
                        "replacementAfterMigration",
                        parsedArguments.InstallDirectory,
                        ResolveInstallScope(parsedArguments),
                        manifest,
                        transaction,
                        replacement);
                }
                catch (InstallerFailureException exception)
                {
                    // These handlers cover everything inside the mutex, including recovery,
                    // finalization and replacement steps. An unexpected exception becomes
                    // HealthCheckFailed with unexpectedFailure.
                    return FinishBlocked(localization, parsedArguments.Silent, exception.ExitCode, exception.MessageKey);
                }
                catch (Exception)
                {
                    return FinishBlocked(localization, parsedArguments.Silent, InstallerExitCodes.HealthCheckFailed, "unexpectedFailure");
                }
            }
        }

        /// <summary>
        /// Each call creates a new InstallerTransaction and hands it to the replacement. The out
        /// parameter lets the caller record stages on that same transaction.
        /// </summary>
        private static LegacyReplacementTransaction CreateReplacementTransaction(
            InstallerManifest manifest,
            out InstallerTransaction transaction)
        {
            transaction = new InstallerTransaction();
            return new LegacyReplacementTransaction(manifest, transaction);
        }

        /// <summary>
        /// Wraps an operation in a performance measurement. A result is logged as success only if
        /// it is in successfulResults; for example, with {0, 1, 3} a result of 2 is logged as
        /// failure but still returned. An exception is logged with its error code and then
        /// rethrown, so the caller sees it unchanged.
        /// </summary>
        private static int RunMeasuredOperation(
            string stage,
            string context,
            Func<int> operation,
            params int[] successfulResults)
        {
            InstallerPerformanceMeasurement measurement = InstallerPerformanceLog.Begin(stage, context);
            try
            {
                int result = operation();
                bool succeeded = Array.IndexOf(successfulResults, result) >= 0;
                measurement.Complete(
                    succeeded ? "success" : "failure",
                    result,
                    null,
                    null,
                    null,
                    null,
                    null);
                return result;
            }
            catch (Exception exception)
            {
                measurement.Complete(
                    "exception",
                    null,
                    InstallerPerformanceLog.ErrorCode(exception),
                    null,
                    null,
                    null,
                    null);
                throw;
            }
        }

        /// <summary>
        /// Runs inside MigrationUi and returns a result, or throws InstallerFailureException. A
        /// stage is recorded before each phase (download, verify, install, target check, cleanup)
        /// so the transaction shows how far the migration got.
        /// </summary>
        private static MigrationOperationResult ExecuteMigration(
            string ideDetectionDirectory,
            InstallerManifest manifest,
            InstallerTransaction transaction,
            MigrationCallbacks callbacks)
        {
            WindowsIdeDetector detector = new WindowsIdeDetector(manifest);
            // The IDE is detected again here, because the state may have changed after Main's own
            // detection.
            IdeDetectionResult currentState = detector.Detect(ideDetectionDirectory);
            if (currentState.State == IdeDetectionState.NoIde ||
                currentState.State == IdeDetectionState.IdeReady)
            {
                transaction.RecordStage("completed", manifest, null, null, null);
                return new MigrationOperationResult(InstallerExitCodes.Success, "completing");
            }
            // Non-migration states are returned as a result, not thrown, so the UI can report them
            // as blocked.
            if (currentState.State != IdeDetectionState.IdeMigrationRequired)
            {
                MigrationOperationResult blocked = ResultForDetectionState(currentState.State);
                transaction.RecordStage("blocked", manifest, currentState.Registration == null
                    ? null
                    : (IdeInstallScope?)currentState.Registration.Scope, blocked.ExitCode, null);
                return blocked;
            }
            // The coordinator waits for any concurrent IDE installer and refreshes currentState by
            // reference. A non-null result from it ends the migration with that result.
            ConcurrentIdeInstallerCoordinator coordinator = new ConcurrentIdeInstallerCoordinator(
                ideDetectionDirectory,
                manifest,
                transaction,
                callbacks,
                detector);
            MigrationOperationResult concurrentResult = coordinator.WaitAndRefresh(ref currentState, null);
            if (concurrentResult != null)
            {
                return concurrentResult;
            }
            IdeRegistration registration = currentState.Registration;

            // A null artifact means the manifest has no IDE build for this registration's scope.
            IdeArtifactManifest artifact = manifest.ArtifactForScope(registration.Scope);
            if (artifact == null)
            {
                return new MigrationOperationResult(InstallerExitCodes.ArchitectureUnsupported, "architectureUnsupported");
            }
            // The registration's AppId must match the artifact's expected AppId, ignoring case.
            // Otherwise the installer is never downloaded.
            if (!string.Equals(
                artifact.expectedAppId,
                registration.AppId,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InstallerFailureException(InstallerExitCodes.IdentityInvalid, "identityInvalid");
            }

            // The first 12 characters of the artifact hash label every stage of this run.
            // Substring throws if the hash string is shorter than 12.
            string stageId = artifact.sha256.Substring(0, 12);
            callbacks.SetStatus("downloading");
            transaction.RecordStage("downloadingIde", manifest, registration.Scope, null, stageId);
            ArtifactDownloader downloader = new ArtifactDownloader();
            // The downloader reports progress and polls for cancellation through the UI callbacks,
            // and returns the local file path.
            string artifactPath = downloader.Download(
                artifact,
                transaction,
                callbacks.SetDownloadProgress,
                callbacks.IsCancellationRequested);

            callbacks.SetStatus("verifying");
            transaction.RecordStage("verifyingIdeArtifact", manifest, registration.Scope, null, stageId);
            // The file must pass both the Authenticode signer check and the product-name check. If
            // either fails, the file is deleted before ArtifactUnavailable is thrown.
            if (!AuthenticodeVerifier.IsTrustedFile(
                    artifactPath,
                    WindowsIdeIdentity.IdeSignerSubjects(manifest)) ||
                !HasExpectedInstallerProductName(artifactPath))
            {
                DeleteInvalidArtifact(artifactPath);
                throw new InstallerFailureException(InstallerExitCodes.ArtifactUnavailable, "artifactInvalid");
            }
            // This is the last cancellation check before the second wait and the installer launch.
            if (callbacks.IsCancellationRequested())
            {
                throw new InstallerFailureException(InstallerExitCodes.Cancelled, "cancelled");
            }

            // The pre-wait registration is kept so the refreshed state can be checked against it.
            // If the target changed during the wait, the run throws identityInvalid instead of
            // installing over something else.
            IdeRegistration expectedTargetRegistration = registration;
            concurrentResult = coordinator.WaitAndRefresh(ref currentState, stageId);
            if (concurrentResult != null)
            {
                return concurrentResult;
            }
            if (!ConcurrentIdeInstallerCoordinator.IsSameMigrationTarget(expectedTargetRegistration, currentState.Registration))
            {
                throw new InstallerFailureException(InstallerExitCodes.IdentityInvalid, "identityInvalid");
            }
            registration = currentState.Registration;
            // The existing registration is captured before the installer runs. RemoveUnchanged
            // uses this snapshot after the target is verified.
            LegacyGalrinorRegistrationSnapshot existingGalrinorRegistration =
                LegacyGalrinorRegistrationSnapshot.Capture(registration);

            callbacks.SetInstallerRunning();
            transaction.RecordStage("launchingIdeInstaller", manifest, registration.Scope, null, stageId);
            InnoInstallerRunner runner = new InnoInstallerRunner();
            runner.Run(artifactPath, registration.Scope);

            callbacks.SetStatus("verifyingTarget");
            transaction.RecordStage("verifyingIdeTarget", manifest, registration.Scope, null, stageId);
            IdeDetectionState finalState = IdeDetectionState.IdentityInvalid;
            // Makes up to 40 attempts, 250 ms apart, for about 10 seconds in total, and stops
            // early on IdeReady. Each attempt first tries to release the legacy executable, then
            // verifies the target.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                detector.TryReleaseLegacyExecutable(registration);
                finalState = detector.VerifyMigration(registration);
                if (finalState == IdeDetectionState.IdeReady)
                {
                    break;
                }
                Thread.Sleep(250);
            }
            // If the target is still occupied after every attempt, the result is
            // LegacyNameOccupied. Any other state that is not ready becomes HealthCheckFailed.
            if (finalState == IdeDetectionState.TargetOccupied)
            {
                transaction.RecordStage(
                    "verifyingLegacyNameReleased",
                    manifest,
                    registration.Scope,
                    InstallerExitCodes.LegacyNameOccupied,
                    stageId);
                throw new InstallerFailureException(InstallerExitCodes.LegacyNameOccupied, "legacyNameOccupied");
            }
            if (finalState != IdeDetectionState.IdeReady)
            {
                transaction.RecordStage("verifyingIdeTarget", manifest, registration.Scope, InstallerExitCodes.HealthCheckFailed, stageId);
                throw new InstallerFailureException(InstallerExitCodes.HealthCheckFailed, "healthCheckFailed");
            }

            callbacks.SetStatus("completing");
            transaction.RecordStage(
                "cleaningLegacyGalrinorRegistration",
                manifest,
                registration.Scope,
                null,
                stageId);
            // Old registration data is removed only after the new target has been verified as
            // ready.
            existingGalrinorRegistration.RemoveUnchanged();
            transaction.RecordStage("completed", manifest, registration.Scope, null, stageId);
            return new MigrationOperationResult(InstallerExitCodes.MigrationCompleted, "completing");
        }

        /// <summary>
        /// Maps a non-migration detection state to an exit code and message key. ScopeConflict
        /// shares AmbiguousIde's code. TargetOccupied shares IdentityInvalid's code but has its own
        /// key. Any other state, including unlisted ones, becomes identityInvalid.
        /// </summary>
        internal static MigrationOperationResult ResultForDetectionState(IdeDetectionState state)
        {
            if (state == IdeDetectionState.AmbiguousIde ||
                state == IdeDetectionState.ScopeConflict)
            {
                return new MigrationOperationResult(InstallerExitCodes.AmbiguousIde, "ambiguousIde");
            }
            if (state == IdeDetectionState.ArchitectureUnsupported)
            {
                return new MigrationOperationResult(InstallerExitCodes.ArchitectureUnsupported, "architectureUnsupported");
            }
            if (state == IdeDetectionState.TargetOccupied)
            {
                return new MigrationOperationResult(InstallerExitCodes.IdentityInvalid, "targetOccupied");
            }
            return new MigrationOperationResult(InstallerExitCodes.IdentityInvalid, "identityInvalid");
        }

        /// <summary>
        /// Silent runs return the blocked code at once and record nothing. Otherwise the offer, the
        /// user's choice and any failure are recorded as stages. A declined offer returns the
        /// blocked code, and a confirmed one returns the exit code from Prepare.
        /// </summary>
        private static int OfferReplacement(
            InstallerLocalization localization,
            bool silent,
            int blockedExitCode,
            string reasonKey,
            string installDirectory,
            IdeInstallScope scope,
            InstallerManifest manifest,
            InstallerTransaction transaction,
            LegacyReplacementTransaction replacement)
        {
            if (silent)
            {
                return blockedExitCode;
            }
            transaction.RecordStage(
                "legacyReplacementOffered",
                manifest,
                scope,
                blockedExitCode,
                null);
            if (!ReplacementUi.Confirm(localization, reasonKey, installDirectory))
            {
                transaction.RecordStage(
                    "legacyReplacementCancelled",
                    manifest,
                    scope,
                    blockedExitCode,
                    null);
                return blockedExitCode;
            }
            transaction.RecordStage(
                "legacyReplacementConfirmed",
                manifest,
                scope,
                blockedExitCode,
                null);
            try
            {
                // Only InstallerFailureException is handled here and shown to the user. Other
                // exceptions propagate to Main's catch blocks.
                return replacement.Prepare(installDirectory, scope);
            }
            catch (InstallerFailureException exception)
            {
                transaction.RecordStage(
                    "legacyReplacementFailed",
                    manifest,
                    scope,
                    exception.ExitCode,
                    null);
                ReplacementUi.ShowFailure(localization, exception.MessageKey);
                return exception.ExitCode;
            }
        }

        /// <summary>
        /// An explicit install scope always wins. Without one, an elevated process means System
        /// scope and a non-elevated one means User scope.
        /// </summary>
        private static IdeInstallScope ResolveInstallScope(InstallerArguments arguments)
        {
            if (arguments.InstallScope.HasValue)
            {
                return arguments.InstallScope.Value == GalrinorInstallScope.System
                    ? IdeInstallScope.System
                    : IdeInstallScope.User;
            }
            return WindowsProcessSecurity.IsCurrentProcessElevated()
                ? IdeInstallScope.System
                : IdeInstallScope.User;
        }

        /// <summary>
        /// The file's ProductName is trimmed and compared exactly, case-sensitively. A missing
        /// name, or any exception while reading version info, counts as a mismatch.
        /// </summary>
        private static bool HasExpectedInstallerProductName(string path)
        {
            try
            {
                return string.Equals(
                    FileVersionInfo.GetVersionInfo(path).ProductName?.Trim(),
                    "Galrinor CN IDE",
                    StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Attributes are reset to Normal first so a read-only file can still be deleted. Errors
        /// are ignored because the exception thrown next is what reports the failure.
        /// </summary>
        private static void DeleteInvalidArtifact(string path)
        {
            try
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The blocked dialog is shown only in interactive runs. The exit code is returned either
        /// way.
        /// </summary>
        private static int FinishBlocked(
            InstallerLocalization localization,
            bool silent,
            int exitCode,
            string messageKey)
        {
            if (!silent)
            {
                MigrationUi.ShowBlocked(localization, messageKey);
            }
            return exitCode;
        }
    }
}
