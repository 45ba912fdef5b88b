/*
 * Picks a private on-disk cache root for installer artifacts and records installer progress there.
 * When the process is elevated, construction tries a machine-wide folder first and then the
 * per-user folder; otherwise only the per-user folder. Each candidate's parents are checked and
 * its root gets a locked-down ACL, and the first candidate that succeeds is kept. Every failure is
 * reported to InstallerPerformanceLog and ends in an InstallerFailureException. RecordStage then
 * swaps in a new transaction.json holding the latest stage and appends a matching tab-separated
 * line to installer.log in the same root.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Galrinor.Space.WindowsInstaller
{
    internal sealed class InstallerTransaction
    {
        private const string ArtifactFolderName = "artifacts";
        private const string TransactionFileName = "transaction.json";
        private const string LogFileName = "installer.log";
        private const string CacheRootStage = "installer_cache_root";
        /// <summary>
        /// Both paths derive from the root chosen in the constructor, so every RecordStage call
        /// writes into a root that passed PrepareRoot.
        /// </summary>
        private readonly string transactionPath;
        private readonly string logPath;

        public InstallerTransaction()
        {
            // Throws InstallerFailureException when no candidate can be prepared, so an instance
            // exists only once its root and artifacts folder are in place.
            var selectedRoot = SelectUsableRoot();
            RootDirectory = selectedRoot.RootDirectory;
            ArtifactDirectory = Path.Combine(RootDirectory, ArtifactFolderName);
            transactionPath = Path.Combine(RootDirectory, TransactionFileName);
            logPath = Path.Combine(RootDirectory, LogFileName);
        }

        public string RootDirectory { get; private set; }
        public string ArtifactDirectory { get; private set; }

        /// <summary>
        /// Returns the same candidate paths, in the same order, that the constructor would try,
        /// without creating or checking any directory.
        /// </summary>
        internal static string[] ResolveCandidateRootDirectories()
        {
            var candidates = ResolveCandidateRoots();
            var rootDirectories = new string[candidates.Length];
            for (int index = 0; index < candidates.Length; index++)
            {
                rootDirectories[index] = candidates[index].RootDirectory;
            }
            return rootDirectories;
        }

        /// <summary>
        /// Replaces transaction.json so it holds only the latest stage, then appends one line to
        /// installer.log. manifest must not be null because its fields are read directly. A null
        /// errorCode is stored as JSON null but logged as "none"; a null scope becomes "none".
        /// </summary>
        public void RecordStage(string stage, InstallerManifest manifest, IdeInstallScope? scope, int? errorCode = null, string digestPrefix = null)
        {
            var payload = new System.Collections.Generic.Dictionary<string, object>();
            payload["schemaVersion"] = 1;
            payload["updatedAt"] = DateTime.UtcNow.ToString("O");
            payload["stage"] = SanitizeToken(stage);
            payload["arch"] = SanitizeToken(manifest.arch);
            payload["installerVersion"] = SanitizeToken(manifest.installerVersion);
            payload["scope"] = scope.HasValue ? scope.Value.ToString().ToLowerInvariant() : "none";
            payload["errorCode"] = errorCode.HasValue ? (object)errorCode.Value : null;
            payload["digestPrefix"] = SanitizeDigestPrefix(digestPrefix);

            var serializer = new JavaScriptSerializer();
            string json = serializer.Serialize(payload) + Environment.NewLine;
            // The JSON goes to a sibling .tmp file first and is then swapped in, so
            // transaction.json is replaced whole rather than rewritten in place. File.Replace
            // handles an existing target; File.Move handles the first write.
            string temporaryPath = transactionPath + ".tmp";
            File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
            if (File.Exists(transactionPath))
            {
                File.Replace(temporaryPath, transactionPath, null, true);
            }
            else
            {
                File.Move(temporaryPath, transactionPath);
            }

            // The line reuses the sanitized payload values, so stage, arch, version and digest
            // cannot carry tabs or line breaks into the log.
            string line = string.Format(
                "{0}\tstage={1}\tarch={2}\tscope={3}\tversion={4}\terror={5}\tdigest={6}{7}",
                DateTime.UtcNow.ToString("O"),
                payload["stage"],
                payload["arch"],
                payload["scope"],
                payload["installerVersion"],
                errorCode.HasValue ? errorCode.Value.ToString() : "none",
                payload["digestPrefix"],
                Environment.NewLine);
            File.AppendAllText(logPath, line, new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns the first candidate PrepareRoot accepts. A failure is reported as "fallback"
        /// when another candidate follows, or "blocked" when it is the last one or holds a recovery
        /// record. Example: elevated, the shared root fails with no legacy-replacement.json, so it
        /// is reported as "fallback" and the user root is tried. If that also fails, it is reported
        /// as "blocked", and the thrown exception wraps the shared root's error.
        /// </summary>
        private static InstallerCacheRoot SelectUsableRoot()
        {
            var candidates = ResolveCandidateRoots();
            Exception firstFailure = null;
            for (int index = 0; index < candidates.Length; index++)
            {
                var candidate = candidates[index];
                try
                {
                    PrepareRoot(candidate);
                    return candidate;
                }
                catch (Exception error)
                {
                    if (firstFailure == null)
                    {
                        firstFailure = error;
                    }
                    bool isLastCandidate = index == candidates.Length - 1;
                    bool holdsPendingRecovery = !isLastCandidate
                        && HoldsPendingRecovery(candidate.RootDirectory);
                    RecordRootOutcome(candidate, isLastCandidate || holdsPendingRecovery ? "blocked" : "fallback", error);
                    if (isLastCandidate)
                    {
                        throw StorageUnavailable(firstFailure);
                    }
                    if (holdsPendingRecovery)
                    {
                        // 高权限旧版替换保存着唯一恢复记录；回退到当前用户缓存会放弃它。
                        throw StorageUnavailable(error);
                    }
                }
            }
            // Only reached with an empty candidate array, which ResolveCandidateRoots never
            // returns.
            throw StorageUnavailable(firstFailure);
        }

        /// <summary>
        /// Order matters: parents are checked for reparse points before the root is created inside
        /// them, and the root gets its ACL before the artifacts folder beneath it. Any exception
        /// here marks the candidate as failed.
        /// </summary>
        private static void PrepareRoot(InstallerCacheRoot candidate)
        {
            EnsureSafeParentDirectory(candidate.ApplicationDataDirectory, candidate.AllowRedirectedApplicationData);
            EnsureSafeParentDirectory(candidate.ProductDirectory, false);
            SecurityIdentifier owner = ResolveOwner(candidate);
            EnsurePrivateDirectory(candidate.RootDirectory, owner);
            EnsurePrivateDirectory(Path.Combine(candidate.RootDirectory, ArtifactFolderName), owner);
        }

        /// <summary>
        /// An elevated process prefers the CommonApplicationData root and keeps the
        /// LocalApplicationData root as fallback.
        /// </summary>
        private static InstallerCacheRoot[] ResolveCandidateRoots()
        {
            var userRoot = CreateRoot(Environment.SpecialFolder.LocalApplicationData, false);
            if (!WindowsProcessSecurity.IsCurrentProcessElevated())
            {
                return new[] { userRoot };
            }

            var sharedRoot = CreateRoot(Environment.SpecialFolder.CommonApplicationData, true);
            return new[] { sharedRoot, userRoot };
        }

        /// <summary>
        /// Only the per-user application data folder itself may be a reparse point; the product
        /// folder beneath it never may, in either root.
        /// </summary>
        private static InstallerCacheRoot CreateRoot(Environment.SpecialFolder applicationDataFolder, bool shared)
        {
            string applicationDataDirectory = Environment.GetFolderPath(applicationDataFolder);
            string productDirectory = Path.Combine(applicationDataDirectory, "Galrinor CN");
            return new InstallerCacheRoot
            {
                ApplicationDataDirectory = applicationDataDirectory,
                ProductDirectory = productDirectory,
                RootDirectory = Path.Combine(productDirectory, "Galrinor CN Installer"),
                AllowRedirectedApplicationData = !shared,
                Shared = shared,
                TraceContext = shared ? "shared" : "user"
            };
        }

        /// <summary>
        /// The shared root is owned by the Administrators group rather than the elevated user. The
        /// user root is owned by the current user's SID, and a missing SID fails that candidate.
        /// </summary>
        private static SecurityIdentifier ResolveOwner(InstallerCacheRoot candidate)
        {
            if (candidate.Shared)
            {
                return new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            }
            SecurityIdentifier owner = WindowsIdentity.GetCurrent().User;
            if (owner == null)
            {
                throw new InvalidOperationException("无法确定当前 Windows 用户身份。");
            }
            return owner;
        }

        /// <summary>
        /// Any error while checking counts as no record, which lets SelectUsableRoot fall back.
        /// </summary>
        private static bool HoldsPendingRecovery(string rootDirectory)
        {
            try
            {
                return File.Exists(Path.Combine(rootDirectory, "legacy-replacement.json"));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void RecordRootOutcome(InstallerCacheRoot candidate, string outcome, Exception error)
        {
            InstallerPerformanceLog.RecordOutcome(
                CacheRootStage,
                candidate.TraceContext,
                outcome,
                InstallerPerformanceLog.ErrorCode(error));
        }

        /// <summary>
        /// Every storage failure maps to the ArtifactUnavailable exit code with the
        /// "storageUnavailable" token, keeping the cause as the inner exception.
        /// </summary>
        private static InstallerFailureException StorageUnavailable(Exception error)
        {
            return new InstallerFailureException(InstallerExitCodes.ArtifactUnavailable, "storageUnavailable", error);
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the reparse-point test applies only when
        /// allowReparsePoint is false. A directory that still does not exist after creation fails
        /// in every case.
        /// </summary>
        private static void EnsureSafeParentDirectory(string path, bool allowReparsePoint)
        {
            Directory.CreateDirectory(path);
            var directory = new DirectoryInfo(path);
            directory.Refresh();
            if (!directory.Exists || !allowReparsePoint && ((directory.Attributes & FileAttributes.ReparsePoint) != 0))
            {
                throw new IOException("安装缓存父目录不能是重解析点。");
            }
        }

        /// <summary>
        /// A root that is a reparse point is refused before its ACL is touched, so permissions are
        /// not applied through a link. If the new ACL cannot be set, the existing one is accepted
        /// only when IsPrivateDirectory confirms it already keeps other principals from changing
        /// the contents. Otherwise the original exception is rethrown.
        /// </summary>
        private static void EnsurePrivateDirectory(string path, SecurityIdentifier owner)
        {
            Directory.CreateDirectory(path);
            var directory = new DirectoryInfo(path);
            directory.Refresh();
            if (!directory.Exists || (directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("安装缓存目录不能是重解析点。");
            }

            try
            {
                Directory.SetAccessControl(path, PrivateDirectorySecurity(owner));
            }
            catch (Exception)
            {
                // SYSTEM 元数据读取不具备政策修改权限时，管理员 ACL 已经足以隔离标准用户。
                if (!IsPrivateDirectory(path, owner))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds a protected DACL: inherited parent rules are blocked and not copied. The owner,
        /// SYSTEM and Administrators each get full control, which subfolders and files inherit.
        /// </summary>
        private static DirectorySecurity PrivateDirectorySecurity(SecurityIdentifier owner)
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(owner);
            AddFullControl(security, owner);
            AddFullControl(security, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
            AddFullControl(security, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            return security;
        }

        private static void AddFullControl(DirectorySecurity security, SecurityIdentifier identity)
        {
            security.AddAccessRule(new FileSystemAccessRule(
                identity,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        /// <summary>
        /// The owner must be the expected owner, Administrators or SYSTEM. Every allow rule for any
        /// other SID, inherited rules included, must grant no mutating right. Deny rules are
        /// skipped because they only remove access, CREATOR OWNER is tolerated, and any error
        /// yields false.
        /// </summary>
        private static bool IsPrivateDirectory(string path, SecurityIdentifier owner)
        {
            try
            {
                var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                var creatorOwner = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);
                DirectorySecurity security = Directory.GetAccessControl(
                    path,
                    AccessControlSections.Access | AccessControlSections.Owner);
                var trustedOwner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                if (trustedOwner == null || !owner.Equals(trustedOwner)
                    && !administrators.Equals(trustedOwner)
                    && !system.Equals(trustedOwner))
                {
                    return false;
                }

                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    var identity = rule.IdentityReference as SecurityIdentifier;
                    if (identity == null)
                    {
                        // 无法识别的主体可能按宿主规则把调用者映射为有效授权。
                        return false;
                    }
                    if (rule.AccessControlType == AccessControlType.Deny)
                    {
                        continue;
                    }
                    if (!owner.Equals(identity)
                        && !administrators.Equals(identity)
                        && !system.Equals(identity)
                        && !creatorOwner.Equals(identity)
                        && HasMutatingRights(rule))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Read-only grants such as ReadData or ReadAndExecute pass. Any write, append, attribute,
        /// delete, permission or ownership right counts as mutating.
        /// </summary>
        private static bool HasMutatingRights(FileSystemAccessRule rule)
        {
            const FileSystemRights mutatingRights =
                FileSystemRights.WriteData
                | FileSystemRights.AppendData
                | FileSystemRights.WriteExtendedAttributes
                | FileSystemRights.DeleteSubdirectoriesAndFiles
                | FileSystemRights.WriteAttributes
                | FileSystemRights.Delete
                | FileSystemRights.ChangePermissions
                | FileSystemRights.TakeOwnership;
            return (rule.FileSystemRights & mutatingRights) != 0;
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '.', '-' and '_'. Example: "1.2.3 beta" becomes
        /// "1.2.3beta". Null, empty, or no allowed characters gives "none".
        /// </summary>
        private static string SanitizeToken(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "none";
            }
            var builder = new StringBuilder();
            foreach (char character in value)
            {
                if ((character >= 'a' && character <= 'z')
                    || (character >= 'A' && character <= 'Z')
                    || (character >= '0' && character <= '9')
                    || character == '.'
                    || character == '-'
                    || character == '_')
                {
                    builder.Append(character);
                }
            }
            return builder.Length == 0 ? "none" : builder.ToString();
        }

        /// <summary>
        /// Lowercases the value and truncates it to 12 characters, then accepts it only if every
        /// character is a hex digit; anything else becomes "none". Example: "ABCDEF0123456789"
        /// becomes "abcdef012345", while "abc-12" becomes "none". Characters past the twelfth are
        /// never checked.
        /// </summary>
        private static string SanitizeDigestPrefix(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "none";
            }
            string normalized = value.ToLowerInvariant();
            if (normalized.Length > 12)
            {
                normalized = normalized.Substring(0, 12);
            }
            foreach (char character in normalized)
            {
                if ((character < 'a' || character > 'f') && (character < '0' || character > '9'))
                {
                    return "none";
                }
            }
            return normalized;
        }

        /// <summary>
        /// Describes one candidate: the application data folder, the product folder inside it and
        /// the installer root inside that. It also records whether the first may be a reparse
        /// point, whether the root is machine-wide, and the context token used when reporting the
        /// outcome.
        /// </summary>
        private sealed class InstallerCacheRoot
        {
            public string ApplicationDataDirectory;
            public string ProductDirectory;
            public string RootDirectory;
            public bool AllowRedirectedApplicationData;
            public bool Shared;
            public string TraceContext;
        }
    }
}
