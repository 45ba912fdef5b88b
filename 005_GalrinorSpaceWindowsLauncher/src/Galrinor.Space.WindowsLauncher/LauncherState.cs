/*
 * Loads, merges, changes and saves the launcher's update state: a flat set of key/value entries
 * naming the install directory, the executable to run and any update in progress. Read parses a
 * file into a LauncherState and records a revision string of its entries. Merge combines a stable
 * and a per-user state, and the Promote, Rollback, Record, Recover and Mark methods return changed
 * copies through CopyWith, or null when their preconditions fail. Write saves only if the file
 * still has the revision the state came from, under a cross-process lock built from ticket files
 * in a sibling ".writers" directory. QueryLockOwner reports through exit codes whether a lock
 * file's owner process is still running.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using System.Text;

namespace Galrinor.Space.WindowsLauncher {
/// <summary>
/// One snapshot of the state; properties are set only inside this class, so each change produces a
/// new instance that carries the revision of the file it came from.
/// </summary>
internal sealed class LauncherState {
  internal const string LockOwnerQueryCapability = "GALRINOR_LAUNCHER_LOCK_OWNER_QUERY=1";
  /// <summary>
  /// Revision of the file contents this state was read from, or last written by this instance;
  /// Write refuses to save if the file no longer matches it.
  /// </summary>
  private string expectedRevision;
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
  /// Missing or unparsable entries become null instead of failing: timestamps must parse as
  /// invariant-culture dates and are converted to UTC, and process ids must be positive integers,
  /// so "0" or "-5" give null.
  /// </summary>
  public static LauncherState Read(string path) {
    bool readFailed;
    Exception readError;
    var values = KeyValueFile.Read(path, out readFailed, out readError);
    DateTime parsedAt;
    DateTime? updatedAt = null;
    DateTime? applyStartedAt = null;
    DateTime? candidateProcessStartedAt = null;
    string rawUpdatedAt;
    // RoundtripKind keeps a "Z" or offset suffix; text without one is unspecified, and
    // ToUniversalTime then treats it as local time.
    if (values.TryGetValue("updatedAt", out rawUpdatedAt) && DateTime.TryParse(rawUpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsedAt)) updatedAt = parsedAt.ToUniversalTime();
    string rawApplyStartedAt;
    if (values.TryGetValue("applyStartedAt", out rawApplyStartedAt) && DateTime.TryParse(rawApplyStartedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsedAt)) applyStartedAt = parsedAt.ToUniversalTime();
    string rawCandidateProcessStartedAt;
    if (values.TryGetValue("candidateProcessStartedAt", out rawCandidateProcessStartedAt) && DateTime.TryParse(rawCandidateProcessStartedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsedAt))
      candidateProcessStartedAt = parsedAt.ToUniversalTime();
    int pid;
    int? waitPid = null;
    int? candidatePid = null;
    string rawWaitPid;
    if (values.TryGetValue("waitPid", out rawWaitPid) && int.TryParse(rawWaitPid, out pid) && pid > 0) waitPid = pid;
    string rawCandidatePid;
    if (values.TryGetValue("candidatePid", out rawCandidatePid) && int.TryParse(rawCandidatePid, out pid) && pid > 0) candidatePid = pid;
    // The revision covers every entry read, including keys this class ignores, so any change to
    // the file makes a later Write from this state fail.
    return new LauncherState {
      expectedRevision = StateRevision(values),
      ReadFailed = readFailed,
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
      ApplyStartedAtUtc = applyStartedAt,
    };
  }

  /// <summary>
  /// Stable's install directory wins whenever it is set, and user values are kept only for that
  /// same directory. Example: stable "C:\Apps\G" and user "c:\apps\g\" match, so user status and
  /// update fields survive; a user "D:\G" sets InstallationMismatch, clears the update fields and
  /// falls back to stable for status, executable, target version and update time. The revision
  /// comes from the user state.
  /// </summary>
  public static LauncherState Merge(LauncherState stableState, LauncherState userState) {
    string stableInstallDirectory = stableState.InstallDirectory;
    // A blank stable directory counts as the same installation, so a user-only state passes
    // through whole.
    bool sameInstallation = String.IsNullOrWhiteSpace(stableInstallDirectory) || SamePath(stableInstallDirectory, userState.InstallDirectory);
    string installDirectory = !String.IsNullOrWhiteSpace(stableInstallDirectory) ? stableInstallDirectory : userState.InstallDirectory;
    // Even for the same installation, the user's executable is taken only if it resolves inside
    // the install directory; otherwise stable's is kept.
    return new LauncherState {
      expectedRevision = userState.expectedRevision,
      InstallationMismatch = !sameInstallation,
      ReadFailed = stableState.ReadFailed || userState.ReadFailed,
      Status = sameInstallation && !String.IsNullOrWhiteSpace(userState.Status) ? userState.Status : stableState.Status,
      InstallDirectory = installDirectory,
      ApplicationExecutable = sameInstallation && IsSafeExecutable(installDirectory, userState.ApplicationExecutable) ? userState.ApplicationExecutable : stableState.ApplicationExecutable,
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
      CandidateProcessStartedAtUtc = sameInstallation ? userState.CandidateProcessStartedAtUtc : null,
      UpdatedAtUtc = sameInstallation ? userState.UpdatedAtUtc : stableState.UpdatedAtUtc,
      ApplyStartedAtUtc = sameInstallation ? userState.ApplyStartedAtUtc : null,
    };
  }

  /// <summary>
  /// Launching is refused after any read failure; a mismatched installation is allowed only when
  /// the system installation is being launched.
  /// </summary>
  public bool CanLaunchSelectedInstallation(bool systemInstallation) {
    return !ReadFailed && (!InstallationMismatch || systemInstallation);
  }

  public string ResolveApplicationPath() {
    if (String.IsNullOrWhiteSpace(InstallDirectory) || String.IsNullOrWhiteSpace(ApplicationExecutable)) return null;
    // Path errors from GetFullPath give null here, while ResolveCandidatePath and
    // ResolvePreviousPath let them propagate.
    try {
      return ResolveExecutablePath(ApplicationExecutable);
    } catch (Exception) { return null; }
  }

  public string ResolveCandidatePath() {
    return ResolveExecutablePath(CandidateExecutable);
  }

  public string ResolvePreviousPath() {
    return ResolveExecutablePath(PreviousExecutable);
  }

  /// <summary>
  /// Both the candidate and the previous executable must resolve, so RollbackCandidate has
  /// somewhere to return to; the copy runs the candidate and clears LastResult.
  /// </summary>
  public LauncherState PromoteCandidate() {
    if (String.IsNullOrWhiteSpace(ResolveCandidatePath()) || String.IsNullOrWhiteSpace(ResolvePreviousPath())) return null;
    return CopyWith("starting-candidate", CandidateExecutable, null);
  }

  /// <summary>
  /// Applies only when ApplyMode is exactly "nsis" (case-sensitive) and the installed state has the
  /// same directory and a resolvable application; the copy runs that executable and takes its
  /// spelling of the directory.
  /// </summary>
  public LauncherState PromoteInstalledApplication(LauncherState installedState) {
    if (!String.Equals(ApplyMode, "nsis", StringComparison.Ordinal) || installedState == null
        || !SamePath(InstallDirectory, installedState.InstallDirectory)
        || String.IsNullOrWhiteSpace(installedState.ResolveApplicationPath())) return null;
    var next = CopyWith("starting-installed", installedState.ApplicationExecutable, null);
    next.InstallDirectory = installedState.InstallDirectory;
    return next;
  }

  /// <summary>
  /// The previous executable becomes the application, with status "healthy" and result
  /// "rolled-back"; candidate and previous fields are kept.
  /// </summary>
  public LauncherState RollbackCandidate() {
    if (String.IsNullOrWhiteSpace(ResolvePreviousPath())) return null;
    return CopyWith("healthy", PreviousExecutable, "rolled-back");
  }

  /// <summary>
  /// Valid only while a candidate or installed launch is starting and for a positive pid; status,
  /// executable and last result stay as they are.
  /// </summary>
  public LauncherState RecordCandidateProcess(int processId, DateTime? processStartedAtUtc) {
    if ((Status != "starting-candidate" && Status != "starting-installed") || processId <= 0) return null;
    var next = CopyWith(Status, ApplicationExecutable, LastResult);
    next.CandidatePid = processId;
    next.CandidateProcessStartedAtUtc = processStartedAtUtc;
    return next;
  }

  /// <summary>
  /// Marks the current executable healthy with the given result, provided it still resolves inside
  /// the install directory.
  /// </summary>
  public LauncherState RecoverCurrentApplication(string lastResult) {
    if (String.IsNullOrWhiteSpace(ResolveApplicationPath())) return null;
    return CopyWith("healthy", ApplicationExecutable, lastResult);
  }

  public LauncherState MarkRepairRequired(string reason = "repair-required") {
    if (String.IsNullOrWhiteSpace(ResolveApplicationPath())) return null;
    return CopyWith("repair-required", ApplicationExecutable, reason);
  }

  /// <summary>
  /// Unlike the other changes this checks nothing and puts a fixed relative value where the
  /// executable goes.
  /// </summary>
  public LauncherState MarkNsisInstallationFailed() {
    return CopyWith("repair-required", ".galrinor-user-update-repair-required\\", "nsis-install-failed");
  }

  /// <summary>
  /// Required keys are written even when null and optional ones only when non-blank; updatedAt is
  /// always the current time, not UpdatedAtUtc. On a revision conflict it throws IOException
  /// "WINDOWS_LAUNCHER_STATE_CHANGED" and writes nothing.
  /// </summary>
  public void Write(string path) {
    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
      { "schemaVersion", "3" },
      { "status", Status },
      { "installDir", InstallDirectory },
      { "appExecutable", ApplicationExecutable },
      { "targetVersion", TargetVersion },
      { "updatedAt", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
    };
    AddOptional(values, "previousExecutable", PreviousExecutable);
    AddOptional(values, "candidateExecutable", CandidateExecutable);
    AddOptional(values, "applyToken", ApplyToken);
    AddOptional(values, "applyMode", ApplyMode);
    AddOptional(values, "lastResult", LastResult);
    AddOptional(values, "releaseId", ReleaseId);
    AddOptional(values, "manifestSha256", ManifestSha256);
    if (WaitPid.HasValue) values["waitPid"] = WaitPid.Value.ToString(CultureInfo.InvariantCulture);
    if (CandidatePid.HasValue) values["candidatePid"] = CandidatePid.Value.ToString(CultureInfo.InvariantCulture);
    if (ApplyStartedAtUtc.HasValue) values["applyStartedAt"] = ApplyStartedAtUtc.Value.ToString("o", CultureInfo.InvariantCulture);
    if (CandidateProcessStartedAtUtc.HasValue) values["candidateProcessStartedAt"] = CandidateProcessStartedAtUtc.Value.ToString("o", CultureInfo.InvariantCulture);
    // Re-reading under the lock makes check and write one step among writers that use this lock:
    // of two launchers holding the same revision, the second sees the first's change and throws.
    using (AcquireStateWriteLock(path)) {
      var current = Read(path);
      if (current.ReadFailed || !String.Equals(current.expectedRevision, expectedRevision, StringComparison.Ordinal)) throw new IOException("WINDOWS_LAUNCHER_STATE_CHANGED");
      KeyValueFile.WriteAtomically(path, values);
      // The revision is rebuilt from the entries just written, keeping only non-blank single-line
      // values, trimmed; a later Write on this object compares it with what Read derives from the
      // file, so the two must agree for that write to pass.
      var written = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (var item in values) {
        if (!String.IsNullOrWhiteSpace(item.Value) && item.Value.IndexOfAny(new[] {'\r', '\n'}) < 0) written[item.Key] = item.Value.Trim();
      }
      expectedRevision = StateRevision(written);
    }
  }

  /// <summary>
  /// Order-independent fingerprint: keys are sorted case-insensitively and lowercased, one
  /// key=value per line. Example: {Status: healthy, installDir: C:\A} gives
  /// "installdir=C:\A\nstatus=healthy\n". Values compare ordinally, so a change only in letter case
  /// still counts.
  /// </summary>
  private static string StateRevision(IDictionary<string, string> values) {
    var builder = new StringBuilder();
    foreach (var item in new SortedDictionary<string, string>(values, StringComparer.OrdinalIgnoreCase)) builder.Append(item.Key.ToLowerInvariant()).Append('=').Append(item.Value).Append('\n');
    return builder.ToString();
  }

  /// <summary>
  /// Returns 63 for malformed arguments, 62 when the pid runs and started no later than the given
  /// time, and 61 when it does not run or started later. Both numbers must be plain digits, since
  /// NumberStyles.None rejects signs and spaces, and the upper bound keeps AddMilliseconds within
  /// DateTime's range.
  /// </summary>
  internal static int QueryLockOwner(string[] arguments) {
    if (arguments.Length != 3 || arguments[0] != "--query-state-lock-owner"
        || !Int32.TryParse(arguments[1], NumberStyles.None, CultureInfo.InvariantCulture, out int pid) || pid <= 0
        || !Int64.TryParse(arguments[2], NumberStyles.None, CultureInfo.InvariantCulture, out long modifiedAtUtcMilliseconds)
        || modifiedAtUtcMilliseconds <= 0 || modifiedAtUtcMilliseconds > 253402300799999L
        || LockOwnerQueryCapability.Length == 0)
      return 63;
    return QueryLockOwner(pid, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(modifiedAtUtcMilliseconds));
  }

  /// <summary>
  /// A process that started after the file was last modified cannot own it, so a reused pid counts
  /// as gone. GetProcessById throws ArgumentException when no such process runs; other failures,
  /// such as an unreadable start time, give 63, which LiveWaiters treats as alive.
  /// </summary>
  private static int QueryLockOwner(int pid, DateTime modifiedAtUtc) {
    try {
      using (Process process = Process.GetProcessById(pid)) {
        return !process.HasExited && process.StartTime.ToUniversalTime() <= modifiedAtUtc ? 62 : 61;
      }
    } catch (ArgumentException) { return 61; }
    catch (Exception) { return 63; }
  }

  /// <summary>
  /// Every lock step shares the stopwatch started in AcquireStateWriteLock, so the whole
  /// acquisition, scans and waits included, is bounded to 2 seconds.
  /// </summary>
  private static void CheckLockBudget(Stopwatch watch) {
    if (watch.ElapsedMilliseconds >= 2000) throw new IOException("WINDOWS_LAUNCHER_STATE_LOCK_TIMEOUT");
  }

  /// <summary>
  /// Lock directories held by this thread; it makes acquisition reentrant per thread, so a lease
  /// must be disposed on the thread that took it.
  /// </summary>
  [ThreadStatic] private static HashSet<string> heldStateLocks;

  /// <summary>
  /// Example: "C:\S\state.txt" locks through "C:\S\state.txt.writers". A nested call on the same
  /// thread gets a no-op lease, so only the outer one releases, and the directory is recorded only
  /// after the constructor succeeds, so a timeout leaves no entry.
  /// </summary>
  internal static IDisposable AcquireStateWriteLock(string path) {
    var watch = Stopwatch.StartNew();
    string directory = Path.GetFullPath(path) + ".writers";
    if (heldStateLocks == null) heldStateLocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    if (heldStateLocks.Contains(directory)) return new NestedStateWriteLock();
    CheckLockBudget(watch);
    Directory.CreateDirectory(directory);
    CheckLockBudget(watch);
    var lease = new StateWriteLock(directory, watch);
    heldStateLocks.Add(directory);
    return lease;
  }

  /// <summary>
  /// One lock file from the writers directory; Ticket stays 0 for a file still in its choosing
  /// phase.
  /// </summary>
  private sealed class Waiter {
    public string Name;
    public int Pid;
    public long Ticket;
    public bool Choosing;
  }

  private sealed class NestedStateWriteLock : IDisposable {
    public void Dispose() { }
  }

  /// <summary>
  /// Accepts only "pid.guid.choosing" and "ticket.pid.guid.ticket" names; GUIDs in "D" format
  /// contain no dots, so splitting on '.' yields exactly those parts. Files whose owner is reported
  /// gone (61) are deleted, ignoring failures, and left out.
  /// </summary>
  private static List<Waiter> LiveWaiters(string directory, Stopwatch watch) {
    var waiters = new List<Waiter>();
    CheckLockBudget(watch);
    var names = Directory.GetFiles(directory);
    CheckLockBudget(watch);
    foreach (var file in names) {
      CheckLockBudget(watch);
      string name = Path.GetFileName(file);
      string[] parts = name.Split('.');
      bool choosing = parts.Length == 3 && parts[2] == "choosing";
      if (!choosing && !(parts.Length == 4 && parts[3] == "ticket")) continue;
      long ticket = 0;
      int pid;
      Guid instance;
      if (!Int32.TryParse(parts[choosing ? 0 : 1], out pid) || pid <= 0
          || !Guid.TryParse(parts[choosing ? 1 : 2], out instance)
          || !choosing && !Int64.TryParse(parts[0], out ticket))
        continue;
      DateTime modifiedAtUtc = File.GetLastWriteTimeUtc(file);
      CheckLockBudget(watch);
      // A file deleted after listing reports the zero file time, is not checked, and stays for
      // this pass only.
      bool dead = modifiedAtUtc != DateTime.FromFileTimeUtc(0) && QueryLockOwner(pid, modifiedAtUtc) == 61;
      CheckLockBudget(watch);
      if (dead) {
        try { File.Delete(file); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        CheckLockBudget(watch);
        continue;
      }
      waiters.Add(new Waiter { Name = name, Pid = pid, Ticket = ticket, Choosing = choosing });
    }
    return waiters;
  }

  /// <summary>
  /// A bakery-style ticket lock: announce with a choosing file, take a ticket one above every live
  /// ticket, publish it by renaming, then wait until no other waiter is choosing or holds an
  /// earlier ticket. The lock is held while this instance's ticket is the earliest; disposing
  /// deletes it so the next waiter proceeds.
  /// </summary>
  private sealed class StateWriteLock : IDisposable {
    private readonly string directory;
    private string ownName;
    public StateWriteLock(string directory, Stopwatch watch) {
      this.directory = directory;
      // Process id plus a new GUID keeps names unique even for several threads in one process.
      string instance = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "." + Guid.NewGuid().ToString("D");
      ownName = instance + ".choosing";
      CheckLockBudget(watch);
      bool butterflySelectionStarted = false;
      try {
        // CreateNew fails if the name exists; the flag is set only once the file exists, so
        // cleanup deletes only a file this instance made.
        using (new FileStream(Path.Combine(directory, ownName), FileMode.CreateNew, FileAccess.Write)) { butterflySelectionStarted = true; }
        CheckLockBudget(watch);
        long ticket = 1;
        // Choosing files carry ticket 0 and only keep the minimum at 1; with live tickets 3 and 5
        // this takes 6.
        foreach (var waiter in LiveWaiters(directory, watch)) {
          CheckLockBudget(watch);
          ticket = Math.Max(ticket, waiter.Ticket + 1);
        }
        string ownTicketName = ticket.ToString(CultureInfo.InvariantCulture) + "." + instance + ".ticket";
        CheckLockBudget(watch);
        // Publish only after scanning all live choosers; concurrent choosers then admit every earlier ticket.
        File.Move(Path.Combine(directory, ownName), Path.Combine(directory, ownTicketName));
        ownName = ownTicketName;
        CheckLockBudget(watch);
        while (true) {
          bool earlierExists = false;
          foreach (var waiter in LiveWaiters(directory, watch)) {
            CheckLockBudget(watch);
            if (waiter.Name == ownName) continue;
            // Equal tickets are ordered by ordinal file name: since names share the ticket prefix,
            // "3.100.<guid>.ticket" goes before "3.200.<guid>.ticket" by pid, then GUID.
            if (waiter.Choosing || waiter.Ticket < ticket || waiter.Ticket == ticket && String.CompareOrdinal(waiter.Name, ownName) < 0) earlierExists = true;
          }
          CheckLockBudget(watch);
          if (!earlierExists) break;
          // Sleeps 1 to 25 ms without passing the remaining budget; once the budget is spent the
          // next check throws.
          Thread.Sleep((int)Math.Max(1, Math.Min(25, 2000 - watch.ElapsedMilliseconds)));
        }
      } catch {
        // ownName names whichever file, choosing or ticket, exists at the failure, so no waiter
        // keeps waiting on it.
        if (butterflySelectionStarted) File.Delete(Path.Combine(directory, ownName));
        throw;
      }
    }
    public void Dispose() {
      heldStateLocks.Remove(directory);
      File.Delete(Path.Combine(directory, ownName));
    }
  }

  /// <summary>
  /// Keeps the file revision so the copy can be written over the state it came from; UpdatedAtUtc
  /// becomes now, and ReadFailed, ReadError and InstallationMismatch are not copied, so they read
  /// false or null.
  /// </summary>
  private LauncherState CopyWith(string status, string applicationExecutable, string lastResult) {
    return new LauncherState {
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
      ApplyStartedAtUtc = ApplyStartedAtUtc,
    };
  }

  /// <summary>
  /// Returns a full path only for a relative executable strictly inside the install directory.
  /// Example: install "C:\App\" with "bin\g.exe" gives "C:\App\bin\g.exe"; "..\x.exe" resolves to
  /// "C:\x.exe" and is refused, as is "." which resolves to the root itself.
  /// </summary>
  private string ResolveExecutablePath(string executable) {
    if (String.IsNullOrWhiteSpace(InstallDirectory) || String.IsNullOrWhiteSpace(executable) || Path.IsPathRooted(executable)) return null;
    string installRoot = Path.GetFullPath(InstallDirectory).TrimEnd(Path.DirectorySeparatorChar);
    string fullPath = Path.GetFullPath(Path.Combine(installRoot, executable));
    return fullPath.StartsWith(installRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
  }

  /// <summary>
  /// The same containment test for a directory passed in, used by Merge before an instance exists;
  /// path errors give false.
  /// </summary>
  private static bool IsSafeExecutable(string installDirectory, string executable) {
    if (String.IsNullOrWhiteSpace(installDirectory) || String.IsNullOrWhiteSpace(executable) || Path.IsPathRooted(executable)) return false;
    try {
      string installRoot = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
      string fullPath = Path.GetFullPath(Path.Combine(installRoot, executable));
      return fullPath.StartsWith(installRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    } catch (Exception) { return false; }
  }

  /// <summary>
  /// Blank values are left out, so the key is absent from the file.
  /// </summary>
  private static void AddOptional(IDictionary<string, string> values, string key, string value) {
    if (!String.IsNullOrWhiteSpace(value)) values[key] = value;
  }

  /// <summary>
  /// Compares full paths case-insensitively after trimming trailing separators, so "C:\App" and
  /// "c:\app\" match; blank or invalid paths never match, even each other.
  /// </summary>
  private static bool SamePath(string left, string right) {
    if (String.IsNullOrWhiteSpace(left) || String.IsNullOrWhiteSpace(right)) return false;
    try {
      string normalizedLeft = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar);
      string normalizedRight = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar);
      return String.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
    } catch (Exception) { return false; }
  }

  /// <summary>
  /// Absent keys give null; values are returned untrimmed.
  /// </summary>
  private static string GetValue(IDictionary<string, string> values, string key) {
    string value;
    return values.TryGetValue(key, out value) ? value : null;
  }
}

}
