/*
 * Finds the running copies of the application executable that belong to one install directory and
 * reports on them or stops them. A copy belongs to the directory if it runs either directly from
 * it or from a direct child of its versions folder. FindProcesses lists processes by name and
 * reads each one's real image path through a native handle. It keeps the owned ones and flags the
 * connector hosts among them by their command line. Check turns the matches into a status code,
 * Stop wraps them for ApplicationProcessStop.Run, and ConvergeSystemUpdate hands a handle-based
 * environment to SystemUpdateProcessConvergence. BrowserConnectorUpgrade separately rewrites old
 * connector wrapper scripts in each user profile that still point at this install.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class ApplicationProcessManager
    {
        /// <summary>
        /// Status codes returned by Check and Stop. Other installer code only sees
        /// ProcessNotRunning and ProcessConnectorHostOnly by name.
        /// </summary>
        private const int ProcessRunning = 0;
        internal const int ProcessNotRunning = 1;
        private const int ProcessCheckFailed = 2;
        internal const int ProcessConnectorHostOnly = 3;
        /// <summary>
        /// Win32 ERROR_INVALID_PARAMETER. OpenProcess and QueryFullProcessImageName report it here
        /// for a process id that no longer exists, so the code reads it as "exited".
        /// </summary>
        private const int ErrorInvalidParameter = 0x57;
        /// <summary>
        /// Win32 STILL_ACTIVE, the code GetExitCodeProcess reports for a process that has not
        /// ended.
        /// </summary>
        private const uint StillActive = 259;
        private const string ApplicationExecutableName = "Galrinor CN.exe";
        /// <summary>
        /// Folder under the install directory whose immediate subfolders each hold a versioned copy
        /// of the executable.
        /// </summary>
        private const string VersionsDirectoryName = ".galrinor-versions";
        /// <summary>
        /// Resolved against the matched executable's own folder. A process whose command line
        /// contains the resulting full path counts as a connector host.
        /// </summary>
        private const string ConnectorHostScriptRelativePath =
            @"resources\native-messaging-host\galrinor-app-host.cjs";

        /// <summary>
        /// Returns ProcessRunning if any owned non-connector process is found, and
        /// ProcessConnectorHostOnly if every match is a connector host. With no match it returns
        /// ProcessNotRunning, or ProcessCheckFailed when some same-named process could not be
        /// identified. Any exception, such as a relative install directory, also yields
        /// ProcessCheckFailed after logging.
        /// </summary>
        public static int Check(string installDirectory)
        {
            try
            {
                string target = NormalizeTargetExecutable(installDirectory);
                bool unreadableCandidate;
                MatchedProcess[] processes = FindProcesses(target, out unreadableCandidate);
                bool connectorOnly = processes.Length > 0 &&
                    ContainsOnlyConnectorHosts(processes);
                bool hasVisibleProcess = processes.Length > 0;
                foreach (MatchedProcess match in processes)
                {
                    // Start time is read here because the Process objects are disposed right after
                    // this loop.
                    InstallerPerformanceLog.RecordOutcome("application_process_check_target",
                        match.IsConnectorHost ? "connector" : "application", "remaining", null,
                        match.Process.Id, ReadStartTime(match.Process));
                }
                DisposeProcesses(processes);
                if (!hasVisibleProcess)
                {
                    // An unreadable same-named process might be an owned one, so "not running" is
                    // reported only when every candidate was identified.
                    return unreadableCandidate ? ProcessCheckFailed : ProcessNotRunning;
                }
                return connectorOnly ? ProcessConnectorHostOnly : ProcessRunning;
            }
            catch (Exception ex)
            {
                InstallerPerformanceLog.RecordOutcome("application_process_check", "enumeration",
                    "failed", InstallerPerformanceLog.ErrorCode(ex), null, null);
                return ProcessCheckFailed;
            }
        }

        /// <summary>
        /// Refuses to act, returning ProcessCheckFailed, when any same-named process could not be
        /// identified, because it could be an owned one that would survive. Otherwise it returns
        /// ApplicationProcessStop.Run's result: 0 when every match exited, 1 when some remain.
        /// </summary>
        public static int Stop(string installDirectory, bool force)
        {
            try
            {
                string target = NormalizeTargetExecutable(installDirectory);
                bool unreadableCandidate;
                MatchedProcess[] processes = FindProcesses(target, out unreadableCandidate);
                if (unreadableCandidate)
                {
                    DisposeProcesses(processes);
                    return ProcessCheckFailed;
                }
                IApplicationStopProcess[] snapshots;
                try
                {
                    snapshots = new IApplicationStopProcess[processes.Length];
                    for (int i = 0; i < processes.Length; i++)
                    {
                        snapshots[i] = new StopProcess(processes[i]);
                    }
                    // The stopwatch starts just before Run, so Run's 2000 ms wait budget is
                    // measured from here.
                    Stopwatch deadline = Stopwatch.StartNew();
                    return ApplicationProcessStop.Run(
                        snapshots, force, delegate { return deadline.ElapsedMilliseconds; });
                }
                finally
                {
                    // The StopProcess wrappers share these Process objects, so the wrappers must
                    // not be used after Run returns.
                    DisposeProcesses(processes);
                }
            }
            catch (Exception ex)
            {
                InstallerPerformanceLog.RecordOutcome("application_process_stop", "enumeration",
                    "failed", InstallerPerformanceLog.ErrorCode(ex), null, null);
                return ProcessCheckFailed;
            }
        }

        /// <summary>
        /// StartTime throws for a process that has exited or cannot be queried; null is returned
        /// then. UTC ticks keep the logged value independent of the local time zone.
        /// </summary>
        private static long? ReadStartTime(Process process)
        {
            try { return process.StartTime.ToUniversalTime().Ticks; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Rejects empty or relative directories with InvalidDataException, which Check and Stop
        /// catch. GetFullPath folds "." and ".." segments so later string comparisons work:
        /// "C:\Apps\x\..\App" becomes "C:\Apps\App\" plus the executable name.
        /// </summary>
        private static string NormalizeTargetExecutable(string installDirectory)
        {
            if (string.IsNullOrWhiteSpace(installDirectory) ||
                !Path.IsPathRooted(installDirectory))
            {
                throw new InvalidDataException("安装目录无效。");
            }
            return Path.GetFullPath(Path.Combine(installDirectory, ApplicationExecutableName));
        }

        /// <summary>
        /// The name lookup only narrows the candidates; ownership is decided from each process's
        /// actual image path. Every Process not returned is disposed here, and the caller must
        /// dispose the returned ones. With requireExitSignal set, the handle is opened with
        /// SYNCHRONIZE, and failures other than a vanished process count as unreadable.
        /// </summary>
        private static MatchedProcess[] FindProcesses(string targetExecutable,
            out bool unreadableCandidate, bool requireExitSignal = false)
        {
            unreadableCandidate = false;
            Process[] candidates = Process.GetProcessesByName(
                Path.GetFileNameWithoutExtension(ApplicationExecutableName));
            List<MatchedProcess> matches = new List<MatchedProcess>();
            foreach (Process process in candidates)
            {
                string executablePath;
                ProcessPathResult result = TryReadProcessPath(
                    process, out executablePath, requireExitSignal);
                // A candidate that vanished during the scan is dropped without marking the result
                // unreadable.
                if (result == ProcessPathResult.Exited)
                {
                    process.Dispose();
                    continue;
                }
                if (result == ProcessPathResult.Unreadable)
                {
                    unreadableCandidate = true;
                    process.Dispose();
                    continue;
                }
                if (IsOwnedApplicationExecutable(executablePath, targetExecutable))
                {
                    MatchedProcess match = new MatchedProcess();
                    match.Process = process;
                    match.IsConnectorHost = IsConnectorHostProcess(process.Id, executablePath);
                    matches.Add(match);
                }
                else
                {
                    process.Dispose();
                }
            }
            return matches.ToArray();
        }

        /// <summary>
        /// Returns true for an empty array, which is why Check tests Length first.
        /// </summary>
        private static bool ContainsOnlyConnectorHosts(MatchedProcess[] processes)
        {
            foreach (MatchedProcess process in processes)
            {
                if (!process.IsConnectorHost) { return false; }
            }
            return true;
        }

        /// <summary>
        /// An unreadable or empty command line makes the process count as an application, not a
        /// connector. Example: an executable in "D:\App\.galrinor-versions\v3" matches if its
        /// command line contains
        /// "D:\App\.galrinor-versions\v3\resources\native-messaging-host\galrinor-app-host.cjs".
        /// </summary>
        private static bool IsConnectorHostProcess(int processId, string executablePath)
        {
            string commandLine = ProcessCommandLineReader.TryRead(processId);
            if (string.IsNullOrEmpty(commandLine)) { return false; }
            string directory = Path.GetDirectoryName(executablePath);
            if (string.IsNullOrEmpty(directory)) { return false; }
            string scriptPath = Path.GetFullPath(Path.Combine(
                directory, ConnectorHostScriptRelativePath));
            return commandLine.IndexOf(scriptPath, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Both paths arrive fully normalized and are compared case-insensitively. For target
        /// "C:\A\&lt;exe&gt;", the path "C:\A\.galrinor-versions\v3\&lt;exe&gt;" is owned because
        /// its folder's parent is "C:\A\.galrinor-versions".
        /// "C:\A\.galrinor-versions\v3\sub\&lt;exe&gt;" is not owned, because the parent must match
        /// exactly.
        /// </summary>
        private static bool IsOwnedApplicationExecutable(string executablePath, string targetExecutable)
        {
            if (string.Equals(executablePath, targetExecutable, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.Equals(
                Path.GetFileName(executablePath),
                ApplicationExecutableName,
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string installDirectory = Path.GetDirectoryName(targetExecutable);
            string versionsDirectory = Path.GetFullPath(Path.Combine(
                installDirectory, VersionsDirectoryName));
            string executableDirectory = Path.GetDirectoryName(executablePath);
            string executableParentDirectory = Path.GetDirectoryName(executableDirectory);
            return string.Equals(
                executableParentDirectory,
                versionsDirectory,
                StringComparison.OrdinalIgnoreCase);
        }

        private static void DisposeProcesses(MatchedProcess[] processes)
        {
            foreach (MatchedProcess match in processes) { match.Process.Dispose(); }
        }

        private static ProcessPathResult TryReadProcessPath(Process process,
            out string executablePath, bool requireExitSignal = false)
        {
            executablePath = null;
            // Limited query rights are enough to read the image name. SYNCHRONIZE is added only
            // when the caller needs to wait on the handle.
            uint access = NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION |
                (requireExitSignal ? NativeMethods.SYNCHRONIZE : 0U);
            IntPtr processHandle = NativeMethods.OpenProcess(access, false, process.Id);
            if (processHandle == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                // A vanished process gives Exited. Otherwise, in the synchronizing mode any open
                // failure is Unreadable; in the plain mode Process.HasExited decides.
                ProcessPathResult openResult = error == ErrorInvalidParameter
                    ? ProcessPathResult.Exited
                    : requireExitSignal ? ProcessPathResult.Unreadable : ClassifyUnopenableProcess(process);
                if (openResult == ProcessPathResult.Unreadable)
                {
                    InstallerPerformanceLog.RecordOutcome("application_process_identity", "open",
                        "unreadable", error, process.Id, null);
                }
                return openResult;
            }

            try
            {
                // With SYNCHRONIZE, a zero-timeout wait detects a process that ended before its
                // path is read.
                if (requireExitSignal && HasSystemUpdateProcessExited(processHandle, 0))
                {
                    return ProcessPathResult.Exited;
                }
                // A 32K-character buffer covers long paths. On success, capacity is overwritten
                // with the actual length.
                int capacity = 32 * 1024;
                StringBuilder path = new StringBuilder(capacity);
                if (!NativeMethods.QueryFullProcessImageName(processHandle, 0U, path, ref capacity))
                {
                    int error = Marshal.GetLastWin32Error();
                    // In the synchronizing mode, a failed read is classified by waiting on the
                    // handle. In the plain mode, error 0x57 means exited, and otherwise the exit
                    // code decides.
                    ProcessPathResult imageResult = requireExitSignal
                        ? HasSystemUpdateProcessExited(processHandle, 0)
                            ? ProcessPathResult.Exited
                            : ProcessPathResult.Unreadable
                        : error == ErrorInvalidParameter
                            ? ProcessPathResult.Exited
                            : ClassifyUnreadableProcess(processHandle);
                    if (imageResult == ProcessPathResult.Unreadable)
                    {
                        InstallerPerformanceLog.RecordOutcome("application_process_identity", "image",
                            "unreadable", error, process.Id, null);
                    }
                    return imageResult;
                }
                // Normalized so it can be compared with the normalized target path.
                executablePath = Path.GetFullPath(path.ToString());
                return ProcessPathResult.Readable;
            }
            catch (Win32Exception ex)
            {
                InstallerPerformanceLog.RecordOutcome("application_process_identity", "wait",
                    "unreadable", ex.NativeErrorCode, process.Id, null);
                return ProcessPathResult.Unreadable;
            }
            finally { NativeMethods.CloseHandle(processHandle); }
        }

        /// <summary>
        /// Exited only when GetExitCodeProcess succeeds and reports a code other than STILL_ACTIVE;
        /// a failed call counts as Unreadable.
        /// </summary>
        private static ProcessPathResult ClassifyUnreadableProcess(IntPtr processHandle)
        {
            uint exitCode;
            return NativeMethods.GetExitCodeProcess(processHandle, out exitCode) &&
                exitCode != StillActive
                ? ProcessPathResult.Exited
                : ProcessPathResult.Unreadable;
        }

        /// <summary>
        /// HasExited throws when no handle can be obtained, which is treated as Unreadable.
        /// </summary>
        private static ProcessPathResult ClassifyUnopenableProcess(Process process)
        {
            try { return process.HasExited ? ProcessPathResult.Exited : ProcessPathResult.Unreadable; }
            catch (Exception) { return ProcessPathResult.Unreadable; }
        }

        /// <summary>
        /// An invalid install directory throws from the environment's constructor, and that
        /// exception is not caught here.
        /// </summary>
        public static int ConvergeSystemUpdate(string installDirectory)
        {
            return SystemUpdateProcessConvergence.Run(new SystemProcessEnvironment(installDirectory));
        }

        /// <summary>
        /// Id, start time and connector flag are captured at construction, so log records stay
        /// complete after the process ends. HasExited, Kill and the rest go to the live Process.
        /// </summary>
        private sealed class StopProcess : IApplicationStopProcess
        {
            private readonly Process process;
            public int Id { get; private set; }
            public long? StartedAtUtcTicks { get; private set; }
            public bool IsConnector { get; private set; }
            public bool HasExited { get { return process.HasExited; } }

            public StopProcess(MatchedProcess match)
            {
                process = match.Process;
                Id = process.Id;
                StartedAtUtcTicks = ApplicationProcessManager.ReadStartTime(process);
                IsConnector = match.IsConnectorHost;
            }

            public void Kill() { process.Kill(); }
            public bool CloseMainWindow() { return process.CloseMainWindow(); }
            public bool WaitForExit(int milliseconds) { return process.WaitForExit(milliseconds); }
        }

        /// <summary>
        /// Adapts real processes for SystemUpdateProcessConvergence. The session id and the clock
        /// are fixed when the environment is created.
        /// </summary>
        private sealed class SystemProcessEnvironment : ISystemUpdateProcessEnvironment
        {
            private readonly string targetExecutable;
            private readonly Stopwatch clock = Stopwatch.StartNew();
            private readonly int session = Process.GetCurrentProcess().SessionId;
            public SystemProcessEnvironment(string installDirectory)
            {
                targetExecutable = NormalizeTargetExecutable(installDirectory);
            }
            public long ElapsedMilliseconds { get { return clock.ElapsedMilliseconds; } }
            /// <summary>
            /// Each match is reopened and re-verified by SystemProcess. A construction failure
            /// disposes the Process and sets unknown, and exited entries are dropped. The caller
            /// owns and must dispose every returned object.
            /// </summary>
            public ISystemUpdateProcess[] Enumerate(out bool unknown)
            {
                MatchedProcess[] matches = FindProcesses(targetExecutable, out unknown, true);
                List<ISystemUpdateProcess> snapshots = new List<ISystemUpdateProcess>();
                foreach (MatchedProcess match in matches)
                {
                    SystemProcess owned = null;
                    try
                    {
                        owned = new SystemProcess(match, session, targetExecutable);
                        // The constructor returns early for a vanished or already-exited process,
                        // and HasExited then reports true.
                        if (owned.HasExited) { owned.Dispose(); continue; }
                        snapshots.Add(owned);
                    }
                    catch (Exception)
                    {
                        if (owned != null) { owned.Dispose(); }
                        else { match.Process.Dispose(); }
                        unknown = true;
                    }
                }
                return snapshots.ToArray();
            }
            public void Sleep(int milliseconds) { Thread.Sleep(milliseconds); }
        }

        /// <summary>
        /// Holds its own handle with terminate and wait rights. Termination and waits therefore act
        /// on the verified process object rather than a process id that could be reused. Identity
        /// combines the id with the start time so the two are distinguishable.
        /// </summary>
        private sealed class SystemProcess : ISystemUpdateProcess, IDisposable
        {
            private readonly Process process;
            private readonly IntPtr handle;
            private readonly long startedAtUtcTicks;
            public string Identity { get; private set; }
            public bool IsCurrentSession { get; private set; }
            public bool IsConnector { get; private set; }
            public bool HasExited
            {
                get
                {
                    // The handle is zero only when OpenProcess reported a vanished process.
                    return handle == IntPtr.Zero ||
                        ApplicationProcessManager.HasSystemUpdateProcessExited(handle, 0);
                }
            }
            public SystemProcess(MatchedProcess match, int session, string targetExecutable)
            {
                process = match.Process;
                handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION |
                    NativeMethods.PROCESS_TERMINATE | NativeMethods.SYNCHRONIZE, false, process.Id);
                if (handle == IntPtr.Zero)
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == ErrorInvalidParameter) { return; }
                    throw new Win32Exception(error);
                }
                try
                {
                    if (HasExited) { return; }
                    int capacity = 32 * 1024;
                    StringBuilder path = new StringBuilder(capacity);
                    // Re-checks the image path after opening the handle. A path that is
                    // unreadable, no longer owned, or whose folder
                    // WindowsIdeIdentity.HasNoReparsePoint rejects throws, so Enumerate marks the
                    // result unknown.
                    if (!NativeMethods.QueryFullProcessImageName(handle, 0U, path, ref capacity) ||
                        !ApplicationProcessManager.IsOwnedApplicationExecutable(
                            Path.GetFullPath(path.ToString()), targetExecutable) ||
                        !WindowsIdeIdentity.HasNoReparsePoint(Path.GetDirectoryName(path.ToString())))
                    {
                        throw new InvalidOperationException("System 更新进程身份已变化。");
                    }
                    startedAtUtcTicks = process.StartTime.ToUniversalTime().Ticks;
                    // Example: id 4120 with start ticks 638400000000000000 gives
                    // "4120:638400000000000000".
                    Identity = process.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        ":" + startedAtUtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    IsCurrentSession = process.SessionId == session;
                    IsConnector = match.IsConnectorHost;
                }
                catch
                {
                    NativeMethods.CloseHandle(handle);
                    throw;
                }
            }
            /// <summary>
            /// A forced request calls TerminateProcess with exit code 1; a graceful one only asks
            /// the main window to close. Failures are logged rather than thrown, so convergence
            /// keeps polling and judges the outcome from the next enumeration.
            /// </summary>
            public void RequestExit(bool force)
            {
                try
                {
                    if (HasExited) { return; }
                    if (force)
                    {
                        if (!NativeMethods.TerminateProcess(handle, 1U))
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }
                        Record("terminate_requested", null);
                    }
                    else
                    {
                        Record(process.CloseMainWindow() ? "close_requested" : "no_window", null);
                    }
                }
                catch (InvalidOperationException) { }
                catch (Win32Exception ex) { Record("request_failed", ex.NativeErrorCode); }
            }
            /// <summary>
            /// The result is discarded because the caller re-enumerates. A failed wait still throws
            /// Win32Exception.
            /// </summary>
            public void WaitForExit(int milliseconds)
            {
                ApplicationProcessManager.HasSystemUpdateProcessExited(handle, milliseconds);
            }

            private void Record(string outcome, int? nativeCode)
            {
                InstallerPerformanceLog.RecordOutcome("system_process_stop_target",
                    IsConnector ? "connector" : "application", outcome, nativeCode,
                    process.Id, startedAtUtcTicks);
            }
            public void Dispose()
            {
                if (handle != IntPtr.Zero) { NativeMethods.CloseHandle(handle); }
                process.Dispose();
            }
        }

        /// <summary>
        /// WAIT_OBJECT_0 means exited and WAIT_TIMEOUT means still running; any other result
        /// throws. Callers pass 0 or a small positive timeout, so the unchecked cast never yields
        /// INFINITE.
        /// </summary>
        private static bool HasSystemUpdateProcessExited(IntPtr handle, int milliseconds)
        {
            uint result = NativeMethods.WaitForSingleObject(handle, unchecked((uint)milliseconds));
            if (result == NativeMethods.WAIT_OBJECT_0) { return true; }
            if (result == NativeMethods.WAIT_TIMEOUT) { return false; }
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Ownership of Process passes to whoever receives the struct, which must dispose it.
        /// </summary>
        private struct MatchedProcess
        {
            public Process Process;
            public bool IsConnectorHost;
        }

        private enum ProcessPathResult
        {
            Readable,
            Exited,
            Unreadable
        }
    }

    /// <summary>
    /// Stops processes in two phases. First it sends every request, then it waits on all of them
    /// from one shared 2000 ms budget, so the total wait does not grow with the number of
    /// processes. It returns 0 when all exited and Incomplete otherwise.
    /// </summary>
    internal static class ApplicationProcessStop
    {
        internal const int Incomplete = 1;
        internal const int WaitBudgetMilliseconds = 2000;

        internal static int Run(IApplicationStopProcess[] processes, bool force,
            Func<long> elapsedMilliseconds)
        {
            long start = elapsedMilliseconds();
            foreach (IApplicationStopProcess process in processes)
            {
                try
                {
                    if (process.HasExited) { continue; }
                    // Connector hosts are killed even in graceful mode; applications are only
                    // asked to close their main window.
                    if (force || process.IsConnector)
                    {
                        process.Kill();
                        Record(process, force, "terminate_requested", null);
                    }
                    else
                    {
                        Record(process, force,
                            process.CloseMainWindow() ? "close_requested" : "no_window", null);
                    }
                }
                catch (InvalidOperationException) { }
                catch (Win32Exception ex)
                {
                    Record(process, force, "request_failed", ex.NativeErrorCode);
                }
            }

            bool incomplete = false;
            foreach (IApplicationStopProcess process in processes)
            {
                try
                {
                    // Example: if 1500 ms have passed since start, this process waits at most 500
                    // ms. Once the budget is spent, later processes get 0, which only polls their
                    // state.
                    int remaining = (int)Math.Max(
                        0, WaitBudgetMilliseconds - (elapsedMilliseconds() - start));
                    bool exited = process.HasExited || process.WaitForExit(remaining);
                    incomplete |= !exited;
                    Record(process, force, exited ? "exited" : "remaining", null);
                }
                catch (InvalidOperationException) { Record(process, force, "exited", null); }
                catch (Win32Exception ex)
                {
                    incomplete = true;
                    Record(process, force, "wait_failed", ex.NativeErrorCode);
                }
            }
            return incomplete ? Incomplete : 0;
        }

        private static void Record(IApplicationStopProcess process, bool force,
            string outcome, long? nativeCode)
        {
            InstallerPerformanceLog.RecordOutcome("application_process_stop_target",
                force ? "force" : "graceful", outcome, nativeCode, process.Id,
                process.StartedAtUtcTicks);
        }
    }

    /// <summary>
    /// For each profile home, scans the connector install folders for old wrapper scripts. A
    /// wrapper is rewritten only if it launches this install's executable, and the new version
    /// points at a host published for that home. Failures are counted per home, per version folder
    /// and per wrapper without stopping the rest. The result is 0 when all succeeded and Failed (2)
    /// otherwise.
    /// </summary>
    internal static class BrowserConnectorUpgrade
    {
        private const int Failed = 2;

        /// <summary>
        /// Matches the entire file as exactly three lines: echo off, the environment variable, and
        /// a quoted executable followed by a quoted script. A trailing newline is optional; group 1
        /// is the executable and group 2 the script.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LegacyWrapper =
            new System.Text.RegularExpressions.Regex(
                @"\A@echo off\r?\nset ELECTRON_RUN_AS_NODE=1\r?\n""([^""]+)"" ""([^""]+)""\r?\n?\z",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        internal static int Run(string installDirectory, IEnumerable<string> homes = null)
        {
            var measurement = InstallerPerformanceLog.Begin("connector_host_upgrade", "independent_host");
            int migrated = 0, failures = 0;
            try
            {
                string directory = WindowsIdeIdentity.NormalizeInstallDirectory(installDirectory);
                if (directory == null) { throw new System.IO.InvalidDataException("连接器迁移目录无效。"); }
                foreach (string home in homes ?? ProfileHomes())
                {
                    try
                    {
                        string installsRoot = System.IO.Path.Combine(
                            home, ".galrinor", "browser-connector", "bin", "v2");
                        // A home without connector installs is skipped and not counted as a
                        // failure.
                        if (!System.IO.Directory.Exists(installsRoot)) { continue; }
                        Galrinor.Space.BrowserConnector.WindowsBrowserConnectorFiles.EnsurePlainPath(installsRoot);
                        string publishedHost = null;
                        foreach (string versionRoot in System.IO.Directory.GetDirectories(installsRoot, "win32-*"))
                        {
                            try
                            {
                                Galrinor.Space.BrowserConnector.WindowsBrowserConnectorFiles.EnsurePlainPath(versionRoot);
                                foreach (string installRoot in System.IO.Directory.GetDirectories(versionRoot))
                                {
                                    try
                                    {
                                        string wrapper = System.IO.Path.Combine(
                                            installRoot, "galrinor-app-connector-host.cmd");
                                        if (!System.IO.File.Exists(wrapper)) { continue; }
                                        Galrinor.Space.BrowserConnector.WindowsBrowserConnectorFiles.EnsurePlainPath(wrapper);
                                        // Wrappers over 8 KB cannot be the short form and are
                                        // skipped unread.
                                        if (new System.IO.FileInfo(wrapper).Length > 8192) { continue; }
                                        string original = System.IO.File.ReadAllText(wrapper, System.Text.Encoding.UTF8);
                                        if (!IsTargetWrapper(original, directory)) { continue; }
                                        // Publishing happens at most once per home, and only when
                                        // a matching wrapper exists. Every rewritten wrapper in
                                        // that home points to the same host.
                                        if (publishedHost == null)
                                        {
                                            publishedHost = Galrinor.Space.BrowserConnector.WindowsBrowserConnectorFiles.Publish(home);
                                        }
                                        ReplaceWrapper(wrapper, original, publishedHost);
                                        migrated++;
                                    }
                                    catch (Exception)
                                    {
                                        failures++;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                failures++;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        failures++;
                    }
                }
                measurement.Complete(failures == 0 ? "success" : "partial",
                    failures == 0 ? 0 : Failed, null, null, migrated);
                return failures == 0 ? 0 : Failed;
            }
            catch (Exception ex)
            {
                measurement.Complete("failure", Failed,
                    InstallerPerformanceLog.ErrorCode(ex), null, migrated);
                return Failed;
            }
        }

        /// <summary>
        /// Accepts a wrapper only when the executable has the expected file name and lives in the
        /// install folder or a direct child of its versions folder. The script must also sit at the
        /// host path under that same folder. Example: "C:\A\&lt;exe&gt;" with script
        /// "C:\A\resources\native-messaging-host\galrinor-app-host.cjs" matches install folder
        /// "C:\A".
        /// </summary>
        internal static bool IsTargetWrapper(string contents, string directory)
        {
            System.Text.RegularExpressions.Match match = LegacyWrapper.Match(contents);
            if (!match.Success) { return false; }
            string executable = System.IO.Path.GetFullPath(match.Groups[1].Value);
            if (!string.Equals(System.IO.Path.GetFileName(executable), "Galrinor CN.exe", StringComparison.OrdinalIgnoreCase)) { return false; }
            string applicationDirectory = System.IO.Path.GetDirectoryName(executable);
            if (!string.Equals(applicationDirectory, directory, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(System.IO.Path.GetDirectoryName(applicationDirectory),
                    System.IO.Path.Combine(directory, ".galrinor-versions"), StringComparison.OrdinalIgnoreCase))
            { return false; }
            string script = System.IO.Path.GetFullPath(match.Groups[2].Value);
            string expected = System.IO.Path.Combine(applicationDirectory,
                "resources", "native-messaging-host", "galrinor-app-host.cjs");
            return string.Equals(script, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the new content to a uniquely named temp file and swaps it in with File.Replace.
        /// The target is re-read before each attempt, and the method gives up without error if it
        /// no longer equals what was read. IOException is retried 10 times in all, 100 ms apart.
        /// The finally block removes any leftover temp file.
        /// </summary>
        private static void ReplaceWrapper(string path, string original, string host)
        {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The version is the name of the host's folder. The wrapper sits in
                // bin\v2\win32-*\<install>, so "%~dp0" plus four ".." steps reaches the
                // browser-connector folder, and the path continues into hosts\<version>.
                string version = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(host));
                string replacement = "@echo off\r\nsetlocal DisableDelayedExpansion\r\n" +
                    "\"%~dp0..\\..\\..\\..\\hosts\\" + version + "\\Galrinor Browser Connector.exe\"\r\n";
                // Written without a byte order mark, so the batch interpreter does not read stray
                // bytes before "@echo off".
                System.IO.File.WriteAllText(temp, replacement,
                    new System.Text.UTF8Encoding(false));
                for (int attempt = 0; ; attempt++)
                {
                    Galrinor.Space.BrowserConnector.WindowsBrowserConnectorFiles.EnsurePlainPath(path);
                    if (System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8) != original)
                    {
                        return;
                    }
                    try
                    {
                        System.IO.File.Replace(temp, path, null);
                        return;
                    }
                    catch (System.IO.IOException)
                    {
                        if (attempt >= 9) { throw; }
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }
            finally
            {
                if (System.IO.File.Exists(temp)) { System.IO.File.Delete(temp); }
            }
        }

        /// <summary>
        /// The current user's home is always included, and other profiles only when the process is
        /// elevated. Paths come from each ProfileList entry's ProfileImagePath after expanding
        /// environment variables. Duplicates are removed case-insensitively.
        /// </summary>
        private static IEnumerable<string> ProfileHomes()
        {
            var homes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            homes.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            // 枚举其他 profile 仅在提升状态下执行；非提升执行只处理当前用户。
            if (!WindowsProcessSecurity.IsCurrentProcessElevated()) { return homes; }
            using (Microsoft.Win32.RegistryKey profiles = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
            {
                if (profiles != null)
                {
                    foreach (string id in profiles.GetSubKeyNames())
                    {
                        using (Microsoft.Win32.RegistryKey profile = profiles.OpenSubKey(id))
                        {
                            string path = profile == null ? null : profile.GetValue("ProfileImagePath") as string;
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                homes.Add(Environment.ExpandEnvironmentVariables(path));
                            }
                        }
                    }
                }
            }
            return homes;
        }
    }
}
