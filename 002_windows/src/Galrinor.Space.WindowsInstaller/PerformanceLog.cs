/*
 * Appends best-effort timing and outcome lines for installer stages to a size-capped,
 * tab-separated log. Each line is tagged with the current transaction, read from a JSON state file
 * in the same directory. StartTransaction writes that state, or adopts a matching one, and may
 * rotate the log; the other entry points read the state once and cache it in static fields. Every
 * file access runs under a named mutex tried without waiting, and file and lock failures are
 * swallowed. Begin returns a measurement whose Complete writes the matching end entry with the
 * elapsed time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class InstallerPerformanceLog
    {
        private const int SchemaVersion = 1;
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes. Append stops writing once the log reaches this size,
        /// and StartTransaction rotates a log at or above it.
        /// </summary>
        private const long MaximumLogBytes = 2L * 1024L * 1024L;
        private const string LogFileName = "installer-performance.log";
        private const string PreviousLogFileName = "installer-performance.previous.log";
        private const string StateFileName = "installer-performance-state.json";
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current logon session, so only processes in
        /// that session are serialised.
        /// </summary>
        private const string MutexName = @"Local\GalrinorSpaceWindowsInstallerPerformanceLog";
        private static readonly Encoding LogEncoding = new UTF8Encoding(false);
        /// <summary>
        /// Once stateLoaded is true, ResolveState returns cachedState without reading disk, even
        /// when the load produced null. Only StartTransaction replaces it.
        /// </summary>
        private static InstallerPerformanceState cachedState;
        private static bool stateLoaded;

        /// <summary>
        /// Writes a "begin" entry and returns a measurement with the same tags for the "end" entry.
        /// If the lock is held elsewhere, the delegate does not run: no begin entry is written and
        /// the tags stay "none". The measurement is still returned and starts timing.
        /// </summary>
        public static InstallerPerformanceMeasurement Begin(string stage, string context)
        {
            string normalizedStage = SanitizeToken(stage);
            string normalizedContext = SanitizeToken(context);
            InstallerPerformanceState state = null;
            try
            {
                WithLock(delegate
                {
                    state = ResolveState();
                    Append(new InstallerPerformanceEntry
                    {
                        transactionId = state == null ? "none" : state.transactionId,
                        stage = normalizedStage,
                        phase = "begin",
                        outcome = "unknown",
                        context = normalizedContext,
                        version = state == null ? "none" : state.version,
                        installKind = state == null ? "none" : state.installKind,
                        scope = state == null ? "none" : state.scope
                    });
                });
            }
            catch (Exception)
            {
                // 取得旧状态属于可选遥测工作；安装所需状态由安装器事务独立维护。
            }

            // Only the transaction ID is sanitized again here; Append sanitizes every field when
            // writing anyway.
            string transactionId = state == null ? "none" : SanitizeToken(state.transactionId);
            return new InstallerPerformanceMeasurement(
                transactionId,
                normalizedStage,
                normalizedContext,
                state == null ? "none" : state.version,
                state == null ? "none" : state.installKind,
                state == null ? "none" : state.scope);
        }

        /// <summary>
        /// All four values are sanitized before comparison and storage. A repeat call with the same
        /// values adopts the stored state and writes nothing, so no duplicate transaction begin
        /// entry appears. Otherwise a new transaction starts: the log is rotated if full, the state
        /// is written and cached, and an "installer_transaction" begin entry is logged.
        /// </summary>
        public static void StartTransaction(string transactionId, string version, string installKind, string scope)
        {
            string normalizedTransactionId = SanitizeToken(transactionId);
            string normalizedVersion = SanitizeToken(version);
            string normalizedInstallKind = SanitizeToken(installKind);
            string normalizedScope = SanitizeToken(scope);
            try
            {
                WithLock(delegate
                {
                    // When this reports a pending replacement, the existing state is not reused
                    // and the log is not rotated; a fresh state is written regardless.
                    bool replacementPending = InstallerPerformanceStorage.PrepareForNewTransaction(new[]
                    {
                        LogFileName,
                        PreviousLogFileName,
                        StateFileName,
                        StateFileName + ".tmp"
                    });
                    if (!replacementPending)
                    {
                        InstallerPerformanceState existingState = ReadState();
                        if (MatchesTransaction(existingState, normalizedTransactionId, normalizedVersion, normalizedInstallKind, normalizedScope))
                        {
                            cachedState = existingState;
                            stateLoaded = true;
                            return;
                        }
                        RotateLogIfNeeded();
                    }
                    var state = new InstallerPerformanceState
                    {
                        schemaVersion = SchemaVersion,
                        transactionId = normalizedTransactionId,
                        version = normalizedVersion,
                        installKind = normalizedInstallKind,
                        scope = normalizedScope,
                        startedAtUtcTicks = DateTime.UtcNow.Ticks
                    };
                    WriteState(state);
                    cachedState = state;
                    stateLoaded = true;
                    Append(new InstallerPerformanceEntry
                    {
                        transactionId = state.transactionId,
                        stage = "installer_transaction",
                        phase = "begin",
                        outcome = "unknown",
                        context = "nsis",
                        version = state.version,
                        installKind = state.installKind,
                        scope = state.scope
                    });
                });
            }
            catch (Exception)
            {
                // 性能记录不能取消安装或阻止清理。
            }
        }

        /// <summary>
        /// Logs one "event" entry with no duration. The state lookup and the append take the lock
        /// separately, so the entry is still attempted when the lookup could not lock; it is then
        /// tagged "none".
        /// </summary>
        public static void RecordOutcome(
            string stage,
            string context,
            string outcome,
            long? nativeCode = null,
            int? processId = null,
            long? processStartedAtUtcTicks = null)
        {
            InstallerPerformanceState state = null;
            try
            {
                WithLock(delegate
                {
                    state = ResolveState();
                });
            }
            catch (Exception)
            {
                // 归属状态只用于遥测；读取失败不能成为安装阻塞原因。
            }
            AppendBestEffort(new InstallerPerformanceEntry
            {
                transactionId = state == null ? "none" : state.transactionId,
                stage = SanitizeToken(stage),
                phase = "event",
                outcome = SanitizeToken(outcome),
                nativeCode = nativeCode,
                processId = processId,
                processStartedAtUtcTicks = processStartedAtUtcTicks,
                context = SanitizeToken(context),
                version = state == null ? "none" : state.version,
                installKind = state == null ? "none" : state.installKind,
                scope = state == null ? "none" : state.scope
            });
        }

        /// <summary>
        /// Negative durations are clamped to zero. The identity fields are passed through as given,
        /// and Append sanitizes them.
        /// </summary>
        internal static void CompleteMeasurement(
            string transactionId,
            string stage,
            string context,
            string version,
            string installKind,
            string scope,
            long durationMilliseconds,
            string outcome,
            int? result,
            long? nativeCode,
            long? bytes,
            int? files,
            int? directories,
            int? attempts)
        {
            AppendBestEffort(new InstallerPerformanceEntry
            {
                transactionId = transactionId,
                stage = stage,
                phase = "end",
                outcome = SanitizeToken(outcome),
                durationMilliseconds = Math.Max(0L, durationMilliseconds),
                result = result,
                nativeCode = nativeCode,
                bytes = bytes,
                files = files,
                directories = directories,
                attempts = attempts,
                context = context,
                version = version,
                installKind = installKind,
                scope = scope
            });
        }

        /// <summary>
        /// Uses the exception's HRESULT widened to long, so failure HRESULTs appear as negative
        /// numbers; null maps to 0.
        /// </summary>
        public static long ErrorCode(Exception error)
        {
            return error == null ? 0L : Marshal.GetHRForException(error);
        }

        internal static string ResolveRootDirectory()
        {
            return InstallerPerformanceStorage.ResolveRootDirectory();
        }

        private static void AppendBestEffort(InstallerPerformanceEntry entry)
        {
            try
            {
                WithLock(delegate
                {
                    Append(entry);
                });
            }
            catch (Exception)
            {
                // 性能记录失败不能成为安装阻塞原因。
            }
        }

        /// <summary>
        /// Every text field is sanitized and every missing number prints as "none", so no field can
        /// hold a tab or line break. Placeholder {17} (pid and start ticks, present only when
        /// processId is set) precedes {16}, the newline, so the optional fields stay on the same
        /// line.
        /// </summary>
        private static void Append(InstallerPerformanceEntry entry)
        {
            string root = ResolveRootDirectory();
            Directory.CreateDirectory(root);
            string line = string.Format(
                CultureInfo.InvariantCulture,
                "{0}\ttransaction={1}\tstage={2}\tphase={3}\toutcome={4}\tduration_ms={5}\tresult={6}"
                + "\tnative_code={7}\tbytes={8}\tfiles={9}\tdirectories={10}\tattempts={11}"
                + "\tcontext={12}\tversion={13}\tinstall_kind={14}\tscope={15}{17}{16}",
                DateTime.UtcNow.ToString("O"),
                SanitizeToken(entry.transactionId),
                SanitizeToken(entry.stage),
                SanitizeToken(entry.phase),
                SanitizeToken(entry.outcome),
                Numeric(entry.durationMilliseconds),
                Numeric(entry.result),
                Numeric(entry.nativeCode),
                Numeric(entry.bytes),
                Numeric(entry.files),
                Numeric(entry.directories),
                Numeric(entry.attempts),
                SanitizeToken(entry.context),
                SanitizeToken(entry.version),
                SanitizeToken(entry.installKind),
                SanitizeToken(entry.scope),
                Environment.NewLine,
                entry.processId.HasValue
                    ? "\tpid=" + Numeric(entry.processId)
                    + "\tprocess_started_at_utc_ticks=" + Numeric(entry.processStartedAtUtcTicks)
                    : string.Empty);
            string logPath = Path.Combine(root, LogFileName);
            // Append mode with read/write sharing lets readers keep the file open. The cap is
            // checked before writing, so the last accepted line can pass it: at 2,097,100 bytes a
            // 300-byte line still goes in, giving 2,097,400. Later entries are dropped until
            // StartTransaction rotates the file.
            using (var stream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                if (stream.Length >= MaximumLogBytes)
                {
                    return;
                }
                byte[] bytes = LogEncoding.GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private static InstallerPerformanceState ResolveState()
        {
            if (!stateLoaded)
            {
                cachedState = ReadState();
                stateLoaded = true;
            }
            return cachedState;
        }

        /// <summary>
        /// Returns null for a missing or unreadable file, JSON over the 65,536-character limit,
        /// another schema version, a blank transaction ID or a non-positive start time. Callers tag
        /// entries "none" in that case.
        /// </summary>
        private static InstallerPerformanceState ReadState()
        {
            string path = Path.Combine(ResolveRootDirectory(), StateFileName);
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                var serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = 64 * 1024;
                InstallerPerformanceState state = serializer.Deserialize<InstallerPerformanceState>(File.ReadAllText(path, Encoding.UTF8));
                if (state == null || state.schemaVersion != SchemaVersion
                    || string.IsNullOrWhiteSpace(state.transactionId) || state.startedAtUtcTicks <= 0)
                {
                    return null;
                }
                return state;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The JSON goes to a .tmp sibling that then replaces or is moved onto the state file, so
        /// the file is swapped in whole. The .tmp name is also listed for PrepareForNewTransaction.
        /// </summary>
        private static void WriteState(InstallerPerformanceState state)
        {
            string root = ResolveRootDirectory();
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, StateFileName);
            string temporaryPath = path + ".tmp";
            string json = new JavaScriptSerializer().Serialize(state) + Environment.NewLine;
            File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Replace(temporaryPath, path, null, true);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }

        /// <summary>
        /// Compares already-sanitized values ordinally; a null state never matches.
        /// </summary>
        private static bool MatchesTransaction(
            InstallerPerformanceState state,
            string transactionId,
            string version,
            string installKind,
            string scope)
        {
            return state != null
                && string.Equals(state.transactionId, transactionId, StringComparison.Ordinal)
                && string.Equals(state.version, version, StringComparison.Ordinal)
                && string.Equals(state.installKind, installKind, StringComparison.Ordinal)
                && string.Equals(state.scope, scope, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only one older generation is kept: a full log replaces any previous log, and a log under
        /// the cap is left alone.
        /// </summary>
        private static void RotateLogIfNeeded()
        {
            string root = ResolveRootDirectory();
            Directory.CreateDirectory(root);
            string logPath = Path.Combine(root, LogFileName);
            if (!File.Exists(logPath) || new FileInfo(logPath).Length < MaximumLogBytes)
            {
                return;
            }
            string previousPath = Path.Combine(root, PreviousLogFileName);
            if (File.Exists(previousPath))
            {
                File.Delete(previousPath);
            }
            File.Move(logPath, previousPath);
        }

        /// <summary>
        /// Tries the mutex once with a zero timeout; if another holder has it, the action is
        /// skipped rather than waited for. AbandonedMutexException means the previous owner ended
        /// without releasing it. This thread then owns the mutex, so the action runs and finally
        /// releases it.
        /// </summary>
        private static void WithLock(Action action)
        {
            using (var mutex = new Mutex(false, MutexName))
            {
                bool locked = false;
                try
                {
                    try
                    {
                        locked = mutex.WaitOne(0);
                        if (locked)
                        {
                            action();
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        locked = true;
                        action();
                    }
                }
                finally
                {
                    if (locked)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// Invariant culture keeps numbers free of locale separators; null prints as "none".
        /// </summary>
        private static string Numeric(object value)
        {
            return value == null ? "none" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Also keeps '+' and treats whitespace-only input as empty. Example: "1.0.0+build 7"
        /// becomes "1.0.0+build7".
        /// </summary>
        private static string SanitizeToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "none";
            }
            var builder = new StringBuilder();
            foreach (char character in value)
            {
                if ((character >= 'a' && character <= 'z')
                    || (character >= 'A' && character <= 'Z')
                    || (character >= '0' && character <= '9')
                    || character == '.' || character == '-' || character == '_' || character == '+')
                {
                    builder.Append(character);
                }
            }
            return builder.Length == 0 ? "none" : builder.ToString();
        }
    }

    /// <summary>
    /// Times one stage from construction to the first Complete call and writes a single end entry;
    /// later Complete calls are ignored.
    /// </summary>
    internal sealed class InstallerPerformanceMeasurement
    {
        private readonly System.Diagnostics.Stopwatch stopwatch;
        private readonly string transactionId;
        private readonly string stage;
        private readonly string context;
        private readonly string version;
        private readonly string installKind;
        private readonly string scope;
        private bool completed;

        internal InstallerPerformanceMeasurement(
            string performanceTransactionId,
            string performanceStage,
            string performanceContext,
            string installerVersion,
            string installerKind,
            string installerScope)
        {
            transactionId = performanceTransactionId;
            stage = performanceStage;
            context = performanceContext;
            version = installerVersion;
            installKind = installerKind;
            scope = installerScope;
            stopwatch = System.Diagnostics.Stopwatch.StartNew();
        }

        public void Complete(
            string outcome,
            int? result = null,
            long? nativeCode = null,
            long? bytes = null,
            int? files = null,
            int? directories = null,
            int? attempts = null)
        {
            if (completed)
            {
                return;
            }
            completed = true;
            stopwatch.Stop();
            InstallerPerformanceLog.CompleteMeasurement(
                transactionId,
                stage,
                context,
                version,
                installKind,
                scope,
                stopwatch.ElapsedMilliseconds,
                outcome,
                result,
                nativeCode,
                bytes,
                files,
                directories,
                attempts);
        }
    }

    /// <summary>
    /// Property names double as the JSON keys of the state file, which ReadState reads back by the
    /// same names.
    /// </summary>
    internal sealed class InstallerPerformanceState
    {
        public int schemaVersion { get; set; }
        public string transactionId { get; set; }
        public string version { get; set; }
        public string installKind { get; set; }
        public string scope { get; set; }
        public long startedAtUtcTicks { get; set; }
    }

    /// <summary>
    /// Holds one log line's fields. Null numbers print as "none", and the pid pair is written only
    /// when processId has a value.
    /// </summary>
    internal sealed class InstallerPerformanceEntry
    {
        public string transactionId;
        public string stage;
        public string phase;
        public string outcome;
        public long? durationMilliseconds;
        public int? result;
        public long? nativeCode;
        public int? processId;
        public long? processStartedAtUtcTicks;
        public long? bytes;
        public int? files;
        public int? directories;
        public int? attempts;
        public string context;
        public string version;
        public string installKind;
        public string scope;
    }
}
