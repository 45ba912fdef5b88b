/*
 * Records launcher diagnostics as tab-separated lines in a size-capped log under the user's local
 * application data folder. Record and RecordUpdate build a line with UTC time, pid, stage, elapsed
 * milliseconds and an optional code. They hand it to LauncherDiagnosticWriter, which queues it and
 * appends it on a thread-pool worker, so callers never wait on disk; Flush waits for the queue to
 * drain. LauncherUpdateDiagnostics adds per-attempt update fields, reducing values to allowed
 * forms or "unknown" and capping ordinary events. Exceptions in the logging path are swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Galrinor.Space.WindowsLauncher {
    internal static class LauncherDiagnostics {
        /// <summary>
        /// Starts when the class's static fields initialize, so elapsed_ms measures from then, not
        /// from process start.
        /// </summary>
        private static readonly Stopwatch Elapsed = Stopwatch.StartNew();
        private static readonly int ProcessId = Process.GetCurrentProcess().Id;
        private static readonly LauncherDiagnosticWriter Writer = new LauncherDiagnosticWriter(Append);
        private const long MaximumBytes = 256L * 1024L;
        public static void Record(string stage, int? code = null) { Write(stage, code, ""); }
        internal static void RecordUpdate(string stage, string fields) { Write(stage, null, fields); }
        private static void Write(string stage, int? code, string fields) {
            try { string line = String.Format(CultureInfo.InvariantCulture, "{0:O}\tpid={1}\tstage={2}\telapsed_ms={3}\tcode={4}{5}\n",
                DateTime.UtcNow, ProcessId, stage, Elapsed.ElapsedMilliseconds, code.HasValue ? code.Value.ToString(CultureInfo.InvariantCulture) : "none", fields);
                // update_result, process_exited and process_failed are terminal and may use queue
                // slots 120 to 127. This keeps final events loggable when routine lines have
                // nearly filled the queue.
                Writer.TryWrite(line, stage == "update_result" || stage == "process_exited" || stage == "process_failed"); }
            catch (Exception) { } }
        internal static bool Flush(int timeoutMilliseconds) { return Writer.Flush(timeoutMilliseconds); }
        /// <summary>
        /// Runs on the writer's worker thread. Nothing is written if any directory on the path, or
        /// either log file, is a reparse point.
        /// </summary>
        private static void Append(string line) { try {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galrinor CN\\Galrinor CN Launcher");
            Directory.CreateDirectory(root);
            for (DirectoryInfo directory = new DirectoryInfo(root); directory != null; directory = directory.Parent) if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) return;
            string path = Path.Combine(root, "launcher-diagnostics.log"), old = Path.Combine(root, "launcher-diagnostics.previous.log");
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return;
            if (File.Exists(old) && (File.GetAttributes(old) & FileAttributes.ReparsePoint) != 0) return;
            // When the log reaches 256 KiB it replaces the previous log, so disk use stays near
            // 512 KiB plus one line.
            if (File.Exists(path) && new FileInfo(path).Length >= MaximumBytes) { if (File.Exists(old)) File.Delete(old); File.Move(path, old); }
            // Sharing Read and Delete lets others read the log, or move it, while a line is
            // appended.
            using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete)) { byte[] bytes = Encoding.UTF8.GetBytes(line); stream.Write(bytes, 0, bytes.Length); }
        } catch (Exception) { } }
    }

    /// <summary>
    /// Single-consumer queue: running, guarded by gate, ensures at most one Drain worker exists at
    /// a time.
    /// </summary>
    internal sealed class LauncherDiagnosticWriter {
        private readonly Action<string> append;
        private readonly object gate = new object();
        private readonly Queue<string> pending = new Queue<string>();
        private bool running;

        public LauncherDiagnosticWriter(Action<string> append) { this.append = append; }

        /// <summary>
        /// Rejects null lines and lines over 2048 characters, and returns false when the queue is
        /// full. If no worker can be queued, all pending lines are discarded and Flush waiters are
        /// woken so they do not hang.
        /// </summary>
        public bool TryWrite(string line, bool terminal = false) {
            try {
                if (line == null || line.Length > 2048) return false;
                lock (gate) {
                    if (pending.Count >= (terminal ? 128 : 120)) return false;
                    pending.Enqueue(line);
                    if (!running) {
                        running = true;
                        bool queued;
                        try { queued = ThreadPool.QueueUserWorkItem(Drain); } catch (Exception) { queued = false; }
                        if (!queued) {
                            running = false;
                            pending.Clear();
                            Monitor.PulseAll(gate);
                            return false;
                        }
                    }
                }
                return true;
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// Dequeues under the lock but calls append outside it, so producers never wait on file
        /// I/O. When the queue is empty it clears running and pulses so Flush can return.
        /// </summary>
        private void Drain(object unused) {
            while (true) {
                string line;
                lock (gate) {
                    if (pending.Count == 0) {
                        running = false;
                        Monitor.PulseAll(gate);
                        return;
                    }
                    line = pending.Dequeue();
                }
                try { append(line); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Re-checks the remaining time after each wake: with timeout 500 and 200 ms gone, it waits
        /// at most 300 more. A non-positive timeout returns false at once while a worker runs, and
        /// true if none is running.
        /// </summary>
        public bool Flush(int timeoutMilliseconds) {
            try {
                Stopwatch elapsed = Stopwatch.StartNew();
                lock (gate) {
                    while (running) {
                        long remaining = timeoutMilliseconds - elapsed.ElapsedMilliseconds;
                        if (remaining <= 0) return false;
                        Monitor.Wait(gate, (int)Math.Min(remaining, Int32.MaxValue));
                    }
                }
                return true;
            } catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Holds one update attempt: a random attempt id plus the target version and apply mode
    /// captured at construction.
    /// </summary>
    internal sealed class LauncherUpdateDiagnostics {
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        private readonly string attemptId = Guid.NewGuid().ToString("N");
        private readonly string targetVersion; private readonly string mode;
        /// <summary>
        /// Ordinary events are capped at 64 per attempt. The failure fields keep the first failure
        /// seen.
        /// </summary>
        private int remainingEvents = 64; private string failureStage = "none"; private string observedState;
        private int? failureHresult; private int? failureNativeCode; private bool resultRecorded;

        public LauncherUpdateDiagnostics(LauncherState state) { targetVersion = state.TargetVersion; mode = state.ApplyMode; }
        public void ObserveState(LauncherState state) {
            // Logs only when the status differs from the last one observed, so repeated polls with
            // the same status add nothing.
            if (observedState == state.Status) return; observedState = state.Status; Record("update_state_observed", state);
        }
        public void Failure(string stage, LauncherState state, Exception error = null, Process candidate = null) {
            // Only the first failure fills failure_stage, hresult and native code. Later failures
            // are still recorded but do not overwrite them.
            if (failureStage == "none") { failureStage = stage; failureHresult = error == null ? (int?)null : error.HResult; failureNativeCode = (error as Win32Exception) == null ? (int?)null : ((Win32Exception)error).NativeErrorCode; }
            Record(stage, state, error, candidate);
        }
        public void Result(UpdatePollResult result, LauncherState state, Process candidate) {
            // Logged at most once, skipping the intermediate NoChange and CandidateStarted
            // results.
            if (resultRecorded || result == UpdatePollResult.NoChange || result == UpdatePollResult.CandidateStarted) return; resultRecorded = true;
            // Failed wins. Next, either a RolledBack result or a last result of "rolled-back"
            // gives rolled_back. Otherwise the status decides, and an unlisted status becomes
            // supervision_cancelled.
            string outcome = result == UpdatePollResult.Failed ? "failed"
                : result == UpdatePollResult.RolledBack || state.LastResult == "rolled-back" ? "rolled_back"
                : state.Status == "healthy" ? "healthy" : state.Status == "rollback-blocked" ? "forward_only"
                : state.Status == "repair-required" ? "repair_required" : state.Status == "degraded" ? "degraded" : "supervision_cancelled";
            Record("update_result", state, null, candidate, outcome);
        }
        public void Record(string stage, LauncherState state, Exception error = null, Process candidate = null, string result = "none") {
            try {
                // Result events skip the cap. Other events decrement the counter from 64, so the
                // 65th ordinary event and later ones are dropped.
                if (result == "none" && remainingEvents-- <= 0) return;
                // A candidate process that cannot be queried leaves pid and exit code as "none"
                // instead of aborting the record.
                int? pid = null, exitCode = null; try { if (candidate != null) { pid = candidate.Id; if (candidate.HasExited) exitCode = candidate.ExitCode; } } catch (Exception) { }
                Win32Exception w = error as Win32Exception;
                string fields = String.Format(CultureInfo.InvariantCulture,
                    "\tformat_version=2\tattempt_id={0}\ttarget_version={1}\tapply_mode={2}\tstate={3}\tupdate_elapsed_ms={4}\tresult={5}\terror_kind={6}\thresult={7}\tnative_code={8}\tcandidate_pid={9}\tcandidate_exit_code={10}\twait_pid={11}\tfailure_stage={12}\tfailure_hresult={13}\tfailure_native_code={14}",
                    attemptId, SafeVersion(targetVersion), Known(mode, "fast", "nsis"), Known(state.Status, "idle", "applying", "starting-candidate", "starting-installed", "healthy", "rollback-blocked", "degraded", "repair-required"),
                    elapsed.ElapsedMilliseconds, result, ErrorKind(error), Number(error == null ? (int?)null : error.HResult), Number(w == null ? (int?)null : w.NativeErrorCode),
                    Number(pid), Number(exitCode), Number(state.WaitPid), failureStage, Number(failureHresult), Number(failureNativeCode));
                LauncherDiagnostics.RecordUpdate(stage, fields);
            } catch (Exception) { }
        }
        private static string Number(int? value) { return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "none"; }
        /// <summary>
        /// Accepts 2 to 4 numeric parts with an optional suffix, up to 64 characters. "1.2.3-beta"
        /// passes, while "v1.2" becomes "unknown".
        /// </summary>
        private static string SafeVersion(string value) { return value != null && value.Length <= 64 && Regex.IsMatch(value, @"\A[0-9]+(\.[0-9]+){1,3}([-+][0-9A-Za-z.-]+)?\z") ? value : "unknown"; }
        private static string Known(string value, params string[] allowed) { return Array.IndexOf(allowed, value) >= 0 ? value : "unknown"; }
        /// <summary>
        /// Win32Exception is tested before IOException. The only message text that affects the log
        /// is the state-lock timeout marker, which maps to state_lock_timeout.
        /// </summary>
        private static string ErrorKind(Exception error) { return error == null ? "none" : error is Win32Exception ? "win32"
            : error is UnauthorizedAccessException ? "access_denied" : error is IOException ? (error.Message == "WINDOWS_LAUNCHER_STATE_LOCK_TIMEOUT" ? "state_lock_timeout" : "io")
            : error is InvalidOperationException ? "invalid_operation" : "other"; }
    }

    internal static class WindowsApplicationIconCache {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);

        /// <summary>
        /// Expects a mode word in arguments[0], followed by 1 to 512 paths. Each path must be
        /// rooted, end in .lnk and exist, or 1 is returned before any notification. Then one
        /// general notification is sent, followed by one for each shortcut.
        /// </summary>
        internal static int Refresh(string[] arguments) {
            if (arguments.Length < 2 || arguments.Length > 513) return 1;
            string[] shortcuts = new string[arguments.Length - 1];
            try {
                for (int index = 1; index < arguments.Length; index++) {
                    string path = arguments[index];
                    if (!Path.IsPathRooted(path) || !String.Equals(Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase)) return 1;
                    shortcuts[index - 1] = Path.GetFullPath(path);
                    if (!File.Exists(shortcuts[index - 1])) return 1;
                }
                SHChangeNotify(0x08000000, 0x1000, null, IntPtr.Zero);
                foreach (string shortcut in shortcuts) SHChangeNotify(0x00002000, 0x1005, shortcut, IntPtr.Zero);
                return 0;
            } catch { return 1; }
        }
    }
}
