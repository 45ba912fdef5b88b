/*
 * Drives a user-level NSIS update transaction around the launcher's state.ini in three steps.
 * Begin snapshots the current state into a new context JSON file with a fresh transaction id, plus
 * a file hash when it had to recover a missing, corrupt or orphaned state. Replacing writes a gate
 * state computed from that snapshot before files change. Installed writes the committed idle entry
 * to install.ini and, in most cases, to state.ini. Each step holds the state write lock, rechecks
 * that the stored state equals the snapshot or the gate, refuses system NSIS transactions, and is
 * retried on IO or access errors for up to two seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Galrinor.Space.WindowsLauncher;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class UserUpdateState
    {
        /// <summary>
        /// Serialized as the context JSON file. RepairStateHash is set only when Begin recovered a
        /// state, and switches the later steps into repair mode.
        /// </summary>
        internal sealed class Context
        {
            public string Version { get; set; }
            public string TransactionId { get; set; }
            public Dictionary<string, string> State { get; set; }
            public string RepairStateHash { get; set; }
        }

        internal static string StatePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"Galrinor CN\Galrinor CN Launcher\state.ini");
            }
        }

        /// <summary>
        /// Expects exactly eight arguments: arguments[0] is not inspected, [1] is the verb and [2]
        /// to [7] are the three option pairs. An example is "x begin --context c.json
        /// --target-version 1.2 --install-directory D". The target version must equal the
        /// manifest's installerVersion. Any exception is logged and returns HealthCheckFailed.
        /// </summary>
        public static int Run(string[] arguments)
        {
            try
            {
                if (arguments.Length != 8
                    || arguments[2] != "--context"
                    || arguments[4] != "--target-version"
                    || arguments[6] != "--install-directory"
                    || (arguments[1] != "begin"
                        && arguments[1] != "begin-manual"
                        && arguments[1] != "installed"
                        && arguments[1] != "replacing"))
                {
                    throw new InvalidDataException("User 更新状态参数无效。");
                }
                if (!WindowsProcessSecurity.IsElevationCompatibleWithInteractiveUser())
                {
                    throw new UnauthorizedAccessException("User 更新不能跨账户写入状态。");
                }
                InstallerManifest manifest = InstallerManifest.Load();
                if (arguments[5] != manifest.installerVersion)
                {
                    throw new InvalidDataException("User 更新版本不匹配。");
                }
                if (arguments[1] == "replacing")
                {
                    Replacing(StatePath, arguments[3], arguments[5], arguments[7]);
                }
                else if (arguments[1] != "installed")
                {
                    Begin(StatePath, arguments[3], arguments[5], arguments[1] == "begin-manual");
                }
                else
                {
                    // The repair check accepts a directory only if its install-type.json says
                    // "user", it passes the installation identity check, and its registered
                    // version equals the installer version.
                    Installed(StatePath, arguments[3], arguments[5], arguments[7], directory =>
                    {
                        Dictionary<string, string> installType = new JavaScriptSerializer()
                            .Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(
                                directory, "resources", "install-type.json")));
                        return installType != null
                            && Get(installType, "installType") == "user"
                            && WindowsIdeIdentity.IsSafeExistingGalrinorInstallation(
                                directory, Path.Combine(directory, "Uninstall Galrinor CN.exe"), manifest)
                            && GalrinorInstallationRegistration
                                .HasExpectedGalrinorVersion(directory, manifest.installerVersion);
                    });
                }
                return 0;
            }
            catch (Exception error)
            {
                InstallerPerformanceLog.Begin("user_update_state", "failed")
                    .Complete("failure", InstallerExitCodes.HealthCheckFailed, InstallerPerformanceLog.ErrorCode(error));
                return InstallerExitCodes.HealthCheckFailed;
            }
        }

        /// <summary>
        /// The context file is opened with FileMode.CreateNew, so an existing file raises
        /// IOException. Retry keeps retrying that for two seconds before rethrowing.
        /// </summary>
        internal static void Begin(string path, string contextPath, string version, bool manual = false)
        {
            Retry(() =>
            {
                CheckPath(path);
                using (IDisposable __ = LauncherState.AcquireStateWriteLock(path))
                {
                    IDictionary<string, string> values = ReadStrict(path, true, manual);
                    // With manual false, ReadStrict already throws for an existing file that reads
                    // as empty, so this case only arises in manual mode.
                    bool recoveredMissing = values.Count == 0 && File.Exists(path);
                    try
                    {
                        Validate(values);
                    }
                    catch (InvalidDataException)
                    {
                        // Invalid state is tolerated only for a manual begin, where it becomes a
                        // recovery.
                        if (!manual)
                        {
                            throw;
                        }
                        recoveredMissing = true;
                    }
                    // A state flagged as a system NSIS update is never rebuilt by a recovery.
                    if (recoveredMissing && Get(values, "systemNsisUpdate") == "1")
                    {
                        throw new InvalidDataException("不能重建 System 更新事务。");
                    }
                    string status = Get(values, "status");
                    // "starting-*" always counts as busy. "applying" counts as busy for a manual
                    // begin or in fast mode. A non-manual begin therefore proceeds while an
                    // nsis-mode apply is recorded. A manual begin may take over a busy state that
                    // IsOrphaned confirms.
                    if (!recoveredMissing
                        && (status.StartsWith("starting-", StringComparison.Ordinal)
                            || (status == "applying" && (manual || Get(values, "applyMode") == "fast"))))
                    {
                        if (!manual || !IsOrphaned(values))
                        {
                            throw new InvalidDataException("另一更新仍在进行。");
                        }
                        recoveredMissing = true;
                    }
                    CheckPath(contextPath);
                    Context context = new Context
                    {
                        Version = version,
                        TransactionId = Guid.NewGuid().ToString("D"),
                        State = new Dictionary<string, string>(values)
                    };
                    if (recoveredMissing)
                    {
                        context.RepairStateHash = HashState(path);
                    }
                    using (FileStream stream = new FileStream(
                        contextPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        writer.Write(new JavaScriptSerializer().Serialize(context));
                    }
                }
            });
        }

        /// <summary>
        /// Treats each positive candidatePid or waitPid as a possible owner. A process that is
        /// missing, has exited, or started more than two seconds after its recorded start counts as
        /// gone, the last being a reused id. For example, applyStartedAt 10:00:00Z with a process
        /// started at 10:00:05Z is ignored. A live match, or any unexpected exception, returns
        /// false.
        /// </summary>
        private static bool IsOrphaned(IDictionary<string, string> values)
        {
            bool hasPid = false;
            foreach (string name in new[] { "candidatePid", "waitPid" })
            {
                int pid;
                if (!int.TryParse(Get(values, name), out pid) || pid <= 0)
                {
                    continue;
                }
                hasPid = true;
                try
                {
                    using (Process process = Process.GetProcessById(pid))
                    {
                        if (process.HasExited)
                        {
                            continue;
                        }
                        string startedText = Get(values, name == "candidatePid" ? "candidateProcessStartedAt" : "applyStartedAt");
                        DateTime startedAt;
                        if (DateTime.TryParse(startedText, CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out startedAt)
                            && process.StartTime.ToUniversalTime() > startedAt.ToUniversalTime().AddSeconds(2))
                        {
                            continue;
                        }
                        return false;
                    }
                }
                catch (ArgumentException) { continue; }
                catch (Exception) { return false; }
            }
            // Without usable process ids, the state counts as orphaned only if updatedAt parses
            // and is more than 15 minutes old.
            if (!hasPid)
            {
                DateTime updatedAt;
                return DateTime.TryParse(Get(values, "updatedAt"), out updatedAt)
                    && DateTime.UtcNow - updatedAt.ToUniversalTime() > TimeSpan.FromMinutes(15);
            }
            return true;
        }

        /// <summary>
        /// Builds the gate deterministically from the snapshot and directory, with blank values
        /// dropped and keys case-insensitive. Replacing and Installed can therefore recompute it
        /// and recognise a gate already written. Status becomes repair-required unless the snapshot
        /// was a non-repair nsis-mode apply.
        /// </summary>
        private static Dictionary<string, string> MutationGate(
            Context context, string directory)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in context.State)
            {
                if (!string.IsNullOrWhiteSpace(pair.Value)) { values[pair.Key] = pair.Value; }
            }
            values["appExecutable"] = ".galrinor-user-update-repair-required\\";
            values["installDir"] = directory;
            values["nsisMutationStarted"] = "1";
            values["userNsisTransaction"] = context.TransactionId;
            if (context.RepairStateHash != null || Get(values, "status") != "applying"
                || Get(values, "applyMode") != "nsis")
            {
                values["status"] = "repair-required";
            }
            return values;
        }

        internal static void Replacing(
            string path, string contextPath, string version, string installDirectory)
        {
            Context context = ReadContext(contextPath, version);
            string directory = WindowsIdeIdentity.NormalizeInstallDirectory(installDirectory);
            if (directory == null) { throw new InvalidDataException("User 安装目录无效。"); }
            Retry(() =>
            {
                using (IDisposable __ = LauncherState.AcquireStateWriteLock(path))
                {
                    IDictionary<string, string> current = ReadStrict(
                        path, true, context.RepairStateHash != null);
                    Dictionary<string, string> gated = MutationGate(context, directory);
                    // A gate that is already in place means an earlier attempt succeeded, so a
                    // retry returns without writing.
                    if (Equal(gated, current)) { return; }
                    // Otherwise the state must still equal the snapshot, and in repair mode its
                    // bytes must also hash to the recorded value.
                    if (!Equal(context.State, current) || (context.RepairStateHash != null
                        && HashState(path) != context.RepairStateHash))
                    {
                        throw new InvalidDataException("User 更新事务已变化。");
                    }
                    if (Get(current, "systemNsisUpdate") == "1")
                    {
                        throw new InvalidDataException("不能覆盖 System 更新事务。");
                    }
                    // For an nsis-mode apply, the recorded target version and install directory
                    // must match this call's arguments.
                    if (context.RepairStateHash == null && Get(current, "status") == "applying"
                        && Get(current, "applyMode") == "nsis")
                    {
                        if (Get(current, "targetVersion") != version
                            || !WindowsSystemNsisUpdate.SamePath(Get(current, "installDir"), directory))
                        {
                            throw new InvalidDataException("User 更新事务不匹配。");
                        }
                    }
                    WriteCommitted(path, gated);
                }
            });
        }

        /// <summary>
        /// Rejects a context with a different version, no state or a non-GUID transaction id. State
        /// is rebuilt with a case-insensitive comparer to match state reads. Non-repair snapshots
        /// are validated. Repair snapshots only need a 64-character uppercase hex hash, the format
        /// HashState produces.
        /// </summary>
        internal static Context ReadContext(string path, string version)
        {
            CheckPath(path);
            Context context = new JavaScriptSerializer()
                .Deserialize<Context>(File.ReadAllText(path));
            Guid transactionId;
            if (context == null || context.Version != version || context.State == null
                || !Guid.TryParse(context.TransactionId, out transactionId))
            {
                throw new InvalidDataException("更新快照无效。");
            }
            context.State = new Dictionary<string, string>(
                context.State, StringComparer.OrdinalIgnoreCase);
            if (context.RepairStateHash == null) { Validate(context.State); }
            else if (!Regex.IsMatch(context.RepairStateHash, "^[0-9A-F]{64}$"))
            {
                throw new InvalidDataException("修复快照无效。");
            }
            return context;
        }

        /// <summary>
        /// Repair mode requires authorizeRepair. With the default null, every repair attempt
        /// throws.
        /// </summary>
        internal static void Installed(
            string path, string contextPath, string version, string installDirectory,
            Func<string, bool> authorizeRepair = null)
        {
            string directory = WindowsIdeIdentity.NormalizeInstallDirectory(installDirectory);
            if (directory == null) { throw new InvalidDataException("User 安装目录无效。"); }
            Context context = ReadContext(contextPath, version);
            Dictionary<string, string> expected = context.State;
            bool repair = context.RepairStateHash != null;
            Retry(() =>
            {
                CheckPath(path);
                using (IDisposable __ = LauncherState.AcquireStateWriteLock(path))
                {
                    IDictionary<string, string> current = ReadStrict(path, true, repair);
                    bool sameAsGate = Equal(MutationGate(context, directory), current);
                    if (repair)
                    {
                        // In repair mode, the state must be either the gate or byte-identical to
                        // the recovered file, and the caller's callback must approve the
                        // directory.
                        if ((!sameAsGate && HashState(path) != context.RepairStateHash)
                            || authorizeRepair == null || !authorizeRepair(directory))
                        {
                            throw new InvalidDataException("损坏状态已变化或修复安装归属无法确认。");
                        }
                    }
                    // Outside the gate, the state must still equal the Begin snapshot.
                    if (!sameAsGate && !Equal(expected, current))
                    {
                        throw new InvalidDataException("User 更新事务已变化。");
                    }
                    if (Get(current, "systemNsisUpdate") == "1")
                    {
                        throw new InvalidDataException("不能覆盖 System 更新事务。");
                    }
                    Dictionary<string, string> committed = new Dictionary<string, string>
                    {
                        { "schemaVersion", "3" }, { "status", "idle" },
                        { "installDir", directory }, { "appExecutable", "Galrinor CN.exe" },
                        { "targetVersion", version }
                    };
                    // Values containing CR or LF are refused before anything is written.
                    foreach (string value in committed.Values)
                    {
                        if (value.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                        {
                            throw new InvalidDataException("安装入口字段无效。");
                        }
                    }
                    // For a non-repair nsis-mode apply, state.ini keeps its current content and
                    // only install.ini receives the committed entry.
                    bool appliedTransaction = !repair && Get(expected, "status") == "applying"
                        && Get(expected, "applyMode") == "nsis";
                    if (appliedTransaction)
                    {
                        if (Get(current, "targetVersion") != version
                            || !WindowsSystemNsisUpdate.SamePath(
                                Get(current, "installDir"), directory))
                        {
                            throw new InvalidDataException("User 更新事务不匹配。");
                        }
                    }
                    else if (!repair)
                    {
                        // Any other non-repair commit is refused while an apply or start is
                        // recorded in the current state.
                        string status = Get(current, "status");
                        if (status == "applying" || status.StartsWith("starting-", StringComparison.Ordinal))
                        {
                            throw new InvalidDataException("另一更新仍在进行。");
                        }
                    }
                    // install.ini is written next to state.ini, in the same directory.
                    WriteCommitted(Path.Combine(Path.GetDirectoryName(path), "install.ini"), committed);
                    if (!appliedTransaction) { WriteCommitted(path, committed); }
                }
            });
        }

        private static void WriteCommitted(string path, IDictionary<string, string> values)
        {
            CheckPath(path);
            KeyValueFile.WriteAtomically(path, values);
        }

        /// <summary>
        /// A missing file or directory yields an empty map when allowMissing is set. A failed read
        /// throws IOException, which Retry will retry. Unless allowInvalid is set, an empty result
        /// is an error and the values are validated.
        /// </summary>
        private static IDictionary<string, string> ReadStrict(
            string path, bool allowMissing, bool allowInvalid = false)
        {
            CheckPath(path);
            try
            {
                File.GetAttributes(path);
            }
            catch (FileNotFoundException)
            {
                if (allowMissing) { return new Dictionary<string, string>(); }
                throw;
            }
            catch (DirectoryNotFoundException)
            {
                if (allowMissing) { return new Dictionary<string, string>(); }
                throw;
            }
            bool failed;
            IDictionary<string, string> values = KeyValueFile.Read(path, out failed);
            if (failed || (!allowInvalid && values.Count == 0))
            {
                throw new IOException("User 更新状态读取失败。");
            }
            if (!allowInvalid) { Validate(values); }
            return values;
        }

        /// <summary>
        /// Produces 64 uppercase hex characters with the dashes removed, matching the pattern
        /// ReadContext accepts.
        /// </summary>
        private static string HashState(string path)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path)))
                    .Replace("-", "");
            }
        }

        /// <summary>
        /// An empty map passes. Otherwise status is required, and an nsis-mode apply also needs a
        /// target version, a normalizable install directory and a round-trip applyStartedAt
        /// timestamp.
        /// </summary>
        private static void Validate(IDictionary<string, string> values)
        {
            if (values.Count == 0) { return; }
            if (string.IsNullOrWhiteSpace(Get(values, "status")))
            {
                throw new InvalidDataException("User 更新状态不完整。");
            }
            if (Get(values, "status") == "applying" && Get(values, "applyMode") == "nsis")
            {
                DateTime startedAt;
                if (string.IsNullOrWhiteSpace(Get(values, "targetVersion"))
                    || WindowsIdeIdentity.NormalizeInstallDirectory(Get(values, "installDir")) == null
                    || !DateTime.TryParse(Get(values, "applyStartedAt"), CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out startedAt))
                {
                    throw new InvalidDataException("User 更新事务不完整。");
                }
            }
        }

        private static void CheckPath(string path)
        {
            for (string checkedPath = Path.GetFullPath(path); checkedPath != null;
                checkedPath = Path.GetDirectoryName(checkedPath))
            {
                try
                {
                    if ((File.GetAttributes(checkedPath) & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new IOException("User 更新状态路径不可用。");
                    }
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
        }

        /// <summary>
        /// A missing key reads as an empty string, so callers can compare values or call StartsWith
        /// without null checks.
        /// </summary>
        internal static string Get(IDictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : string.Empty;
        }

        /// <summary>
        /// Key lookup uses the comparer of the current map, so key case matters only if that map is
        /// case-sensitive.
        /// </summary>
        private static bool Equal(IDictionary<string, string> expected, IDictionary<string, string> current)
        {
            if (expected.Count != current.Count) { return false; }
            foreach (KeyValuePair<string, string> pair in expected)
            {
                if (Get(current, pair.Key) != pair.Value) { return false; }
            }
            return true;
        }

        /// <summary>
        /// IOException and UnauthorizedAccessException are retried every 100 ms until 2000 ms have
        /// passed; other exceptions are rethrown at once. The lock is taken inside the action, so
        /// each attempt reacquires it.
        /// </summary>
        private static void Retry(Action action)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                try { action(); return; }
                catch (Exception error)
                {
                    if (!(error is IOException || error is UnauthorizedAccessException) || watch.ElapsedMilliseconds >= 2000)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
        }
    }
}
