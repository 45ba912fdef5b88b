/*
 * Runs a launcher's update handoff and its plain launch path from two merged state files: the
 * install-wide install.ini beside the executable and a per-user state file. Load builds the
 * context from both files and from launcher-only command-line flags. PollUpdate returns Waiting
 * while nothing is decided, so it is polled again; each call re-reads state and either waits,
 * starts a candidate or installer-installed build, rolls back, or marks repair required. Every
 * transition replaces the state field only after the new state is written to the user file, in
 * most paths under LauncherState.AcquireStateWriteLock. Timeouts pair state timestamps with local
 * stopwatches, and spawned processes have their PID and start time persisted so a later instance
 * can judge an orphaned candidate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Galrinor.Space.WindowsLauncher {
    internal sealed class LauncherContext {
        private const string CandidateAsarRelativePath = @"resources\app.asar";
        /// <summary>
        /// Compile-time concatenation, so the pending file sits next to the active archive: for
        /// example resources\app.asar gains the pending suffix in the same folder, and
        /// PromoteCandidateAsar and RestoreCandidateAsarToPending move between the two names.
        /// </summary>
        private const string PendingCandidateAsarRelativePath = CandidateAsarRelativePath + ".galrinor-pending";
        private const string NsisInstallReceiptFileName = "nsis-install-completed.ini";
        /// <summary>
        /// Upper bound for the applying, starting-candidate and starting-installed statuses in
        /// IsApplyingStateStale; it is checked against both the state timestamp and
        /// applyingWaitStopwatch.
        /// </summary>
        private static readonly TimeSpan MaximumApplyingAge = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Much shorter bound used only for fast-mode applying, measured from ApplyStartedAtUtc or,
        /// failing that, UpdatedAtUtc.
        /// </summary>
        private static readonly TimeSpan FastApplyingWaitTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Time a started candidate or installed build gets before IsCandidateHealthTimedOut
        /// reports a timeout and the poll rolls back or marks repair required.
        /// </summary>
        private static readonly TimeSpan CandidateHealthTimeout = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Allowed gap between a persisted candidate start time and the live process start time
        /// before the PID is treated as belonging to some other process.
        /// </summary>
        private static readonly TimeSpan ProcessStartTimeTolerance = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Shell event id passed to SHChangeNotify after a candidate starts, announcing that file
        /// associations changed.
        /// </summary>
        private const int ShellAssociationChangedEvent = 0x08000000;

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Arguments left after SplitArguments removed the launcher's own flags; StartApplication
        /// forwards them to every process it starts.
        /// </summary>
        private readonly string[] applicationArguments;
        /// <summary>
        /// Started in the constructor, so every bound that uses it counts from this instance's
        /// creation, even when the state file's timestamp looks recent or is skewed.
        /// </summary>
        private readonly Stopwatch applyingWaitStopwatch;
        private readonly bool nsisInstalled;
        private readonly LauncherStrings strings;
        private readonly string stableStatePath;
        private readonly string userStatePath;
        private readonly string nsisInstallReceiptPath;
        private readonly LauncherUpdateDiagnostics diagnostics;
        /// <summary>
        /// Current merged view of both state files; it is replaced after each re-read and after
        /// each successful write, so later steps act on the newest state.
        /// </summary>
        private LauncherState state;
        /// <summary>
        /// Null while reads succeed; started at the first failed poll read so PollUpdateCore can
        /// give up after ten seconds of continuous failure.
        /// </summary>
        private Stopwatch stateReadFailureStopwatch;
        /// <summary>
        /// Process this instance spawned itself; it stays null when a candidate from an earlier
        /// launcher instance is only known by its persisted PID.
        /// </summary>
        private Process candidateProcess;
        private Stopwatch candidateHealthStopwatch;
        /// <summary>
        /// Set only when this instance spawns a build; a starting-candidate status without it is
        /// handled as an orphan, and a healthy status with it counts as Completed rather than
        /// Cancelled.
        /// </summary>
        private DateTime? candidateStartedAtUtc;

        private LauncherContext(
            string[] applicationArguments,
            bool nsisInstalled,
            LauncherStrings strings,
            string stableStatePath,
            string userStatePath,
            LauncherState state) {
            this.applicationArguments = applicationArguments;
            this.applyingWaitStopwatch = Stopwatch.StartNew();
            this.nsisInstalled = nsisInstalled;
            this.strings = strings;
            this.stableStatePath = stableStatePath;
            this.userStatePath = userStatePath;
            // The install receipt lives in the same folder as the user state file, so
            // TryForwardNsisInstallReceipt and PollUpdateCore use one path.
            this.nsisInstallReceiptPath = Path.Combine(Path.GetDirectoryName(userStatePath), NsisInstallReceiptFileName);
            this.state = state;
            this.diagnostics = new LauncherUpdateDiagnostics(state);
            // A context created while a build is already starting gets a running stopwatch, giving
            // it its own 120 second window; otherwise it stays null until a spawn, and
            // IsCandidateHealthTimedOut treats null as already timed out.
            this.candidateHealthStopwatch = (
                state.Status == "starting-candidate" || state.Status == "starting-installed")
                    ? Stopwatch.StartNew()
                    : null;
        }

        internal LauncherState State {
            get { return state; }
        }

        public LauncherStrings Strings {
            get { return strings; }
        }

        /// <summary>
        /// Picks the system-wide wording when the install.ini folder is the shared common data root
        /// and the system-context check passes; otherwise the per-user text.
        /// </summary>
        public string UpdatingBody {
            get { return strings.Get(IsSystemNsisUpdate ? "systemUpdatingBody" : "updatingBody"); }
        }

        /// <summary>
        /// System context wins first; otherwise a last result of nsis-install-failed selects the
        /// install-failure text and anything else the generic recovery text.
        /// </summary>
        public string RecoveryBody {
            get {
                return strings.Get(IsSystemNsisUpdate
                    ? "systemRecoveryBody"
                    : (state.LastResult == "nsis-install-failed" ? "installFailedBody" : "recoveryBody"));
            }
        }

        public string TargetVersion {
            get { return state.TargetVersion; }
        }

        /// <summary>
        /// A failed state read counts as applying, as do applying and both starting statuses; in
        /// system context repair-required also counts.
        /// </summary>
        public bool IsApplying {
            get {
                if (state.ReadFailed) {
                    return true;
                }
                if (IsSystemNsisUpdate && (state.Status == "applying" || state.Status == "repair-required")) {
                    return true;
                }
                return state.Status == "starting-candidate" || state.Status == "starting-installed" || state.Status == "applying";
            }
        }

        /// <summary>
        /// Reads the install marker from disk on every access, because ReadInstallationMarker does
        /// no caching.
        /// </summary>
        private bool IsSystemInstallation {
            get {
                string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string commonRoot = Path.Combine(commonData, "Galrinor CN\\Galrinor CN Launcher");
                return WindowsSystemNsisUpdate.IsSystemInstallation(
                    Path.GetDirectoryName(stableStatePath),
                    commonRoot,
                    ReadInstallationMarker());
            }
        }

        /// <summary>
        /// Returns the marker text, the literal "invalid" for a file of 1024 bytes or more, and
        /// null when installDir is blank, the file is absent or any step throws. Example: a 2000
        /// byte install-type.json yields "invalid" without being read.
        /// </summary>
        private string ReadInstallationMarker() {
            try {
                Dictionary<string, string> stable = WindowsSystemNsisUpdate.Read(stableStatePath);
                string installDir = WindowsSystemNsisUpdate.Get(stable, "installDir");
                if (string.IsNullOrWhiteSpace(installDir)) { return null; }
                FileInfo marker = new FileInfo(Path.Combine(installDir, @"resources\install-type.json"));
                return marker.Exists
                    ? (marker.Length < 1024 ? File.ReadAllText(marker.FullName) : "invalid")
                    : null;
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// False at once unless install.ini lives in the common application data root; otherwise it
        /// re-reads both state files and the marker on every access, so repeated checks within one
        /// poll each hit the disk. The local named state shadows the field.
        /// </summary>
        private bool IsSystemNsisUpdate {
            get {
                string stableRoot = Path.GetDirectoryName(stableStatePath);
                string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string commonRoot = Path.Combine(commonData, "Galrinor CN\\Galrinor CN Launcher");
                if (!WindowsSystemNsisUpdate.SamePath(stableRoot, commonRoot)) {
                    return false;
                }
                Dictionary<string, string> install = WindowsSystemNsisUpdate.Read(stableStatePath);
                Dictionary<string, string> state = WindowsSystemNsisUpdate.Read(userStatePath);
                string marker = ReadInstallationMarker();
                return WindowsSystemNsisUpdate.IsSystemContext(stableRoot, commonRoot, install, state, marker);
            }
        }

        /// <summary>
        /// True only when FastHandoffRejectionReason finds no problem.
        /// </summary>
        public bool CanSuperviseFastHandoff {
            get { return FastHandoffRejectionReason == null; }
        }

        /// <summary>
        /// Returns the code of the first failed check in this order, or null when all pass.
        /// Example: status applying, mode fast and matching tokens but an UpdatedAtUtc 20 minutes
        /// old gives invalid_expired.
        /// </summary>
        public string FastHandoffRejectionReason {
            get {
                if (state.ReadFailed) { return "invalid_read"; }
                if (state.InstallationMismatch) { return "invalid_installation"; }
                if (string.IsNullOrWhiteSpace(state.Status)) { return "invalid_state_unavailable"; }
                if (state.Status != "applying") { return "invalid_status"; }
                if (!string.Equals(state.ApplyMode, "fast", StringComparison.Ordinal)) { return "invalid_mode"; }
                // The token from --apply-update must be non-blank and equal the persisted one
                // exactly, case included.
                if (string.IsNullOrWhiteSpace(ApplyToken) ||
                    !string.Equals(ApplyToken, state.ApplyToken, StringComparison.Ordinal)) { return "invalid_token"; }
                if (IsApplyingStateStale()) { return "invalid_expired"; }
                return null;
            }
        }

        /// <summary>
        /// Set only by Load after construction, from the --apply-update argument; null when that
        /// flag was absent.
        /// </summary>
        private string ApplyToken {
            get;
            set;
        }

        /// <summary>
        /// The user state path depends on whether the executable's folder is the common data root
        /// and on install.ini's installDir, so both are read before any state is merged.
        /// </summary>
        public static LauncherContext Load(string[] arguments) {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string stablePath = Path.Combine(appDir, "install.ini");
            string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string localRoot = Path.Combine(localData, "Galrinor CN\\Galrinor CN Launcher");
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string commonRoot = Path.Combine(commonData, "Galrinor CN\\Galrinor CN Launcher");
            Dictionary<string, string> stable = WindowsSystemNsisUpdate.Read(stablePath);
            string userState = WindowsSystemNsisUpdate.ResolveUserStatePath(
                localRoot,
                WindowsSystemNsisUpdate.SamePath(appDir, commonRoot),
                WindowsSystemNsisUpdate.Get(stable, "installDir"));
            LauncherStrings strings = LauncherStrings.Load(appDir);
            LauncherState stableState = LauncherState.Read(stablePath);
            LauncherState userStateValue = LauncherState.Read(userState);
            // Both files are read separately and then merged; later polls repeat this read and
            // merge rather than trusting the copy held here.
            LauncherState state = LauncherState.Merge(stableState, userStateValue);
            string applyToken;
            bool nsisInstalled;
            // Launcher flags are removed here so they are never forwarded to the application.
            string[] appArgs = SplitArguments(arguments, out applyToken, out nsisInstalled);
            LauncherContext context = new LauncherContext(
                appArgs, nsisInstalled, strings, stablePath, userState, state);
            context.ApplyToken = applyToken;
            return context;
        }

        /// <summary>
        /// Writes the success receipt only outside system context and only when
        /// --galrinor-nsis-installed was passed; PollUpdateCore consumes the same file to start the
        /// installed build.
        /// </summary>
        public bool TryForwardNsisInstallReceipt() {
            if (IsSystemNsisUpdate) {
                return false;
            }
            if (!nsisInstalled) {
                return false;
            }
            return LauncherNsisInstallReceipt.TryWrite(nsisInstallReceiptPath, state);
        }

        /// <summary>
        /// Each result and each failure is recorded with the current state and process; on an
        /// exception it records a failure plus a Failed result and then rethrows, so callers still
        /// see the error.
        /// </summary>
        public UpdatePollResult PollUpdate() {
            try {
                UpdatePollResult result = PollUpdateCore();
                diagnostics.Result(result, state, candidateProcess);
                return result;
            } catch (Exception error) {
                diagnostics.Failure("update_poll_failed", state, error, candidateProcess);
                diagnostics.Result(UpdatePollResult.Failed, state, candidateProcess);
                throw;
            }
        }

        /// <summary>
        /// Re-reads state, then checks statuses in a fixed order: system-context cases first, then
        /// terminal statuses, then applying, then the two starting statuses; any other status ends
        /// in Cancelled.
        /// </summary>
        private UpdatePollResult PollUpdateCore() {
            LauncherState stablePolled = LauncherState.Read(stableStatePath);
            LauncherState userPolled = LauncherState.Read(userStatePath);
            // Treated as a transient read failure when either file is unreadable, or when an
            // active status is held in memory but the user file now reports a blank status.
            if (stablePolled.ReadFailed || userPolled.ReadFailed ||
                ((state.Status == "applying" || state.Status == "starting-candidate" || state.Status == "starting-installed") &&
                    string.IsNullOrWhiteSpace(userPolled.Status))) {
                Exception readError = stablePolled.ReadFailed ? stablePolled.ReadError : userPolled.ReadError;
                // Only the first failure of a streak is recorded, so a long outage produces one
                // record plus the timeout.
                if (stateReadFailureStopwatch == null) {
                    stateReadFailureStopwatch = Stopwatch.StartNew();
                    diagnostics.Record("state_read_unavailable", state, readError, null, "none");
                }
                // Example: failures at 0 s and 4 s return Waiting; a failure still present at 10.2
                // s records state_read_timeout and returns Failed.
                bool stateReadTimedOut = stateReadFailureStopwatch.ElapsedMilliseconds >= 10000;
                if (stateReadTimedOut) {
                    diagnostics.Failure("state_read_timeout", state, readError, null);
                }
                return stateReadTimedOut ? UpdatePollResult.Failed : UpdatePollResult.Waiting;
            }
            // Clearing the stopwatch on a good read gives the next failure streak a fresh ten
            // second window.
            stateReadFailureStopwatch = null;
            state = LauncherState.Merge(stablePolled, userPolled);
            diagnostics.ObserveState(state);
            // In system context repair-required is a failure, while the ordinary branch below
            // reports the same status as Completed.
            if (IsSystemNsisUpdate && state.Status == "repair-required") {
                return UpdatePollResult.Failed;
            }
            // In system context applying just waits until the state goes stale, then fails.
            if (IsSystemNsisUpdate && state.Status == "applying") {
                bool staleApplying = IsApplyingStateStale();
                if (staleApplying) {
                    diagnostics.Failure("nsis_apply_timeout", state, null, null);
                }
                return staleApplying ? UpdatePollResult.Failed : UpdatePollResult.Waiting;
            }
            // Healthy counts as Completed only if this instance started the build; otherwise the
            // update finished elsewhere and the poll reports Cancelled.
            if (state.Status == "healthy") {
                return candidateStartedAtUtc.HasValue
                    ? UpdatePollResult.Completed
                    : UpdatePollResult.Cancelled;
            }
            if (state.Status == "repair-required") {
                return UpdatePollResult.Completed;
            }
            if (state.Status == "rollback-blocked" || state.Status == "degraded") {
                return UpdatePollResult.Completed;
            }
            if (state.Status == "applying") {
                // Fast mode expects a waiting old process and a token handoff; every other mode
                // expects an installer and its receipts.
                bool boundaryMode = string.Equals(state.ApplyMode, "fast", StringComparison.Ordinal);
                // The failure receipt is checked before the success path, so a failed install is
                // never mistaken for an installed build.
                if (!boundaryMode && LauncherNsisInstallReceipt.TryConsume(Path.Combine(Path.GetDirectoryName(userStatePath), "nsis-install-failed.ini"), state, null, true)) {
                    diagnostics.Failure("nsis_install_failed_receipt", state, null, null);
                    return MarkApplicationRepairRequired("nsis-install-failed");
                }
                // Evaluated once so the timeout, token and wait checks below all act on the same
                // answer.
                bool handoffWaiterAlive = IsWaitProcessAlive();
                // Either the command-line flag or a consumed success receipt means the installer
                // finished; the stable state snapshot read by this poll is passed on.
                if (!boundaryMode && (nsisInstalled || LauncherNsisInstallReceipt.TryConsume(nsisInstallReceiptPath, state, stablePolled, false))) {
                    return StartInstalledApplication(stablePolled);
                }
                // A non-fast apply older than the 15 minute bound is recorded as an installer
                // timeout and marked nsis-install-failed.
                if (!boundaryMode && IsApplyingStateStale()) {
                    return RecoverStaleApplication();
                }
                // On a fast-mode timeout the failure kind tells a stuck old process apart from a
                // plain timeout, and a still-running waiter is stopped before rollback.
                if (boundaryMode && IsFastApplyingTimedOut()) {
                    diagnostics.Failure(
                        handoffWaiterAlive ? "old_process_wait_timeout" : "fast_apply_timeout",
                        state,
                        null,
                        null);
                    if (handoffWaiterAlive) {
                        TryTerminateWaitProcess();
                    }
                    return RollbackCandidate();
                }
                // Without a matching token this instance is not the handoff owner; it rolls back
                // only in fast mode with no live waiter, and otherwise keeps waiting.
                if (string.IsNullOrWhiteSpace(ApplyToken) ||
                    !string.Equals(ApplyToken, state.ApplyToken, StringComparison.Ordinal)) {
                    if (boundaryMode && !handoffWaiterAlive) {
                        diagnostics.Failure("handoff_token_unavailable", state, null, null);
                        return RollbackCandidate();
                    }
                    return UpdatePollResult.Waiting;
                }
                // The candidate starts only after the old process recorded in WaitPid has exited.
                if (handoffWaiterAlive) {
                    return UpdatePollResult.Waiting;
                }
                return StartCandidate();
            }
            if (state.Status == "starting-candidate") {
                // No spawn time means another launcher instance started this candidate, so it is
                // judged from its persisted PID.
                if (!candidateStartedAtUtc.HasValue) {
                    return PollOrphanedCandidate();
                }
                bool candidateTimedOut = IsCandidateHealthTimedOut();
                // Rolls back when the 120 second window has passed, or when the process this
                // instance spawned is missing or has exited before the state turned healthy.
                if (candidateTimedOut ||
                    (candidateStartedAtUtc.HasValue && (candidateProcess == null || candidateProcess.HasExited))) {
                    diagnostics.Failure(
                        candidateTimedOut ? "candidate_health_timeout" : "candidate_exited_before_health",
                        state,
                        null,
                        candidateProcess);
                    return RollbackCandidate();
                }
                return UpdatePollResult.Waiting;
            }
            // Same checks as the candidate branch, but a failed installed build is marked repair
            // required instead of rolled back; for a build this instance did not spawn, only the
            // timeout applies.
            if (state.Status == "starting-installed") {
                bool installedTimedOut = IsCandidateHealthTimedOut();
                if (installedTimedOut ||
                    (candidateStartedAtUtc.HasValue && (candidateProcess == null || candidateProcess.HasExited))) {
                    diagnostics.Failure(
                        installedTimedOut ? "installed_health_timeout" : "installed_exited_before_health",
                        state,
                        null,
                        candidateProcess);
                    return MarkApplicationRepairRequired("repair-required");
                }
                return UpdatePollResult.Waiting;
            }
            return UpdatePollResult.Cancelled;
        }

        /// <summary>
        /// Returns false for any status other than applying or a starting status. A missing
        /// timestamp, a timestamp in the future, an age of 15 minutes or more, or 15 minutes since
        /// this instance began all count as stale. Example: UpdatedAtUtc 14 minutes old is stale
        /// anyway once the local stopwatch reaches 15 minutes.
        /// </summary>
        public bool IsApplyingStateStale() {
            if (state.Status != "applying" &&
                state.Status != "starting-candidate" &&
                state.Status != "starting-installed") {
                return false;
            }
            if (!state.UpdatedAtUtc.HasValue) {
                return true;
            }
            TimeSpan stateAge = DateTime.UtcNow - state.UpdatedAtUtc.Value;
            return stateAge < TimeSpan.Zero ||
                stateAge >= MaximumApplyingAge ||
                applyingWaitStopwatch.Elapsed >= MaximumApplyingAge;
        }

        /// <summary>
        /// Same pattern with the 30 second bound; with neither timestamp present the apply is timed
        /// out at once.
        /// </summary>
        private bool IsFastApplyingTimedOut() {
            DateTime? applyStartedAt = state.ApplyStartedAtUtc ?? state.UpdatedAtUtc;
            if (!applyStartedAt.HasValue) {
                return true;
            }
            TimeSpan age = DateTime.UtcNow - applyStartedAt.Value;
            return age < TimeSpan.Zero ||
                age >= FastApplyingWaitTimeout ||
                applyingWaitStopwatch.Elapsed >= FastApplyingWaitTimeout;
        }

        /// <summary>
        /// Prefers this instance's spawn time, then the persisted process start time, then the
        /// state timestamp; a null stopwatch always reports a timeout.
        /// </summary>
        private bool IsCandidateHealthTimedOut() {
            DateTime? startedAt = candidateStartedAtUtc
                ?? state.CandidateProcessStartedAtUtc
                ?? state.UpdatedAtUtc;
            if (!startedAt.HasValue || candidateHealthStopwatch == null) {
                return true;
            }
            TimeSpan age = DateTime.UtcNow - startedAt.Value;
            return age < TimeSpan.Zero ||
                age >= CandidateHealthTimeout ||
                candidateHealthStopwatch.Elapsed >= CandidateHealthTimeout;
        }

        /// <summary>
        /// Holds the user state lock while re-reading and launching, so no other writer can change
        /// state in between. A state that cannot launch the selected installation raises an
        /// IOException, caught below and shown as a launch failure; applying returns false without
        /// a message.
        /// </summary>
        public bool TryLaunchApplication() {
            try {
                using (LauncherState.AcquireStateWriteLock(userStatePath)) {
                    state = LauncherState.Merge(
                        LauncherState.Read(stableStatePath),
                        LauncherState.Read(userStatePath));
                    if (!state.CanLaunchSelectedInstallation(IsSystemInstallation)) {
                        throw new IOException("WINDOWS_LAUNCHER_STATE_INVALID");
                    }
                    if (state.Status == "applying") {
                        return false;
                    }
                    return TryLaunchSelectedApplication();
                }
            } catch (Exception) {
                MessageBox.Show(
                    strings.Get("launchFailedBody"),
                    strings.Get("launchFailedTitle"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Runs inside the caller's lock. A leftover starting-candidate status is rolled back
        /// first, so the previous build is launched rather than the unproven candidate.
        /// </summary>
        private bool TryLaunchSelectedApplication() {
            if (IsSystemNsisUpdate && (state.Status == "applying" || state.Status == "repair-required")) {
                return false;
            }
            if (state.Status == "starting-candidate") {
                // If the archive cannot be returned to its pending name, the ready marker is
                // deleted instead.
                if (!RestoreCandidateAsarToPending()) {
                    InvalidateCandidateReadyMarker();
                }
                // A null rollback state means no valid fallback exists, and nothing is launched.
                LauncherState fallback = state.RollbackCandidate();
                if (fallback == null) {
                    return false;
                }
                try {
                    fallback.Write(userStatePath);
                    // State is replaced only after the write succeeds; a failed write returns
                    // false with the in-memory state unchanged.
                    state = fallback;
                } catch (Exception) {
                    return false;
                }
            }

            // Resolved after the possible rollback, so it points at the fallback build when one
            // was written.
            string executablePath = state.ResolveApplicationPath();
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath)) {
                MessageBox.Show(
                    strings.Get("missingBody"),
                    strings.Get("missingTitle"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            try {
                // The Process handle is disposed at once; disposing it does not stop the child,
                // and this path does not track the launched application.
                using (StartApplication(executablePath)) {
                }
                return true;
            } catch (Exception) {
                MessageBox.Show(
                    strings.Get("launchFailedBody"),
                    strings.Get("launchFailedTitle"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Example: ["--apply-update=abc", "--galrinor-nsis-installed", "-x"] sets the token to
        /// "abc", the flag to true and returns ["-x"]. A repeated --apply-update keeps the last
        /// value; "--apply-update=" yields an empty token, which later checks treat as missing.
        /// </summary>
        private static string[] SplitArguments(
            string[] arguments,
            out string applyToken,
            out bool nsisInstalled) {
            applyToken = null;
            nsisInstalled = false;
            List<string> appArguments = new List<string>();
            foreach (string argument in arguments) {
                if (argument.StartsWith("--apply-update=", StringComparison.Ordinal)) {
                    applyToken = argument.Substring("--apply-update=".Length);
                } else if (string.Equals(argument, "--galrinor-nsis-installed", StringComparison.Ordinal)) {
                    nsisInstalled = true;
                } else {
                    appArguments.Add(argument);
                }
            }
            return appArguments.ToArray();
        }

        /// <summary>
        /// Order matters: terminal-state refresh, state promotion, file checks, archive move, state
        /// write, spawn, identity persistence, shell notice. failureKind names the step that was
        /// running when an exception reaches the catch.
        /// </summary>
        private UpdatePollResult StartCandidate() {
            diagnostics.Record("candidate_start_begin", state, null, null, "none");
            using (LauncherState.AcquireStateWriteLock(userStatePath)) {
                // Another writer may already have made the state terminal; then nothing is
                // started.
                if (RefreshTerminalCandidateState()) {
                    return UpdatePollResult.Completed;
                }
                LauncherState starting = state.PromoteCandidate();
                if (starting == null) {
                    diagnostics.Failure("candidate_state_invalid", state, null, null);
                    return RollbackCandidate();
                }
                string executablePath = state.ResolveCandidatePath();
                if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath)) {
                    diagnostics.Failure("candidate_file_unavailable", state, null, null);
                    return RollbackCandidate();
                }
                // The archive is moved before the state write; if a later step fails,
                // RollbackCandidate moves it back to its pending name.
                if (!PromoteCandidateAsar()) {
                    return RollbackCandidate();
                }
                string failureKind = "candidate_state_commit_failed";
                try {
                    starting.Write(userStatePath);
                    state = starting;
                    failureKind = "candidate_spawn_failed";
                    diagnostics.Record("candidate_spawn_begin", state, null, null, "none");
                    candidateProcess = StartApplication(executablePath);
                    candidateStartedAtUtc = DateTime.UtcNow;
                    candidateHealthStopwatch = Stopwatch.StartNew();
                    failureKind = "candidate_identity_commit_failed";
                    PersistCandidateProcessIdentity();
                    NotifyShellAssociationChanged();
                    diagnostics.Record("candidate_start_completed", state, null, candidateProcess, "none");
                    return UpdatePollResult.CandidateStarted;
                } catch (Exception error) {
                    diagnostics.Failure(failureKind, state, error, candidateProcess);
                    return RollbackCandidate();
                }
            }
        }

        /// <summary>
        /// Succeeds by moving pending to active when only pending exists, or without a move when
        /// only active exists, as after an earlier promotion. Both present is a conflict, and
        /// neither present is unavailable; both return false.
        /// </summary>
        private bool PromoteCandidateAsar() {
            string pendingPath;
            string activePath;
            if (!TryResolveCandidateAsarPaths(out pendingPath, out activePath)) {
                diagnostics.Failure("candidate_asar_path_invalid", state, null, null);
                return false;
            }
            try {
                if (File.Exists(pendingPath)) {
                    if (File.Exists(activePath)) {
                        diagnostics.Failure("candidate_asar_conflict", state, null, null);
                        return false;
                    }
                    File.Move(pendingPath, activePath);
                    return true;
                }
                bool activeExists = File.Exists(activePath);
                if (!activeExists) {
                    diagnostics.Failure("candidate_asar_unavailable", state, null, null);
                }
                return activeExists;
            } catch (Exception error) {
                diagnostics.Failure("candidate_asar_promote_failed", state, error, null);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the archive ends up under its pending name: with no active file that
        /// means the pending file already exists; with both present nothing is moved and it returns
        /// false.
        /// </summary>
        private bool RestoreCandidateAsarToPending() {
            string pendingPath;
            string activePath;
            if (!TryResolveCandidateAsarPaths(out pendingPath, out activePath)) {
                return false;
            }
            try {
                if (!File.Exists(activePath)) {
                    return File.Exists(pendingPath);
                }
                if (File.Exists(pendingPath)) {
                    return false;
                }
                File.Move(activePath, pendingPath);
                return true;
            } catch (Exception error) {
                diagnostics.Record("rollback_asar_restore_error", state, error, null, "none");
                return false;
            }
        }

        /// <summary>
        /// Both paths sit under the candidate executable's folder; example: an executable in X\v2
        /// gives X\v2\resources\app.asar and the same name with the pending suffix.
        /// </summary>
        private bool TryResolveCandidateAsarPaths(out string pendingPath, out string activePath) {
            pendingPath = null;
            activePath = null;
            string executablePath = state.ResolveCandidatePath();
            if (string.IsNullOrWhiteSpace(executablePath)) {
                return false;
            }
            string versionDir = Path.GetDirectoryName(executablePath);
            if (string.IsNullOrWhiteSpace(versionDir)) {
                return false;
            }
            pendingPath = Path.Combine(versionDir, PendingCandidateAsarRelativePath);
            activePath = Path.Combine(versionDir, CandidateAsarRelativePath);
            return true;
        }

        /// <summary>
        /// Used when the archive could not be moved back; removing the marker is best effort and
        /// any file error is ignored.
        /// </summary>
        private void InvalidateCandidateReadyMarker() {
            string executablePath = state.ResolveCandidatePath();
            if (string.IsNullOrWhiteSpace(executablePath)) {
                return;
            }
            string versionDir = Path.GetDirectoryName(executablePath);
            if (string.IsNullOrWhiteSpace(versionDir)) {
                return;
            }
            try {
                // Plain concatenation rather than Path.Combine, so the marker is a sibling of the
                // version folder. Example: X\v2 gives X\v2 followed by the marker suffix.
                string marker = versionDir + ".galrinor-update-ready.json";
                if (File.Exists(marker)) {
                    File.Delete(marker);
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Runs without the write lock. A failed state write throws out to PollUpdate; the receipt
        /// is acknowledged only after that write, and a spawn or identity failure marks repair
        /// required.
        /// </summary>
        private UpdatePollResult StartInstalledApplication(LauncherState installedState) {
            diagnostics.Record("installed_start_begin", state, null, null, "none");
            LauncherState installing = state.PromoteInstalledApplication(installedState);
            if (installing == null) {
                diagnostics.Failure("installed_state_invalid", state, null, null);
                return UpdatePollResult.Failed;
            }
            installing.Write(userStatePath);
            LauncherNsisInstallReceipt.Acknowledge(nsisInstallReceiptPath);
            state = installing;
            string executablePath = state.ResolveApplicationPath();
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath)) {
                diagnostics.Failure("installed_file_unavailable", state, null, null);
                return UpdatePollResult.Failed;
            }
            string failureKind = "installed_spawn_failed";
            try {
                candidateProcess = StartApplication(executablePath);
                candidateStartedAtUtc = DateTime.UtcNow;
                candidateHealthStopwatch = Stopwatch.StartNew();
                failureKind = "installed_identity_commit_failed";
                PersistCandidateProcessIdentity();
                diagnostics.Record("installed_start_completed", state, null, candidateProcess, "none");
                return UpdatePollResult.CandidateStarted;
            } catch (Exception error) {
                diagnostics.Failure(failureKind, state, error, candidateProcess);
                return MarkApplicationRepairRequired();
            }
        }

        /// <summary>
        /// Errors from the shell call are ignored, so the notice never blocks a candidate start.
        /// </summary>
        private static void NotifyShellAssociationChanged() {
            try {
                SHChangeNotify(ShellAssociationChangedEvent, 0, IntPtr.Zero, IntPtr.Zero);
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Runs under the lock. After the terminal-state check it stops this instance's own
        /// candidate (waiting up to 5 s), returns the archive to pending or deletes the ready
        /// marker, writes the rollback state and launches the previous build. An exception from the
        /// state write is not caught here.
        /// </summary>
        private UpdatePollResult RollbackCandidate() {
            diagnostics.Record("rollback_begin", state, null, candidateProcess, "none");
            using (LauncherState.AcquireStateWriteLock(userStatePath)) {
                if (RefreshTerminalCandidateState()) {
                    return UpdatePollResult.Completed;
                }
                try {
                    if (candidateProcess != null && !candidateProcess.HasExited) {
                        candidateProcess.Kill();
                        candidateProcess.WaitForExit(5000);
                    }
                } catch (Exception error) {
                    diagnostics.Record("rollback_candidate_stop_failed", state, error, candidateProcess, "none");
                }
                if (!RestoreCandidateAsarToPending()) {
                    diagnostics.Record("rollback_asar_restore_failed", state, null, null, "none");
                    InvalidateCandidateReadyMarker();
                }

                LauncherState rolledBack = state.RollbackCandidate();
                if (rolledBack == null) {
                    diagnostics.Failure("rollback_state_invalid", state, null, null);
                    return UpdatePollResult.Failed;
                }
                rolledBack.Write(userStatePath);
                state = rolledBack;

                string executablePath = state.ResolveApplicationPath();
                if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath)) {
                    diagnostics.Failure("rollback_previous_file_unavailable", state, null, null);
                    return UpdatePollResult.Failed;
                }

                try {
                    using (StartApplication(executablePath)) {
                    }
                    diagnostics.Record("rollback_completed", state, null, null, "none");
                    return UpdatePollResult.RolledBack;
                } catch (Exception error) {
                    diagnostics.Failure("rollback_previous_spawn_failed", state, error, null);
                    return UpdatePollResult.Failed;
                }
            }
        }

        /// <summary>
        /// A stale non-fast apply is recorded as an installer timeout and the user state is marked
        /// nsis-install-failed.
        /// </summary>
        private UpdatePollResult RecoverStaleApplication() {
            diagnostics.Failure("nsis_apply_timeout", state, null, null);
            return MarkApplicationRepairRequired("nsis-install-failed");
        }

        /// <summary>
        /// The reason nsis-install-failed uses the installer-specific marker; any other reason goes
        /// to MarkRepairRequired. Every path returns Failed, and a null result skips the write.
        /// </summary>
        private UpdatePollResult MarkApplicationRepairRequired(string reason = "repair-required") {
            diagnostics.Record("repair_required_begin", state, null, candidateProcess, "none");
            LauncherState repairRequired = reason == "nsis-install-failed" ? state.MarkNsisInstallationFailed() : state.MarkRepairRequired(reason);
            if (repairRequired == null) {
                return UpdatePollResult.Failed;
            }
            // Update only the recovery-visible user state. The stable installer base must
            // remain unchanged until NSIS validates its true replacement.
            repairRequired.Write(userStatePath);
            state = repairRequired;
            diagnostics.Record("repair_required_committed", state, null, null, "none");
            return UpdatePollResult.Failed;
        }

        /// <summary>
        /// Before the health timeout a live or unknown persisted process is handed to
        /// ActivatePersistedCandidate, and a missing one is waited for. After it, a verified
        /// process is stopped and then rolled back, an unverified or unknown one is marked repair
        /// required, and a missing one is rolled back.
        /// </summary>
        private UpdatePollResult PollOrphanedCandidate() {
            PersistedCandidateProcessStatus persistedStatus =
                InspectPersistedCandidateProcess();
            if (!IsCandidateHealthTimedOut()) {
                if (persistedStatus == PersistedCandidateProcessStatus.AliveVerified ||
                    persistedStatus == PersistedCandidateProcessStatus.AliveUnverified ||
                    persistedStatus == PersistedCandidateProcessStatus.IdentityUnknown) {
                    // IdentityUnknown counts as alive here, so an unreadable PID does not trigger
                    // a rollback before the timeout.
                    return ActivatePersistedCandidate();
                }
                return UpdatePollResult.Waiting;
            }
            if (persistedStatus == PersistedCandidateProcessStatus.AliveVerified) {
                diagnostics.Failure(
                    "orphan_candidate_health_timeout",
                    state,
                    null,
                    null);
                PersistedCandidateTerminationResult terminationResult =
                    TryTerminatePersistedCandidateProcess();
                if (terminationResult == PersistedCandidateTerminationResult.Stopped) {
                    return RollbackCandidate();
                }
                // StateChanged means the state became terminal just before the kill, so the
                // process is left running.
                if (terminationResult == PersistedCandidateTerminationResult.StateChanged) {
                    return UpdatePollResult.Completed;
                }
                return MarkApplicationRepairRequired();
            }
            if (persistedStatus == PersistedCandidateProcessStatus.AliveUnverified ||
                persistedStatus == PersistedCandidateProcessStatus.IdentityUnknown) {
                diagnostics.Failure(
                    "orphan_candidate_identity_unverified",
                    state,
                    null,
                    null);
                return MarkApplicationRepairRequired();
            }
            diagnostics.Failure("orphan_candidate_not_running", state, null, null);
            return RollbackCandidate();
        }

        /// <summary>
        /// Throws when no process exists or the state rejects the identity; StartCandidate and
        /// StartInstalledApplication catch this under their identity-commit failure kinds. An
        /// unreadable start time is persisted as null.
        /// </summary>
        private void PersistCandidateProcessIdentity() {
            if (candidateProcess == null) {
                throw new InvalidOperationException("候选进程尚未启动。");
            }
            DateTime? startedAt = null;
            try {
                startedAt = candidateProcess.StartTime.ToUniversalTime();
            } catch (Exception) {
            }
            LauncherState identified = state.RecordCandidateProcess(
                candidateProcess.Id,
                startedAt);
            if (identified == null) {
                throw new InvalidOperationException("候选进程身份无法写入当前 Launcher 状态。");
            }
            identified.Write(userStatePath);
            state = identified;
        }

        /// <summary>
        /// With a persisted PID, an exited process or an unknown PID (ArgumentException) falls back
        /// to a path scan and returns Missing if that finds nothing; other lookup errors turn
        /// Missing into IdentityUnknown. With no PID, a scan that finds nothing also gives
        /// IdentityUnknown.
        /// </summary>
        private PersistedCandidateProcessStatus InspectPersistedCandidateProcess() {
            if (state.CandidatePid.HasValue) {
                try {
                    using (Process process = Process.GetProcessById(state.CandidatePid.Value)) {
                        if (process.HasExited) {
                            PersistedCandidateProcessStatus replacement =
                                FindCandidateProcessByExecutablePath();
                            return replacement != PersistedCandidateProcessStatus.Missing
                                ? replacement
                                : PersistedCandidateProcessStatus.Missing;
                        }
                        return InspectCandidateProcess(process);
                    }
                } catch (ArgumentException) {
                    PersistedCandidateProcessStatus replacement =
                        FindCandidateProcessByExecutablePath();
                    return replacement != PersistedCandidateProcessStatus.Missing
                        ? replacement
                        : PersistedCandidateProcessStatus.Missing;
                } catch (Exception) {
                    PersistedCandidateProcessStatus replacement = FindCandidateProcessByExecutablePath();
                    return replacement == PersistedCandidateProcessStatus.Missing
                        ? PersistedCandidateProcessStatus.IdentityUnknown
                        : replacement;
                }
            }
            PersistedCandidateProcessStatus fallback = FindCandidateProcessByExecutablePath();
            if (fallback != PersistedCandidateProcessStatus.Missing) {
                return fallback;
            }
            return PersistedCandidateProcessStatus.IdentityUnknown;
        }

        /// <summary>
        /// Verified needs both a start time within 2 s of the persisted one and a main module path
        /// equal to the state's application path. Example: persisted 10:00:00.0 against 10:00:01.5
        /// passes; 10:00:03.0 is treated as a reused PID and a path scan runs. Without a persisted
        /// start time the best result is AliveUnverified.
        /// </summary>
        private PersistedCandidateProcessStatus InspectCandidateProcess(Process process) {
            bool identityVerified = false;
            if (state.CandidateProcessStartedAtUtc.HasValue) {
                try {
                    TimeSpan startDelta =
                        process.StartTime.ToUniversalTime() -
                        state.CandidateProcessStartedAtUtc.Value;
                    if (startDelta.Duration() > ProcessStartTimeTolerance) {
                        return FindCandidateProcessByExecutablePath();
                    }
                    identityVerified = true;
                } catch (Exception) {
                    return PersistedCandidateProcessStatus.AliveUnverified;
                }
            }
            try {
                string executablePath = process.MainModule == null
                    ? null
                    : process.MainModule.FileName;
                if (!SameExecutablePath(state.ResolveApplicationPath(), executablePath)) {
                    return FindCandidateProcessByExecutablePath();
                }
            } catch (Exception) {
                return PersistedCandidateProcessStatus.AliveUnverified;
            }
            return identityVerified
                ? PersistedCandidateProcessStatus.AliveVerified
                : PersistedCandidateProcessStatus.AliveUnverified;
        }

        /// <summary>
        /// Any live process whose main module path matches counts, but only as AliveUnverified,
        /// since its start time is not compared. Processes whose module cannot be read are skipped,
        /// and each Process object is disposed.
        /// </summary>
        private PersistedCandidateProcessStatus FindCandidateProcessByExecutablePath() {
            string expectedPath = state.ResolveApplicationPath();
            if (string.IsNullOrWhiteSpace(expectedPath)) {
                return PersistedCandidateProcessStatus.Missing;
            }
            foreach (Process process in Process.GetProcesses()) {
                using (process) {
                    try {
                        if (process.HasExited) {
                            continue;
                        }
                        string executablePath = process.MainModule == null
                            ? null
                            : process.MainModule.FileName;
                        if (SameExecutablePath(expectedPath, executablePath)) {
                            return PersistedCandidateProcessStatus.AliveUnverified;
                        }
                    } catch (Exception) {
                    }
                }
            }
            return PersistedCandidateProcessStatus.Missing;
        }

        /// <summary>
        /// Starts another process of the application executable, ignores spawn errors and returns
        /// Cancelled; if the executable is missing it returns Waiting.
        /// </summary>
        private UpdatePollResult ActivatePersistedCandidate() {
            string executablePath = state.ResolveApplicationPath();
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath)) {
                return UpdatePollResult.Waiting;
            }
            try {
                using (StartApplication(executablePath)) {
                }
            } catch (Exception) {
            }
            return UpdatePollResult.Cancelled;
        }

        /// <summary>
        /// Needs both a persisted PID and start time, and re-verifies the process first. The
        /// terminal-state refresh runs just before the kill, so a candidate that turned healthy
        /// meanwhile is left running; StillRunning means it survived the 5 s wait.
        /// </summary>
        private PersistedCandidateTerminationResult TryTerminatePersistedCandidateProcess() {
            if (!state.CandidatePid.HasValue || !state.CandidateProcessStartedAtUtc.HasValue) {
                return PersistedCandidateTerminationResult.Failed;
            }
            try {
                using (Process process = Process.GetProcessById(state.CandidatePid.Value)) {
                    if (process.HasExited ||
                        InspectCandidateProcess(process) !=
                            PersistedCandidateProcessStatus.AliveVerified) {
                        return PersistedCandidateTerminationResult.Failed;
                    }
                    if (RefreshTerminalCandidateState()) {
                        return PersistedCandidateTerminationResult.StateChanged;
                    }
                    process.Kill();
                    process.WaitForExit(5000);
                    return process.HasExited
                        ? PersistedCandidateTerminationResult.Stopped
                        : PersistedCandidateTerminationResult.StillRunning;
                }
            } catch (Exception) {
                return PersistedCandidateTerminationResult.Failed;
            }
        }

        /// <summary>
        /// Always replaces state with a fresh merge of both files; true for healthy,
        /// rollback-blocked, degraded and repair-required.
        /// </summary>
        private bool RefreshTerminalCandidateState() {
            LauncherState stablePolled = LauncherState.Read(stableStatePath);
            LauncherState userPolled = LauncherState.Read(userStatePath);
            LauncherState merged = LauncherState.Merge(stablePolled, userPolled);
            if (merged.Status != "healthy" && merged.Status != "rollback-blocked" &&
                    merged.Status != "degraded" && merged.Status != "repair-required") {
                state = merged;
                return false;
            }
            state = merged;
            return true;
        }

        /// <summary>
        /// Forwards the arguments left by SplitArguments and runs from the executable's own folder.
        /// UseShellExecute is false, so the file is started directly, and the caller owns the
        /// returned Process.
        /// </summary>
        private Process StartApplication(string executablePath) {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = executablePath;
            startInfo.Arguments = WindowsCommandLine.Join(applicationArguments);
            startInfo.WorkingDirectory = Path.GetDirectoryName(executablePath);
            startInfo.UseShellExecute = false;
            return Process.Start(startInfo);
        }

        /// <summary>
        /// No PID, a failed lookup or an exited process all mean not alive. If the start time
        /// cannot be read, the process is still treated as alive.
        /// </summary>
        private bool IsWaitProcessAlive() {
            if (!state.WaitPid.HasValue) {
                return false;
            }
            try {
                using (Process process = Process.GetProcessById(state.WaitPid.Value)) {
                    if (process.HasExited) {
                        return false;
                    }
                    if (state.ApplyStartedAtUtc.HasValue) {
                        try {
                            // Windows can reuse process IDs. A process that starts after the
                            // worker enqueued this session is unrelated and must not block retry.
                            if (process.StartTime.ToUniversalTime() > state.ApplyStartedAtUtc.Value) {
                                return false;
                            }
                        } catch (Exception) {
                        }
                    }
                    return true;
                }
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Stops the waiter only if it started before the apply began and runs the application's
        /// executable; a missing timestamp or path skips it, and errors are recorded rather than
        /// thrown.
        /// </summary>
        private void TryTerminateWaitProcess() {
            if (!state.WaitPid.HasValue || !state.ApplyStartedAtUtc.HasValue) {
                return;
            }
            string expectedPath = state.ResolveApplicationPath();
            if (string.IsNullOrWhiteSpace(expectedPath)) {
                return;
            }
            try {
                using (Process process = Process.GetProcessById(state.WaitPid.Value)) {
                    if (process.HasExited) {
                        return;
                    }
                    // Only a process that started in the active attempt's time window can be
                    // this Galrinor worker. A reused PID belongs to another program and must be
                    // left running; rollback may proceed after the bounded wait expires.
                    if (process.StartTime.ToUniversalTime() > state.ApplyStartedAtUtc.Value) {
                        return;
                    }
                    string executablePath = process.MainModule == null
                        ? null
                        : process.MainModule.FileName;
                    if (!SameExecutablePath(expectedPath, executablePath)) {
                        return;
                    }
                    process.Kill();
                    process.WaitForExit(5000);
                }
            } catch (Exception error) {
                diagnostics.Record("old_process_stop_failed", state, error, null, "none");
            }
        }

        /// <summary>
        /// Compares full paths without regard to case; blank input or a path that cannot be
        /// resolved gives false. Example: C:\A\..\B\x.exe and c:\b\X.EXE match.
        /// </summary>
        private static bool SameExecutablePath(string left, string right) {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) {
                return false;
            }
            try {
                return string.Equals(
                    Path.GetFullPath(left),
                    Path.GetFullPath(right),
                    StringComparison.OrdinalIgnoreCase);
            } catch (Exception) {
                return false;
            }
        }
    }
}
