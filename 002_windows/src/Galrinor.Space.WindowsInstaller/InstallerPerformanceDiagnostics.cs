/*
 * Picks and prepares the folder that holds installer performance logs and transaction files,
 * resolving it once per process under a lock. A process that is elevated, or whose elevation can't
 * be determined, uses a shared folder under common application data. That folder's ACL is forced
 * to Administrators and SYSTEM full control, with built-in Users read-and-execute. If that fails,
 * or the process isn't elevated, it falls back to a per-user folder under local application data.
 * EnsureResolved caches the chosen path together with the elevation and reset flags.
 * PrepareForNewTransaction reads the reset flag to delete named files once after the shared
 * folder's ACL was rewritten.
 */
using System;
using System.Diagnostics.Tracing;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class InstallerPerformanceStorage
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Assigned last inside the lock, after both flags. A non-null value read without the lock
        /// therefore means resolution has finished, and volatile makes that unlocked read see the
        /// latest write.
        /// </summary>
        private static volatile string cachedRootDirectory;
        /// <summary>
        /// Holds the real elevation result even when the per-user fallback was taken, so it alone
        /// does not mean the shared folder is in use.
        /// </summary>
        private static bool cachedElevated;
        /// <summary>
        /// True only when EnsureDirectory rewrote the shared folder's ACL in this process. The
        /// first PrepareForNewTransaction that acts on it clears it.
        /// </summary>
        private static bool cachedResetRequired;

        /// <summary>
        /// The first call resolves the folder and later calls return the cached path. Errors from
        /// the per-user fallback are not caught, so they propagate and leave the cache null, and
        /// the next call tries again.
        /// </summary>
        public static string ResolveRootDirectory()
        {
            EnsureResolved();
            return cachedRootDirectory;
        }

        /// <summary>
        /// 仅在提升的共享目录刚从旧权限布局迁移时重置一次。
        /// </summary>
        public static bool PrepareForNewTransaction(params string[] fileNames)
        {
            // Example: after an ACL rewrite, a call with {a, b} deletes whichever of the two
            // exists in the shared folder and returns true, and a second call returns false. A
            // failing delete throws before the flag is cleared, so the next call retries.
            EnsureResolved();
            if (!cachedElevated || !cachedResetRequired)
            {
                return false;
            }

            foreach (string fileName in fileNames)
            {
                string path = Path.Combine(cachedRootDirectory, fileName);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            cachedResetRequired = false;
            return true;
        }

        private static void EnsureResolved()
        {
            // The fast path skips the lock once resolved. The second check inside the lock keeps
            // two threads from both resolving and both touching the ACL.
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
                bool elevated = IsElevatedOrUnknown();
                if (elevated)
                {
                    string shared = SharedRootDirectory();
                    try
                    {
                        // True means the ACL was just rewritten, which is what later triggers the
                        // one-time reset.
                        bool reset = EnsureDirectory(shared, true);
                        cachedElevated = true;
                        cachedResetRequired = reset;
                        cachedRootDirectory = shared;
                        return;
                    }
                    catch (Exception)
                    {
                        // 共享位置不可用不能阻塞安装本身；回退到当前进程可写的位置。
                    }
                }
                string user = UserRootDirectory();
                // Unlike the shared branch, this call is outside any try, so a failure here fails
                // resolution.
                EnsureDirectory(user, false);
                cachedElevated = elevated;
                // The per-user folder never triggers a reset, even when elevated is true because
                // the shared folder failed.
                cachedResetRequired = false;
                cachedRootDirectory = user;
            }
        }

        private static string SharedRootDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Galrinor CN Installer Diagnostics");
        }

        private static string UserRootDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Galrinor CN",
                "Galrinor CN Installer");
        }

        private static bool IsElevatedOrUnknown()
        {
            try
            {
                return WindowsProcessSecurity.IsCurrentProcessElevated();
            }
            catch (Exception)
            {
                // 权限状态无法判定时保守地优先写入受保护位置，而不是扩大共享日志的可写权限。
                return true;
            }
        }

        /// <summary>
        /// 返回本次是否从旧的宽权限布局迁移。
        /// </summary>
        private static bool EnsureDirectory(string path, bool elevated)
        {
            // CreateDirectory succeeds on an existing folder. Refresh then reloads the attributes
            // so a junction or symlink standing at the path is rejected rather than written
            // through.
            Directory.CreateDirectory(path);
            DirectoryInfo info = new DirectoryInfo(path);
            info.Refresh();
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("安装性能日志目录不能是重解析点。");
            }
            // The per-user folder keeps whatever ACL it gets from its parent; only the shared
            // folder is checked and rewritten.
            if (!elevated)
            {
                return false;
            }
            SecurityIdentifier administrators = new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier localSystem = new SecurityIdentifier(
                WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier users = new SecurityIdentifier(
                WellKnownSidType.BuiltinUsersSid, null);
            // An ACL already in the expected shape means no migration happened, so nothing is
            // reset.
            if (HasExpectedSecurity(path, administrators, localSystem, users))
            {
                return false;
            }
            DirectorySecurity security = new DirectorySecurity();
            // Inheritance is blocked and no inherited entries are copied, so the DACL written
            // holds only the three explicit rules below.
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(administrators);
            AddRule(
                security,
                administrators,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
            AddRule(
                security,
                localSystem,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
            AddRule(
                security,
                users,
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
            // Taking ownership for Administrators needs matching rights. A throw here reaches
            // EnsureResolved's catch, which falls back to the per-user folder.
            Directory.SetAccessControl(path, security);
            return true;
        }

        /// <summary>
        /// Accepts only when the owner is Administrators and inheritance is blocked. Every explicit
        /// rule must be Allow. Administrators and SYSTEM each need a FullControl rule, and Users
        /// need ReadAndExecute with no mutating right. No other identity may hold a mutating right.
        /// Any read error counts as a mismatch, which leads to a rewrite.
        /// </summary>
        private static bool HasExpectedSecurity(
            string path,
            SecurityIdentifier administrators,
            SecurityIdentifier localSystem,
            SecurityIdentifier users)
        {
            try
            {
                DirectorySecurity security = Directory.GetAccessControl(
                    path,
                    AccessControlSections.Access | AccessControlSections.Owner);
                SecurityIdentifier owner = security.GetOwner(typeof(SecurityIdentifier))
                    as SecurityIdentifier;
                if (!administrators.Equals(owner) || !security.AreAccessRulesProtected)
                {
                    return false;
                }

                bool administratorsFullControl = false;
                bool localSystemFullControl = false;
                bool usersReadOnly = false;
                foreach (AuthorizationRule authorizationRule
                    in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                {
                    FileSystemAccessRule rule = authorizationRule
                        as FileSystemAccessRule;
                    SecurityIdentifier identity = rule == null
                        ? null
                        : rule.IdentityReference as SecurityIdentifier;
                    // A Deny rule, or a rule whose identity is not a SID, rejects the whole ACL.
                    if (rule == null || identity == null
                        || rule.AccessControlType != AccessControlType.Allow)
                    {
                        return false;
                    }
                    if (administrators.Equals(identity))
                    {
                        administratorsFullControl = administratorsFullControl
                            || HasRights(rule, FileSystemRights.FullControl);
                    }
                    else if (localSystem.Equals(identity))
                    {
                        localSystemFullControl = localSystemFullControl
                            || HasRights(rule, FileSystemRights.FullControl);
                    }
                    else if (users.Equals(identity))
                    {
                        if (HasMutatingRights(rule))
                        {
                            return false;
                        }
                        usersReadOnly = usersReadOnly
                            || HasRights(rule, FileSystemRights.ReadAndExecute);
                    }
                    else if (HasMutatingRights(rule))
                    {
                        return false;
                    }
                }
                return administratorsFullControl && localSystemFullControl && usersReadOnly;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool HasRights(
            FileSystemAccessRule rule,
            FileSystemRights rights)
        {
            // Every requested bit must be present. A rule with ReadAndExecute alone fails a
            // FullControl check, while ReadAndExecute plus Write passes a ReadAndExecute check.
            return (rule.FileSystemRights & rights) == rights;
        }

        private static bool HasMutatingRights(FileSystemAccessRule rule)
        {
            // Any one of these bits rejects the ACL. FullControl contains them all, so Users with
            // FullControl are rejected.
            FileSystemRights mutating =
                FileSystemRights.WriteData | FileSystemRights.AppendData
                | FileSystemRights.WriteExtendedAttributes
                | FileSystemRights.DeleteSubdirectoriesAndFiles
                | FileSystemRights.WriteAttributes | FileSystemRights.Delete
                | FileSystemRights.ChangePermissions
                | FileSystemRights.TakeOwnership;
            return (rule.FileSystemRights & mutating) != 0;
        }

        private static void AddRule(
            DirectorySecurity security,
            SecurityIdentifier identity,
            FileSystemRights rights,
            InheritanceFlags inheritanceFlags)
        {
            // Each rule covers the folder and is inherited by every subfolder and file, with no
            // propagation limits.
            security.AddAccessRule(new FileSystemAccessRule(
                identity,
                rights,
                inheritanceFlags,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
    }
}
