/*
 * Writes installer timing and event lines to a tab-separated log, with a JSON state file that ties
 * lines to the current install transaction. The storage class chooses, once per process, a
 * machine-wide directory when the process is elevated (or elevation is unknown) and otherwise a
 * per-user one. StartTransaction writes or reuses the state. Begin writes a begin line and returns
 * a measurement whose Complete writes the matching end line with its elapsed time, and
 * RecordOutcome writes single event lines. File work runs under a named mutex taken without
 * waiting, and these entry points swallow its exceptions, so a busy lock or I/O error silently
 * drops a line instead of failing the installer.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Galrinor.Space.WindowsInstaller
{
    /// <summary>
    /// Carries a stage's transaction identity and a running stopwatch from Begin to Complete, so
    /// the end line repeats the values the begin line was written with.
    /// </summary>
    internal sealed class InstallerPerformanceMeasurement
    {
        private readonly Stopwatch stopwatch;
        private readonly String transactionId;
        private readonly String stage;
        private readonly String context;
        private readonly String version;
        private readonly String installKind;
        private readonly String scope;
        /// <summary>
        /// Makes Complete single-use: a second call returns before stopping the watch or writing
        /// another end line.
        /// </summary>
        private Boolean completed;

        internal InstallerPerformanceMeasurement(
            String performanceTransactionId, String performanceStage,
            String performanceContext, String installerVersion,
            String installerKind, String installerScope)
        {
            transactionId = performanceTransactionId;
            stage = performanceStage;
            context = performanceContext;
            version = installerVersion;
            installKind = installerKind;
            scope = installerScope;
            stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Stops the stopwatch and forwards its elapsed milliseconds with the caller's counters.
        /// Null counters are printed as none in the log.
        /// </summary>
        public void Complete(String outcome, Int32? result, Int64? nativeCode,
            Int64? bytes, Int32? files, Int32? directories, Int32? attempts)
        {
            if (completed)
            {
                return;
            }
            completed = true;
            stopwatch.Stop();
            InstallerPerformanceLog.CompleteMeasurement(
                transactionId, stage, context, version, installKind, scope,
                stopwatch.ElapsedMilliseconds, outcome, result, nativeCode, bytes,
                files, directories, attempts);
        }
    }

    /// <summary>
    /// Persisted as the JSON state file by JavaScriptSerializer, which maps these property names to
    /// JSON keys as written. ReadState accepts it only with schemaVersion 1, a non-blank
    /// transactionId and startedAtUtcTicks above zero.
    /// </summary>
    internal sealed class InstallerPerformanceState
    {
        public Int32 schemaVersion { get; set; }
        public String transactionId { get; set; }
        public String version { get; set; }
        public String installKind { get; set; }
        public String scope { get; set; }
        public Int64 startedAtUtcTicks { get; set; }
    }

    /// <summary>
    /// One log line's worth of data. Every text field is passed through SanitizeToken and every
    /// nullable number through Numeric when Append formats it, so null prints as none.
    /// </summary>
    internal sealed class InstallerPerformanceEntry
    {
        public String transactionId;
        public String stage;
        public String phase;
        public String outcome;
        public Int64? durationMilliseconds;
        public Int32? result;
        public Int64? nativeCode;
        public Int32? processId;
        public Int64? processStartedAtUtcTicks;
        public Int64? bytes;
        public Int32? files;
        public Int32? directories;
        public Int32? attempts;
        public String context;
        public String version;
        public String installKind;
        public String scope;
    }

    internal static class InstallerPerformanceStorage
    {
        private static readonly Object SyncRoot = new Object();
        /// <summary>
        /// Double-checked cache: it is written last in EnsureResolved, after the two flags, so a
        /// thread that reads it as non-null through this volatile field also sees the flags already
        /// set.
        /// </summary>
        private static volatile String cachedRootDirectory;
        /// <summary>
        /// Remembers the elevation result even when the shared directory failed and the per-user
        /// one was chosen; it is then paired with cachedResetRequired false.
        /// </summary>
        private static Boolean cachedElevated;
        /// <summary>
        /// True only when EnsureDirectory had to rewrite the shared directory's access control in
        /// this process. The first PrepareForNewTransaction consumes it.
        /// </summary>
        private static Boolean cachedResetRequired;

        public static String ResolveRootDirectory()
        {
            EnsureResolved();
            return cachedRootDirectory;
        }

        /// <summary>
        /// Deletes the named files from the root at most once per process, and only after the
        /// shared directory's permissions were just rewritten. Files written under the old
        /// permissions are thus not carried into a new transaction. Returns true only when that
        /// deletion ran, so StartTransaction knows to skip reading old state and rotating.
        /// </summary>
        public static Boolean PrepareForNewTransaction(params String[] fileNames)
        {
            EnsureResolved();
            if (!cachedElevated || !cachedResetRequired)
            {
                return false;
            }
            foreach (String fileName in fileNames)
            {
                String path = Path.Combine(cachedRootDirectory, fileName);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            cachedResetRequired = false;
            return true;
        }

        /// <summary>
        /// The lock-free check serves the common cached case; the second check inside the lock
        /// stops two threads from both resolving. A failure preparing the shared directory is
        /// swallowed and falls back to the per-user directory. A failure on the per-user directory
        /// propagates to the caller.
        /// </summary>
        private static void EnsureResolved()
        {
            if (cachedRootDirectory != null)
            {
                return;
            }
            lock (SyncRoot)
            {
                if (cachedRootDirectory != null)
                {
                    return;
                }
                Boolean elevated = IsElevatedOrUnknown();
                if (elevated)
                {
                    String sharedRoot = SharedRootDirectory();
                    try
                    {
                        Boolean reset = EnsureDirectory(sharedRoot, true);
                        cachedElevated = true;
                        cachedResetRequired = reset;
                        cachedRootDirectory = sharedRoot;
                        return;
                    }
                    catch (Exception)
                    {
                    }
                }
                String userRoot = UserRootDirectory();
                EnsureDirectory(userRoot, false);
                cachedElevated = elevated;
                cachedResetRequired = false;
                cachedRootDirectory = userRoot;
            }
        }

        private static String SharedRootDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Galrinor CN Installer Diagnostics");
        }

        private static String UserRootDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Galrinor CN", "Galrinor CN Installer");
        }

        private static Boolean IsElevatedOrUnknown()
        {
            try
            {
                return WindowsProcessSecurity.IsCurrentProcessElevated();
            }
            catch (Exception)
            {
                // Treating an unknown elevation state as elevated means the shared directory is
                // still tried; if creating or securing it fails, the per-user path is used anyway.
                return true;
            }
        }

        /// <summary>
        /// Creates the directory and refreshes its attributes so a reparse point created or already
        /// present is detected before any use. For the per-user directory it stops there and
        /// returns false. For the shared one it returns false when the current permissions already
        /// match. Otherwise it replaces them with a protected DACL that drops inherited entries:
        /// owner Administrators, full control for Administrators and SYSTEM, read and execute for
        /// Users, all inherited by subfolders and files. It then returns true to signal that
        /// existing files should be reset.
        /// </summary>
        private static Boolean EnsureDirectory(String path, Boolean elevated)
        {
            Directory.CreateDirectory(path);
            DirectoryInfo directory = new DirectoryInfo(path);
            directory.Refresh();
            if (!directory.Exists || (directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("安装性能日志目录不能是重解析点。");
            }
            if (!elevated)
            {
                return false;
            }
            System.Security.Principal.SecurityIdentifier administrators =
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
            System.Security.Principal.SecurityIdentifier localSystem =
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
            System.Security.Principal.SecurityIdentifier users =
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
            if (HasExpectedSecurity(path, administrators, localSystem, users))
            {
                return false;
            }
            System.Security.AccessControl.DirectorySecurity security =
                new System.Security.AccessControl.DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(administrators);
            AddRule(security, administrators, System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                    System.Security.AccessControl.InheritanceFlags.ObjectInherit);
            AddRule(security, localSystem, System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                    System.Security.AccessControl.InheritanceFlags.ObjectInherit);
            AddRule(security, users, System.Security.AccessControl.FileSystemRights.ReadAndExecute,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                    System.Security.AccessControl.InheritanceFlags.ObjectInherit);
            Directory.SetAccessControl(path, security);
            return true;
        }

        /// <summary>
        /// Accepts the directory only when Administrators owns it and its rules are protected from
        /// inheritance. Only explicit rules are examined; any deny rule or rule whose identity is
        /// not a SID fails. Administrators and SYSTEM each need a full-control rule, and Users need
        /// read and execute with no mutating rights. Any other identity may appear only without
        /// mutating rights. Every exception counts as a mismatch, which makes the caller rewrite
        /// the permissions.
        /// </summary>
        private static Boolean HasExpectedSecurity(String path,
            System.Security.Principal.SecurityIdentifier administrators,
            System.Security.Principal.SecurityIdentifier localSystem,
            System.Security.Principal.SecurityIdentifier users)
        {
            try
            {
                System.Security.AccessControl.DirectorySecurity security =
                    Directory.GetAccessControl(path,
                        System.Security.AccessControl.AccessControlSections.Access |
                        System.Security.AccessControl.AccessControlSections.Owner);
                System.Security.Principal.SecurityIdentifier owner =
                    security.GetOwner(typeof(System.Security.Principal.SecurityIdentifier))
                        as System.Security.Principal.SecurityIdentifier;
                if (!administrators.Equals(owner) || !security.AreAccessRulesProtected)
                {
                    return false;
                }
                Boolean administratorsAllowed = false;
                Boolean localSystemAllowed = false;
                Boolean usersReadOnly = false;
                System.Security.AccessControl.AuthorizationRuleCollection rules
                    = security.GetAccessRules(true, false,
                        typeof(System.Security.Principal.SecurityIdentifier));
                foreach (System.Security.AccessControl.AuthorizationRule authorizationRule in rules)
                {
                    System.Security.AccessControl.FileSystemAccessRule rule =
                        authorizationRule as System.Security.AccessControl.FileSystemAccessRule;
                    System.Security.Principal.SecurityIdentifier identity = rule == null
                        ? null
                        : rule.IdentityReference as System.Security.Principal.SecurityIdentifier;
                    if (rule == null || identity == null
                        || rule.AccessControlType != System.Security.AccessControl.AccessControlType.Allow)
                    {
                        return false;
                    }
                    if (administrators.Equals(identity))
                    {
                        administratorsAllowed = administratorsAllowed
                            || HasRights(rule, System.Security.AccessControl.FileSystemRights.FullControl);
                    }
                    else if (localSystem.Equals(identity))
                    {
                        localSystemAllowed = localSystemAllowed
                            || HasRights(rule, System.Security.AccessControl.FileSystemRights.FullControl);
                    }
                    else if (users.Equals(identity))
                    {
                        if (HasMutatingRights(rule))
                        {
                            return false;
                        }
                        usersReadOnly = usersReadOnly
                            || HasRights(rule, System.Security.AccessControl.FileSystemRights.ReadAndExecute);
                    }
                    else if (HasMutatingRights(rule))
                    {
                        return false;
                    }
                }
                return administratorsAllowed && localSystemAllowed && usersReadOnly;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Requires every requested bit. For example, a rule granting only ReadAndExecute fails a
        /// FullControl test because the write and permission bits are missing.
        /// </summary>
        private static Boolean HasRights(
            System.Security.AccessControl.FileSystemAccessRule rule,
            System.Security.AccessControl.FileSystemRights rights)
        {
            return (rule.FileSystemRights & rights) == rights;
        }

        /// <summary>
        /// A single bit from this set is enough for a rule to count as able to change or delete
        /// content or permissions.
        /// </summary>
        private static Boolean HasMutatingRights(System.Security.AccessControl.FileSystemAccessRule rule)
        {
            const System.Security.AccessControl.FileSystemRights mutatingRights =
                System.Security.AccessControl.FileSystemRights.WriteData |
                System.Security.AccessControl.FileSystemRights.AppendData |
                System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes |
                System.Security.AccessControl.FileSystemRights.DeleteSubdirectoriesAndFiles |
                System.Security.AccessControl.FileSystemRights.WriteAttributes |
                System.Security.AccessControl.FileSystemRights.Delete |
                System.Security.AccessControl.FileSystemRights.ChangePermissions |
                System.Security.AccessControl.FileSystemRights.TakeOwnership;
            return (rule.FileSystemRights & mutatingRights) != 0;
        }

        private static void AddRule(System.Security.AccessControl.DirectorySecurity security,
            System.Security.Principal.SecurityIdentifier identity,
            System.Security.AccessControl.FileSystemRights rights,
            System.Security.AccessControl.InheritanceFlags inheritanceFlags)
        {
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                identity, rights, inheritanceFlags, System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
        }
    }

    internal static class InstallerPerformanceLog
    {
        private const Int32 SchemaVersion = 1;
        /// <summary>
        /// 2 MiB, 2097152 bytes. Append stops writing once the log reaches this size, and
        /// StartTransaction rotates the log at that size.
        /// </summary>
        private const Int64 MaximumLogBytes = 2L * 1024L * 1024L;
        private const String LogFileName = "installer-performance.log";
        private const String PreviousLogFileName = "installer-performance.previous.log";
        private const String StateFileName = "installer-performance-state.json";
        /// <summary>
        /// The Local prefix places the mutex in the session namespace, so it serializes processes
        /// in the same session. Because a mutex is thread-owned, it also serializes threads within
        /// one process.
        /// </summary>
        private const String MutexName = @"Local\GalrinorSpaceWindowsInstallerPerformanceLog";
        private static readonly Encoding LogEncoding = new UTF8Encoding(false);
        /// <summary>
        /// The state cached for the process, loaded lazily by ResolveState and replaced by
        /// StartTransaction. It is only touched inside WithLock callbacks.
        /// </summary>
        private static InstallerPerformanceState cachedState;
        private static Boolean stateLoaded;

        /// <summary>
        /// When the lock is busy or the write fails, state stays null and the measurement carries
        /// none for the transaction fields. A measurement is still returned, so its Complete can
        /// write an end line later if the lock is free then.
        /// </summary>
        public static InstallerPerformanceMeasurement Begin(String stage, String context)
        {
            String normalizedStage = SanitizeToken(stage);
            String normalizedContext = SanitizeToken(context);
            InstallerPerformanceState state = null;
            try
            {
                WithLock(delegate()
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
            }
            // The transaction id is cleaned here; the other fields are cleaned later by Append.
            String transactionId = state == null ? "none" : SanitizeToken(state.transactionId);
            return new InstallerPerformanceMeasurement(
                transactionId, normalizedStage, normalizedContext,
                state == null ? "none" : state.version,
                state == null ? "none" : state.installKind,
                state == null ? "none" : state.scope);
        }

        /// <summary>
        /// Inside one lock, the order is as follows. A pending permission reset deletes all four
        /// files and skips the next two steps. Otherwise an existing state with the same four
        /// cleaned values is reused, and the call returns without a new begin line, so a repeated
        /// call for the same install does not restart it. A different transaction first rotates an
        /// oversized log. Finally the new state is written, cached, and announced with an
        /// installer_transaction begin line.
        /// </summary>
        public static void StartTransaction(String transactionId, String version,
            String installKind, String scope)
        {
            String normalizedTransactionId = SanitizeToken(transactionId);
            String normalizedVersion = SanitizeToken(version);
            String normalizedInstallKind = SanitizeToken(installKind);
            String normalizedScope = SanitizeToken(scope);
            try
            {
                WithLock(delegate()
                {
                    Boolean resetConsumed = InstallerPerformanceStorage.PrepareForNewTransaction(
                        LogFileName, PreviousLogFileName, StateFileName,
                        StateFileName + ".tmp");
                    if (!resetConsumed)
                    {
                        InstallerPerformanceState existingState = ReadState();
                        if (MatchesTransaction(existingState, normalizedTransactionId,
                                normalizedVersion, normalizedInstallKind, normalizedScope))
                        {
                            cachedState = existingState;
                            stateLoaded = true;
                            return;
                        }
                        RotateLogIfNeeded();
                    }
                    // startedAtUtcTicks is taken from UtcNow, which is always positive, so
                    // ReadState's ticks check accepts the file written here.
                    DateTime now = DateTime.UtcNow;
                    InstallerPerformanceState state = new InstallerPerformanceState
                    {
                        schemaVersion = SchemaVersion,
                        transactionId = normalizedTransactionId,
                        version = normalizedVersion,
                        installKind = normalizedInstallKind,
                        scope = normalizedScope,
                        startedAtUtcTicks = now.Ticks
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
            }
        }

        /// <summary>
        /// State is resolved under one lock acquisition and the line is appended under a second
        /// one. If the first attempt cannot get the lock, the event is still written, with none for
        /// the transaction fields. processId and processStartedAtUtcTicks are added to the line
        /// only when processId is non-null.
        /// </summary>
        public static void RecordOutcome(String stage, String context, String outcome,
            Int64? nativeCode, Int32? processId = null,
            Int64? processStartedAtUtcTicks = null)
        {
            InstallerPerformanceState state = null;
            try
            {
                WithLock(delegate()
                {
                    state = ResolveState();
                });
            }
            catch (Exception)
            {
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

        internal static void CompleteMeasurement(String transactionId, String stage,
            String context, String version, String installKind, String scope,
            Int64 durationMilliseconds, String outcome, Int32? result,
            Int64? nativeCode, Int64? bytes, Int32? files, Int32? directories,
            Int32? attempts)
        {
            // The duration is clamped at zero. Stage, context and the transaction fields come from
            // the measurement, which set them from cleaned or state-derived values, and Append
            // cleans them again.
            AppendBestEffort(new InstallerPerformanceEntry
            {
                transactionId = transactionId,
                stage = stage,
                phase = "end",
                outcome = SanitizeToken(outcome),
                durationMilliseconds = Math.Max(0, durationMilliseconds),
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
        /// Null maps to 0. Otherwise the exception's HRESULT, an Int32, is widened to Int64, so
        /// failure codes keep their negative sign.
        /// </summary>
        public static Int64 ErrorCode(Exception error)
        {
            if (error == null)
            {
                return 0;
            }
            return Marshal.GetHRForException(error);
        }

        internal static String ResolveRootDirectory()
        {
            return InstallerPerformanceStorage.ResolveRootDirectory();
        }

        private static void AppendBestEffort(InstallerPerformanceEntry entry)
        {
            try
            {
                WithLock(delegate()
                {
                    Append(entry);
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the line as an ISO 8601 UTC timestamp followed by tab-separated key=value fields.
        /// Placeholder 17, the optional pid suffix, comes before 16, the newline, so the pid fields
        /// stay on the same line. The size check runs before writing, so a log just under 2 MiB can
        /// grow past it by one line. Once it is at or above the limit, lines are dropped until
        /// StartTransaction rotates the file.
        /// </summary>
        private static void Append(InstallerPerformanceEntry entry)
        {
            String root = ResolveRootDirectory();
            Directory.CreateDirectory(root);
            String line = String.Format(CultureInfo.InvariantCulture,
                "{0}\ttransaction={1}\tstage={2}\tphase={3}\toutcome={4}\t" +
                "duration_ms={5}\tresult={6}\tnative_code={7}\tbytes={8}\t" +
                "files={9}\tdirectories={10}\tattempts={11}\tcontext={12}\t" +
                "version={13}\tinstall_kind={14}\tscope={15}{17}{16}",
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
                entry.processId == null
                    ? String.Empty
                    : "\tpid=" + Numeric(entry.processId) + "\tprocess_started_at_utc_ticks="
                        + Numeric(entry.processStartedAtUtcTicks));
            String logPath = Path.Combine(root, LogFileName);
            using (FileStream stream = new FileStream(logPath, FileMode.Append,
                FileAccess.Write, FileShare.ReadWrite))
            {
                if (stream.Length >= MaximumLogBytes)
                {
                    return;
                }
                Byte[] bytes = LogEncoding.GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// A missing or invalid state file yields null, and that null is cached too. Later calls
        /// stay at none until StartTransaction sets a state, even if another process writes the
        /// file meanwhile.
        /// </summary>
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
        /// Returns null for a missing file, unreadable or malformed JSON, text longer than 65536
        /// characters, another schema version, a blank transaction id or non-positive start ticks.
        /// Callers only ever see a usable state or null.
        /// </summary>
        private static InstallerPerformanceState ReadState()
        {
            String path = Path.Combine(ResolveRootDirectory(), StateFileName);
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = 65536;
                InstallerPerformanceState state = serializer.Deserialize<InstallerPerformanceState>(
                    File.ReadAllText(path, Encoding.UTF8));
                if (state == null || state.schemaVersion != SchemaVersion
                    || String.IsNullOrWhiteSpace(state.transactionId)
                    || state.startedAtUtcTicks <= 0)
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
        /// Writes the whole JSON to a .tmp sibling first, then swaps it in with File.Replace (no
        /// backup file) or File.Move when no state exists yet. A reader therefore finds either the
        /// old file or the complete new one. WriteAllText overwrites a leftover .tmp from an
        /// earlier failed attempt.
        /// </summary>
        private static void WriteState(InstallerPerformanceState state)
        {
            String root = ResolveRootDirectory();
            Directory.CreateDirectory(root);
            String path = Path.Combine(root, StateFileName);
            String temporaryPath = path + ".tmp";
            String encoded = new JavaScriptSerializer().Serialize(state) + Environment.NewLine;
            File.WriteAllText(temporaryPath, encoded, new UTF8Encoding(false));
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
        /// Ordinal comparison of all four cleaned values; a null state never matches, so a missing
        /// file always starts a new transaction.
        /// </summary>
        private static Boolean MatchesTransaction(InstallerPerformanceState state,
            String transactionId, String version, String installKind, String scope)
        {
            return state != null
                && String.Equals(state.transactionId, transactionId, StringComparison.Ordinal)
                && String.Equals(state.version, version, StringComparison.Ordinal)
                && String.Equals(state.installKind, installKind, StringComparison.Ordinal)
                && String.Equals(state.scope, scope, StringComparison.Ordinal);
        }

        /// <summary>
        /// Rotates only when the log has reached 2 MiB. It keeps a single previous generation,
        /// deleting the older one because File.Move will not overwrite an existing target.
        /// </summary>
        private static void RotateLogIfNeeded()
        {
            String root = ResolveRootDirectory();
            Directory.CreateDirectory(root);
            String logPath = Path.Combine(root, LogFileName);
            if (!File.Exists(logPath) || new FileInfo(logPath).Length < MaximumLogBytes)
            {
                return;
            }
            String previousPath = Path.Combine(root, PreviousLogFileName);
            if (File.Exists(previousPath))
            {
                File.Delete(previousPath);
            }
            File.Move(logPath, previousPath);
        }

        /// <summary>
        /// WaitOne(0) does not wait. If another holder owns the mutex, the action is skipped and
        /// the method returns normally, so the caller writes nothing and sees no error. An
        /// AbandonedMutexException means ownership passed to this thread after the previous owner
        /// ended without releasing, so the action still runs. The mutex is released only when it
        /// was actually acquired.
        /// </summary>
        private static void WithLock(Action action)
        {
            using (Mutex mutex = new Mutex(false, MutexName))
            {
                Boolean acquired = false;
                try
                {
                    try
                    {
                        acquired = mutex.WaitOne(0);
                        if (!acquired)
                        {
                            return;
                        }
                        action();
                    }
                    catch (AbandonedMutexException)
                    {
                        acquired = true;
                        action();
                    }
                }
                finally
                {
                    if (acquired)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// Null becomes none. Other values use invariant formatting, so numbers never pick up
        /// culture-specific separators.
        /// </summary>
        private static String Numeric(Object value)
        {
            if (value == null)
            {
                return "none";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps only ASCII letters, digits and the characters . - _ +, so tabs, newlines and
        /// equals signs can never break the key=value line format. For example, "per user" becomes
        /// "peruser", while a blank string or one with no allowed characters becomes none.
        /// </summary>
        private static String SanitizeToken(String value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return "none";
            }
            StringBuilder result = new StringBuilder();
            foreach (Char character in value)
            {
                if ((character >= 'a' && character <= 'z')
                    || (character >= 'A' && character <= 'Z')
                    || (character >= '0' && character <= '9')
                    || character == '.' || character == '-'
                    || character == '_' || character == '+')
                {
                    result.Append(character);
                }
            }
            return result.Length == 0 ? "none" : result.ToString();
        }
    }
}
