/*
 * Holds one snapshot of the launcher's key-value state file and produces modified copies of it for
 * each step of an update. Read parses a file, Merge combines a machine-wide (stable) snapshot with
 * a per-user one, and the Promote, Rollback, Record, Recover and Mark methods return new
 * instances, or null when their preconditions fail. Write persists a snapshot. A snapshot carries
 * a revision string of the raw values it came from, and Write re-reads the file under a
 * cross-process lock and refuses to overwrite it if that revision has changed. The lock is a
 * ticket protocol over files in a sibling '.writers' directory: stale tickets of exited processes
 * are removed, and each acquisition is bounded by a two-second budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Galrinor.Space.WindowsLauncher
{
    /// <summary>
    /// Stores the desired Launcher installation and validates launch permissions.
    /// </summary>
    internal sealed class LauncherState
    {
        /// <summary>
        /// A marker string whose only use in this class is the non-empty check in
        /// QueryLockOwner(string[]).
        /// </summary>
        internal const string LockOwnerQueryCapability =
            "GALRINOR_LAUNCHER_LOCK_OWNER_QUERY=1";
        /// <summary>
        /// Canonical text of the values this snapshot was read from (see StateRevision). Copies
        /// carry it forward, and Write compares it with a fresh read of the file before
        /// overwriting, then replaces it with the revision of what it wrote.
        /// </summary>
        private string expectedRevision;

        /// <summary>
        /// Bakery-algorithm mutual exclusion that uses files as the shared memory. A writer first
        /// announces itself with a '.choosing' file, then takes a numbered ticket one above every
        /// live ticket, and waits until no other writer is choosing or holds a smaller ticket, with
        /// ties broken by ordinal file name. Holding the lock means owning the ticket file, which
        /// Dispose deletes.
        /// </summary>
        private sealed class StateWriteLock : IDisposable
        {
            private readonly string directory;
            private string ownName;

            public StateWriteLock(string directory, Stopwatch watch)
            {
                this.directory = directory;
                // The PID plus a fresh GUID makes every file name unique, even for several locks
                // in one process; the PID also lets LiveWaiters detect files left behind by
                // processes that have exited.
                string owner = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "." +
                               Guid.NewGuid().ToString("D");
                ownName = owner + ".choosing";
                CheckLockBudget(watch);
                bool created = false;
                try
                {
                    // CreateNew fails rather than overwrite an existing name. The empty file's
                    // presence alone announces that this writer is choosing a ticket.
                    using (var choosing = new FileStream(
                               Path.Combine(directory, ownName),
                               FileMode.CreateNew,
                               FileAccess.Write))
                    {
                        // Only once the create has succeeded is there a file of ours for the catch
                        // block to remove.
                        created = true;
                    }
                    CheckLockBudget(watch);
                    // The ticket is one above the highest live ticket, starting at 1: with tickets
                    // 3 and 5 present it becomes 6, and with none it is 1. Choosing files parse
                    // with Ticket 0, so they raise it to at most 1.
                    long maximumTicket = 1;
                    foreach (var waiter in LiveWaiters(directory, watch))
                    {
                        CheckLockBudget(watch);
                        maximumTicket = Math.Max(maximumTicket, waiter.Ticket + 1);
                    }
                    var ticketName = maximumTicket.ToString(CultureInfo.InvariantCulture) + "." +
                                     owner + ".ticket";
                    CheckLockBudget(watch);
                    // Renaming the choosing file to the ticket file publishes the ticket and ends
                    // the choosing phase in a single rename.
                    File.Move(Path.Combine(directory, ownName), Path.Combine(directory, ticketName));
                    // ownName now names whichever file exists, so the catch block and Dispose
                    // delete the right one.
                    ownName = ticketName;
                    CheckLockBudget(watch);
                    while (true)
                    {
                        bool waitersRemain = false;
                        foreach (var waiter in LiveWaiters(directory, watch))
                        {
                            CheckLockBudget(watch);
                            // Our own ticket file appears in the listing and must not block us.
                            if (waiter.Name == ownName)
                            {
                                continue;
                            }
                            // A state writer must observe competitors that are choosing or
                            // already own a lexically-earlier ticket.
                            if (!waiter.Choosing &&
                                (waiter.Ticket > maximumTicket ||
                                 (waiter.Ticket == maximumTicket &&
                                  string.CompareOrdinal(waiter.Name, ownName) >= 0)))
                            {
                                continue;
                            }
                            // Example: while we hold ticket 4, we wait on a competitor that is
                            // still choosing, holds ticket 3, or holds ticket 4 with an ordinally
                            // smaller name; a competitor with ticket 5 is ignored.
                            waitersRemain = true;
                        }
                        CheckLockBudget(watch);
                        if (!waitersRemain)
                        {
                            break;
                        }
                        // Sleeps 25 ms between scans, shortened so the next budget check lands
                        // near the two-second limit. At 1990 ms elapsed it sleeps 10 ms; past 2000
                        // ms the value clamps to 1 and the next CheckLockBudget throws.
                        Thread.Sleep((int)Math.Max(
                            1,
                            Math.Min(25, 2000 - watch.ElapsedMilliseconds)));
                    }
                }
                catch
                {
                    // On timeout or I/O failure, our choosing or ticket file is removed so it
                    // cannot block other writers until this process exits, and the exception is
                    // rethrown.
                    if (created)
                    {
                        File.Delete(Path.Combine(directory, ownName));
                    }
                    throw;
                }
            }

            /// <summary>
            /// Removing the per-thread re-entry record and then the ticket file lets the next
            /// waiter's scan find no blocker.
            /// </summary>
            public void Dispose()
            {
                heldStateLocks.Remove(directory);
                File.Delete(Path.Combine(directory, ownName));
            }
        }

        /// <summary>
        /// Per-thread set of '.writers' directories whose lock this thread holds. Being
        /// ThreadStatic, it starts as null on each thread, hence the lazy creation in
        /// AcquireStateWriteLock.
        /// </summary>
        [ThreadStatic]
        private static HashSet<string> heldStateLocks;

        /// <summary>
        /// Returned for a re-entrant acquisition; disposing it leaves the outer lock held.
        /// </summary>
        private sealed class NestedStateWriteLock : IDisposable
        {
            public void Dispose()
            {
            }
        }

        public bool InstallationMismatch { get; private set; }
        public bool ReadFailed { get; private set; }
        public Exception ReadError { get; private set; }
        public string Status { get; private set; }
        public string InstallDirectory { get; private set; }
        public string ApplicationExecutable { get; private set; }
        public string PreviousExecutable { get; private set; }
        public string CandidateExecutable { get; private set; }
        public string ApplyToken { get; private set; }
        public string ApplyMode { get; private set; }
        public string LastResult { get; private set; }
        public int? WaitPid { get; private set; }
        public string TargetVersion { get; private set; }
        public string ReleaseId { get; private set; }
        public string ManifestSha256 { get; private set; }
        public int? CandidatePid { get; private set; }
        public DateTime? CandidateProcessStartedAtUtc { get; private set; }
        public DateTime? UpdatedAtUtc { get; private set; }
        public DateTime? ApplyStartedAtUtc { get; private set; }

        /// <summary>
        /// Builds an order-independent text of all the values, with keys sorted case-insensitively
        /// and lowercased. For example, {Status=healthy, installDir=D:\G} yields
        /// "installdir=D:\G\nstatus=healthy\n". Two revisions are equal only when the same keys
        /// carry exactly the same values.
        /// </summary>
        private static string StateRevision(IDictionary<string, string> values)
        {
            var builder = new StringBuilder();
            foreach (var pair in new SortedDictionary<string, string>(values, StringComparer.OrdinalIgnoreCase))
            {
                builder.Append(pair.Key.ToLowerInvariant()).Append('=').Append(pair.Value).Append('\n');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Entry point for a '--query-state-lock-owner &lt;pid&gt; &lt;unix-ms&gt;' command line.
        /// Both numbers must be plain positive digits, since NumberStyles.None rejects signs,
        /// spaces and separators; otherwise the method returns 63. The milliseconds are added to
        /// the Unix epoch in UTC and checked as if they were a lock file's write time.
        /// </summary>
        internal static int QueryLockOwner(string[] arguments)
        {
            int pid;
            long modifiedMilliseconds;
            if (arguments.Length != 3 ||
                arguments[0] != "--query-state-lock-owner" ||
                !int.TryParse(arguments[1], NumberStyles.None, CultureInfo.InvariantCulture, out pid) ||
                pid <= 0 ||
                !long.TryParse(arguments[2], NumberStyles.None, CultureInfo.InvariantCulture, out modifiedMilliseconds) ||
                modifiedMilliseconds <= 0 ||
                modifiedMilliseconds > 253402300799999L)
            {
                return 63;
            }
            if (LockOwnerQueryCapability.Length == 0)
            {
                return 63;
            }
            return QueryLockOwner(
                pid,
                new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                    .AddMilliseconds(modifiedMilliseconds));
        }

        private static int QueryLockOwner(int pid, DateTime modifiedAtUtc)
        {
            // Exit: 61 means the lock owner process has exited, or its PID now belongs
            // to a process started after the lock file was written.
            // 62 means the owner process is alive; 63 means the query failed.
            try
            {
                // GetProcessById throws ArgumentException when no process has that PID, and that
                // case is reported as exited.
                using (var process = Process.GetProcessById(pid))
                {
                    // StartTime is local time, so it is converted before comparing. A start time
                    // equal to the write time still counts as the owner.
                    return !process.HasExited && !(process.StartTime.ToUniversalTime() > modifiedAtUtc)
                        ? 62 : 61;
                }
            }
            catch (ArgumentException)
            {
                return 61;
            }
            catch
            {
                // Any other failure, such as being denied access to the process's start time,
                // yields 63. LiveWaiters treats 63 like a live owner and keeps the file.
                return 63;
            }
        }

        /// <summary>
        /// A shared two-second deadline for one acquisition, measured from AcquireStateWriteLock.
        /// It is checked between filesystem steps so that an acquisition cannot run long past it.
        /// </summary>
        private static void CheckLockBudget(Stopwatch watch)
        {
            if (watch.ElapsedMilliseconds >= 2000)
            {
                throw new IOException("WINDOWS_LAUNCHER_STATE_LOCK_TIMEOUT");
            }
        }

        /// <summary>
        /// Returns the lock for a state file path; dispose it to release the lock. Throws
        /// IOException WINDOWS_LAUNCHER_STATE_LOCK_TIMEOUT when two seconds pass before the lock is
        /// won.
        /// </summary>
        internal static IDisposable AcquireStateWriteLock(string path)
        {
            var watch = Stopwatch.StartNew();
            // Using the full path gives relative and absolute spellings of one file the same lock
            // directory; for example, state.properties is locked through state.properties.writers
            // beside it.
            string directory = Path.GetFullPath(path) + ".writers";
            if (heldStateLocks == null)
            {
                heldStateLocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            // A re-entrant call on the same thread, such as Write called while the caller already
            // holds this lock, gets a no-op rather than waiting on its own ticket until timeout.
            if (heldStateLocks.Contains(directory))
            {
                return new NestedStateWriteLock();
            }
            CheckLockBudget(watch);
            // Writers of one state file are serialised through ticket files in a
            // directory next to it.
            Directory.CreateDirectory(directory);
            CheckLockBudget(watch);
            var result = new StateWriteLock(directory, watch);
            // The directory is recorded only after the constructor returns, so a failed
            // acquisition never marks it as held.
            heldStateLocks.Add(directory);
            return result;
        }

        /// <summary>
        /// One parsed lock file. Choosing is true for a '.choosing' file, whose Ticket stays 0.
        /// </summary>
        private sealed class Waiter
        {
            public string Name;
            public int Pid;
            public long Ticket;
            public bool Choosing;
        }

        /// <summary>
        /// Lists the lock files of writers whose owners still exist. A name must be
        /// 'pid.guid.choosing' (3 dot-separated parts) or 'ticket.pid.guid.ticket' (4 parts);
        /// anything else, including unparsable numbers or a non-positive PID, is ignored. Files
        /// whose owner QueryLockOwner reports as exited are deleted and left out.
        /// </summary>
        private static List<Waiter> LiveWaiters(string directory, Stopwatch watch)
        {
            var result = new List<Waiter>();
            CheckLockBudget(watch);
            var files = Directory.GetFiles(directory);
            CheckLockBudget(watch);
            foreach (var path in files)
            {
                CheckLockBudget(watch);
                string name = Path.GetFileName(path);
                var parts = name.Split('.');
                bool choosing = parts.Length == 3 && parts[2] == "choosing";
                if (!choosing && !(parts.Length == 4 && parts[3] == "ticket"))
                {
                    continue;
                }
                int pid;
                long ticket = 0;
                Guid owner;
                if (!int.TryParse(parts[choosing ? 0 : 1], out pid) || pid <= 0 ||
                    !Guid.TryParse(parts[choosing ? 1 : 2], out owner) ||
                    (!choosing && !long.TryParse(parts[0], out ticket)))
                {
                    continue;
                }
                // GetLastWriteTimeUtc returns FromFileTimeUtc(0) for a file that is already gone.
                // Such an entry is not probed and stays in the list for this scan.
                var modifiedAt = File.GetLastWriteTimeUtc(path);
                CheckLockBudget(watch);
                bool discardedOwner = modifiedAt != DateTime.FromFileTimeUtc(0) &&
                                       QueryLockOwner(pid, modifiedAt) == 61;
                CheckLockBudget(watch);
                if (discardedOwner)
                {
                    // A failed delete is ignored; the entry is still skipped, and the next scan
                    // tries again.
                    try { File.Delete(path); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    CheckLockBudget(watch);
                    continue;
                }
                result.Add(new Waiter { Name = name, Pid = pid, Ticket = ticket, Choosing = choosing });
            }
            return result;
        }

        /// <summary>
        /// Parses a state file into a snapshot. Timestamps must parse as round-trip text and are
        /// converted to UTC, and PIDs must be positive integers; otherwise the property stays null.
        /// Text fields are taken as stored, or null when the key is absent. The mismatch flag from
        /// KeyValueFile.Read becomes ReadFailed, which blocks launching and makes Write refuse. The
        /// revision is computed from every value read, including keys this class does not
        /// interpret.
        /// </summary>
        public static LauncherState Read(string path)
        {
            bool mismatch;
            Exception readError;
            var values = KeyValueFile.Read(path, out mismatch, out readError);
            DateTime parsed;
            DateTime? updatedAt = null;
            DateTime? applyStartedAt = null;
            DateTime? candidateProcessStartedAt = null;
            string updated;
            if (values.TryGetValue("updatedAt", out updated) &&
                DateTime.TryParse(updated, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
            {
                updatedAt = parsed.ToUniversalTime();
            }
            string applyStarted;
            if (values.TryGetValue("applyStartedAt", out applyStarted) &&
                DateTime.TryParse(applyStarted, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
            {
                applyStartedAt = parsed.ToUniversalTime();
            }
            string candidateStarted;
            if (values.TryGetValue("candidateProcessStartedAt", out candidateStarted) &&
                DateTime.TryParse(
                    candidateStarted,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out parsed))
            {
                candidateProcessStartedAt = parsed.ToUniversalTime();
            }
            int owningPid;
            int? waitPid = null;
            int? candidatePid = null;
            string waitText;
            if (values.TryGetValue("waitPid", out waitText) &&
                int.TryParse(waitText, out owningPid) && owningPid > 0)
            {
                waitPid = owningPid;
            }
            string candidateText;
            if (values.TryGetValue("candidatePid", out candidateText) &&
                int.TryParse(candidateText, out owningPid) && owningPid > 0)
            {
                candidatePid = owningPid;
            }
            return new LauncherState
            {
                expectedRevision = StateRevision(values),
                ReadFailed = mismatch,
                ReadError = readError,
                Status = GetValue(values, "status"),
                InstallDirectory = GetValue(values, "installDir"),
                ApplicationExecutable = GetValue(values, "appExecutable"),
                PreviousExecutable = GetValue(values, "previousExecutable"),
                CandidateExecutable = GetValue(values, "candidateExecutable"),
                ApplyToken = GetValue(values, "applyToken"),
                ApplyMode = GetValue(values, "applyMode"),
                LastResult = GetValue(values, "lastResult"),
                WaitPid = waitPid,
                TargetVersion = GetValue(values, "targetVersion"),
                ReleaseId = GetValue(values, "releaseId"),
                ManifestSha256 = GetValue(values, "manifestSha256"),
                CandidatePid = candidatePid,
                CandidateProcessStartedAtUtc = candidateProcessStartedAt,
                UpdatedAtUtc = updatedAt,
                ApplyStartedAtUtc = applyStartedAt
            };
        }

        /// <summary>
        /// The two snapshots count as the same installation when the stable one names no directory,
        /// or when both name the same directory after normalisation (for example C:\Apps\G and
        /// c:\apps\g\). In that case user values win, except that a blank user status falls back to
        /// the stable one and the user executable must resolve inside the chosen directory.
        /// Otherwise InstallationMismatch is set, the stable status, executable, target version and
        /// time are kept, and the update fields are cleared. The user revision is kept, so writing
        /// the result checks against the user file; ReadError is not carried over.
        /// </summary>
        public static LauncherState Merge(LauncherState stableState, LauncherState userState)
        {
            string stableInstallDirectory = stableState.InstallDirectory;
            bool sameInstallation = string.IsNullOrWhiteSpace(stableInstallDirectory) ||
                                    SamePath(stableInstallDirectory, userState.InstallDirectory);
            string installDirectory = !string.IsNullOrWhiteSpace(stableInstallDirectory)
                ? stableInstallDirectory : userState.InstallDirectory;
            return new LauncherState
            {
                expectedRevision = userState.expectedRevision,
                InstallationMismatch = !sameInstallation,
                ReadFailed = stableState.ReadFailed || userState.ReadFailed,
                Status = sameInstallation && !string.IsNullOrWhiteSpace(userState.Status) ? userState.Status : stableState.Status,
                InstallDirectory = installDirectory,
                ApplicationExecutable = sameInstallation &&
                                        IsSafeExecutable(installDirectory,
                                            userState.ApplicationExecutable)
                    ? userState.ApplicationExecutable : stableState.ApplicationExecutable,
                PreviousExecutable = sameInstallation ? userState.PreviousExecutable : null,
                CandidateExecutable = sameInstallation ? userState.CandidateExecutable : null,
                ApplyToken = sameInstallation ? userState.ApplyToken : null,
                ApplyMode = sameInstallation ? userState.ApplyMode : null,
                LastResult = sameInstallation ? userState.LastResult : null,
                WaitPid = sameInstallation ? userState.WaitPid : null,
                TargetVersion = sameInstallation ? userState.TargetVersion : stableState.TargetVersion,
                ReleaseId = sameInstallation ? userState.ReleaseId : null,
                ManifestSha256 = sameInstallation ? userState.ManifestSha256 : null,
                CandidatePid = sameInstallation ? userState.CandidatePid : null,
                CandidateProcessStartedAtUtc = sameInstallation
                    ? userState.CandidateProcessStartedAtUtc : null,
                UpdatedAtUtc = sameInstallation ? userState.UpdatedAtUtc : stableState.UpdatedAtUtc,
                ApplyStartedAtUtc = sameInstallation ? userState.ApplyStartedAtUtc : null
            };
        }

        /// <summary>
        /// A failed read blocks launching outright. A directory mismatch between the stable and
        /// user states blocks only when the selected installation is not the system one.
        /// </summary>
        public bool CanLaunchSelectedInstallation(bool systemInstallation)
        {
            if (ReadFailed)
            {
                return false;
            }
            return !InstallationMismatch || systemInstallation;
        }

        /// <summary>
        /// Returns null rather than throwing when the stored executable cannot be normalised or
        /// escapes the install directory.
        /// </summary>
        public string ResolveApplicationPath()
        {
            if (string.IsNullOrWhiteSpace(InstallDirectory) || string.IsNullOrWhiteSpace(ApplicationExecutable))
            {
                return null;
            }
            try
            {
                return ResolveExecutablePath(ApplicationExecutable);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike ResolveApplicationPath, this lets exceptions from path normalisation, such as
        /// invalid path characters, propagate to the caller.
        /// </summary>
        public string ResolveCandidatePath()
        {
            return ResolveExecutablePath(CandidateExecutable);
        }

        public string ResolvePreviousPath()
        {
            return ResolveExecutablePath(PreviousExecutable);
        }

        /// <summary>
        /// Both the candidate and the previous executable must resolve inside the install
        /// directory; the previous one is what RollbackCandidate later switches back to. The
        /// candidate then becomes the application with status starting-candidate and LastResult
        /// cleared.
        /// </summary>
        public LauncherState PromoteCandidate()
        {
            if (string.IsNullOrWhiteSpace(ResolveCandidatePath()) || string.IsNullOrWhiteSpace(ResolvePreviousPath()))
            {
                return null;
            }
            return CopyWith("starting-candidate", CandidateExecutable, null);
        }

        public LauncherState PromoteInstalledApplication(LauncherState installedState)
        {
            // Authority transfer is valid only for a newly verified exact NSIS bundle.
            if (!string.Equals(ApplyMode, "nsis", StringComparison.Ordinal) || installedState == null ||
                !SamePath(InstallDirectory, installedState.InstallDirectory) ||
                string.IsNullOrWhiteSpace(installedState.ResolveApplicationPath()))
            {
                return null;
            }
            // Takes the directory and executable from the freshly read installed state, keeps this
            // snapshot's update fields and revision, and clears LastResult.
            return new LauncherState
            {
                expectedRevision = expectedRevision,
                Status = "starting-installed",
                InstallDirectory = installedState.InstallDirectory,
                ApplicationExecutable = installedState.ApplicationExecutable,
                PreviousExecutable = PreviousExecutable,
                CandidateExecutable = CandidateExecutable,
                ApplyToken = ApplyToken,
                ApplyMode = ApplyMode,
                LastResult = null,
                WaitPid = WaitPid,
                TargetVersion = TargetVersion,
                ReleaseId = ReleaseId,
                ManifestSha256 = ManifestSha256,
                CandidatePid = CandidatePid,
                CandidateProcessStartedAtUtc = CandidateProcessStartedAtUtc,
                UpdatedAtUtc = DateTime.UtcNow,
                ApplyStartedAtUtc = ApplyStartedAtUtc
            };
        }

        public LauncherState RollbackCandidate()
        {
            if (string.IsNullOrWhiteSpace(ResolvePreviousPath()))
            {
                return null;
            }
            // Switches the application back to the previous executable and records rolled-back.
            // CandidateExecutable and the other update fields are kept.
            return CopyWith("healthy", PreviousExecutable, "rolled-back");
        }

        /// <summary>
        /// Accepted only while a candidate or installed application is starting, and only for a
        /// positive PID. The copy keeps status, executable and LastResult, and records which
        /// process was launched and when it started.
        /// </summary>
        public LauncherState RecordCandidateProcess(int processId, DateTime? processStartedAtUtc)
        {
            if ((Status != "starting-candidate" && Status != "starting-installed") ||
                processId <= 0)
            {
                return null;
            }
            var result = CopyWith(Status, ApplicationExecutable, LastResult);
            result.CandidatePid = processId;
            result.CandidateProcessStartedAtUtc = processStartedAtUtc;
            return result;
        }

        /// <summary>
        /// Requires the current executable to resolve; returns a healthy copy that carries the
        /// given result text.
        /// </summary>
        public LauncherState RecoverCurrentApplication(string lastResult)
        {
            if (string.IsNullOrWhiteSpace(ResolveApplicationPath()))
            {
                return null;
            }
            return CopyWith("healthy", ApplicationExecutable, lastResult);
        }

        public LauncherState MarkRepairRequired(string reason = "repair-required")
        {
            // Never advertise a foreign, traversal, or stale executable.
            if (string.IsNullOrWhiteSpace(ResolveApplicationPath()))
            {
                return null;
            }
            return CopyWith("repair-required", ApplicationExecutable, reason);
        }

        public LauncherState MarkNsisInstallationFailed()
        {
            // If an NSIS installation fails, the repair marker replaces the application
            // executable so that no half-installed program is started.
            return CopyWith("repair-required", ".galrinor-user-update-repair-required\\", "nsis-install-failed");
        }

        /// <summary>
        /// The base for the transition methods. It copies the install directory, update fields and
        /// revision, substitutes status, executable and result, and stamps UpdatedAtUtc with the
        /// current time. InstallationMismatch, ReadFailed and ReadError are not copied, so they
        /// reset to false and null.
        /// </summary>
        private LauncherState CopyWith(string status, string applicationExecutable, string lastResult)
        {
            return new LauncherState
            {
                expectedRevision = expectedRevision,
                Status = status,
                InstallDirectory = InstallDirectory,
                ApplicationExecutable = applicationExecutable,
                PreviousExecutable = PreviousExecutable,
                CandidateExecutable = CandidateExecutable,
                ApplyToken = ApplyToken,
                ApplyMode = ApplyMode,
                LastResult = lastResult,
                WaitPid = WaitPid,
                TargetVersion = TargetVersion,
                ReleaseId = ReleaseId,
                ManifestSha256 = ManifestSha256,
                CandidatePid = CandidatePid,
                CandidateProcessStartedAtUtc = CandidateProcessStartedAtUtc,
                UpdatedAtUtc = DateTime.UtcNow,
                ApplyStartedAtUtc = ApplyStartedAtUtc
            };
        }

        /// <summary>
        /// Rejects rooted names and any name that normalises to a path outside the install
        /// directory. With InstallDirectory C:\G, 'bin\app.exe' gives C:\G\bin\app.exe.
        /// '..\G2\a.exe' gives C:\G2\a.exe, which starts with C:\G but not with C:\G\, so it is
        /// rejected.
        /// </summary>
        private string ResolveExecutablePath(string executable)
        {
            if (string.IsNullOrWhiteSpace(InstallDirectory) || string.IsNullOrWhiteSpace(executable) ||
                Path.IsPathRooted(executable))
            {
                return null;
            }
            // Trailing separators are trimmed so the prefix test appends exactly one; otherwise
            // C:\G\ would become C:\G\\ and match nothing.
            string directory = Path.GetFullPath(InstallDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(Path.Combine(directory, executable));
            if (!fullPath.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return fullPath;
        }

        /// <summary>
        /// Core keys are always written and optional ones only when non-blank. updatedAt records
        /// the time of writing, not UpdatedAtUtc. If the locked re-read fails or its revision
        /// differs from the one this snapshot carries, IOException WINDOWS_LAUNCHER_STATE_CHANGED
        /// is thrown and nothing is written.
        /// </summary>
        public void Write(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "schemaVersion", "3" },
                { "status", Status },
                { "installDir", InstallDirectory },
                { "appExecutable", ApplicationExecutable },
                { "targetVersion", TargetVersion },
                { "updatedAt", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }
            };
            AddOptional(values, "previousExecutable", PreviousExecutable);
            AddOptional(values, "candidateExecutable", CandidateExecutable);
            AddOptional(values, "applyToken", ApplyToken);
            AddOptional(values, "applyMode", ApplyMode);
            AddOptional(values, "lastResult", LastResult);
            AddOptional(values, "releaseId", ReleaseId);
            AddOptional(values, "manifestSha256", ManifestSha256);
            if (WaitPid != null)
            {
                values["waitPid"] = WaitPid.Value.ToString(CultureInfo.InvariantCulture);
            }
            if (CandidatePid != null)
            {
                values["candidatePid"] = CandidatePid.Value.ToString(CultureInfo.InvariantCulture);
            }
            if (ApplyStartedAtUtc != null)
            {
                values["applyStartedAt"] = ApplyStartedAtUtc.Value.ToString("o", CultureInfo.InvariantCulture);
            }
            if (CandidateProcessStartedAtUtc != null)
            {
                values["candidateProcessStartedAt"] =
                    CandidateProcessStartedAtUtc.Value.ToString("o", CultureInfo.InvariantCulture);
            }
            using (AcquireStateWriteLock(path))
            {
                // The file is re-read while the lock is held, so no other writer can change it
                // between the comparison and the write.
                var current = Read(path);
                if (current.ReadFailed || !string.Equals(current.expectedRevision,
                        expectedRevision, StringComparison.Ordinal))
                {
                    throw new IOException("WINDOWS_LAUNCHER_STATE_CHANGED");
                }
                KeyValueFile.WriteAtomically(path, values);
                // The new revision comes from the values filtered as here: blank values and values
                // containing CR or LF are dropped, and the rest are trimmed. The next Write on
                // this object therefore succeeds only when reading the file back yields exactly
                // these pairs.
                var persisted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in values)
                {
                    if (!string.IsNullOrWhiteSpace(pair.Value))
                    {
                        if (pair.Value.IndexOfAny(new[] { '\r', '\n' }) >= 0) continue;
                        persisted[pair.Key] = pair.Value.Trim();
                    }
                }
                // A process may perform consecutive intentional writes (for
                // example its own user repair followed by a child repair),
                // but external changes are already rejected before the rename above.
                expectedRevision = StateRevision(persisted);
            }
        }

        /// <summary>
        /// A blank value adds no key, so Read later returns the property as null.
        /// </summary>
        private static void AddOptional(IDictionary<string, string> values, string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                values[key] = value;
            }
        }

        /// <summary>
        /// A static form of the ResolveExecutablePath check, used by Merge before a snapshot
        /// exists. Any normalisation exception counts as not safe.
        /// </summary>
        private static bool IsSafeExecutable(string installDirectory, string executable)
        {
            // Narrow trust is part of the contract: Alternate paths are never eligible when the
            // stable state names an install directory.
            if (string.IsNullOrWhiteSpace(installDirectory) || string.IsNullOrWhiteSpace(executable) ||
                Path.IsPathRooted(executable))
            {
                return false;
            }
            try
            {
                string directory = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
                string fullPath = Path.GetFullPath(Path.Combine(directory, executable));
                return fullPath.StartsWith(directory + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A blank value on either side never matches, so two missing directories are not the same
        /// installation. The comparison ignores case and trailing separators.
        /// </summary>
        private static bool SamePath(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }
            try
            {
                string leftPath = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar);
                string rightPath = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(leftPath, rightPath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string GetValue(IDictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }
    }
}
