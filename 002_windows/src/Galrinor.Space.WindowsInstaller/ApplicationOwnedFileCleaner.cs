/*
 * Deletes, backs up and restores only the files an installer put down, using a manifest of
 * /-separated relative paths held in static state. Initialize loads the manifest into
 * activeManifest, which RemoveMatchingFiles requires when unlisted files are kept and which
 * BackupReplacedFiles always requires. WithReplacementManifest swaps in a different list for the
 * span of one action. Collect walks a tree without entering links and returns relative file and
 * directory lists that the removal, backup, restore and RemoveTree paths all build on.
 * Uninstallers named in TrustAnchors are backed up first and deleted last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Galrinor.Space.WindowsInstaller
{
    /// <summary>
    /// 只删除安装器写入的文件：应用文件清单（每行一个相对应用根目录的路径，以 / 分隔）所列文件，
    /// 或整体生成的目录树。从不跟随重解析点，链接只作为链接删除。
    /// </summary>
    internal static class ApplicationOwnedFileCleaner
    {
        private const int MaximumManifestBytes = 16 * 1024 * 1024;
        private const string GeneratedIconFileName = "galrinor-application.ico";
        /// <summary>
        /// These are compared with root-relative paths, so only uninstallers sitting directly in
        /// the root count as anchors.
        /// </summary>
        private static readonly string[] TrustAnchors = { "Uninstall Galrinor CN.exe", "Uninstall GalrinorCN.exe" };
        /// <summary>
        /// Characters rejected in any manifest segment; ':' also rules out drive-qualified paths
        /// and alternate stream names.
        /// </summary>
        private static readonly char[] InvalidEntryCharacters = { '<', '>', '"', '|', '?', '*', ':' };
        private static HashSet<string> globalManifest;
        /// <summary>
        /// The list every manifest-driven operation reads. It is null until Initialize receives a
        /// path, and WithReplacementManifest replaces it temporarily.
        /// </summary>
        private static HashSet<string> activeManifest;

        public static void Initialize(string manifestPath)
        {
            // A null or empty path clears the manifest, after which the manifest-driven calls
            // throw InvalidOperationException.
            if (string.IsNullOrEmpty(manifestPath))
            {
                globalManifest = activeManifest = null;
                return;
            }
            FileInfo info = new FileInfo(manifestPath);
            // The file must exist, must not be a link and must be at most 16 MiB before it is
            // read.
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length > MaximumManifestBytes)
            {
                throw new InvalidDataException("应用文件清单不可用。");
            }
            globalManifest = activeManifest = new HashSet<string>(
                ParseManifest(File.ReadAllText(manifestPath, Encoding.UTF8)), StringComparer.OrdinalIgnoreCase);
        }

        public static void RemoveMatchingFiles(string directory, string prefix, bool removeUnlistedFiles, Func<bool> canContinue)
        {
            string root = IoPath(directory);
            if (!Directory.Exists(root) || IsReparsePoint(root))
            {
                return;
            }
            HashSet<string> selected = null;
            if (!removeUnlistedFiles)
            {
                if (activeManifest == null)
                {
                    throw new InvalidOperationException("缺少应用文件清单，无法确定安装器拥有的文件。");
                }
                // The prefix is stripped from matching entries to make them relative to directory.
                // It must be empty or end in /, so resources/ turns resources/app.asar into
                // app.asar but does not match resourcesX/file.
                if (prefix.Length > 0 && !prefix.EndsWith("/", StringComparison.Ordinal))
                {
                    throw new ArgumentException("清单前缀必须以 / 结尾。", "prefix");
                }
                selected = new HashSet<string>(activeManifest
                    .Where(entry => entry.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Select(entry => entry.Substring(prefix.Length)), StringComparer.OrdinalIgnoreCase);
            }
            List<string> files = new List<string>();
            List<string> directories = new List<string>();
            Collect(root, "", selected, files, directories);
            // OrderBy puts false before true, so anchor uninstallers are deleted after every other
            // file, and an interruption leaves them in place to be verified again.
            foreach (string file in files.OrderBy(file => TrustAnchors.Contains(file, StringComparer.OrdinalIgnoreCase)))
            {
                // A false canContinue stops before the next delete and also skips the directory
                // cleanup; files already deleted stay deleted.
                if (canContinue != null && !canContinue())
                {
                    return;
                }
                // A failing delete throws out of the method and ends the pass.
                DeleteEntry(Combine(root, file));
            }
            // Collect lists parents before children, so walking backwards removes the deepest
            // folders first; folders that are not empty are left in place.
            for (int index = directories.Count - 1; index >= 0; index--)
            {
                TryRemoveEmpty(Combine(root, directories[index]));
            }
        }

        public static void RemoveEmptyDirectory(string directory)
        {
            string root = IoPath(directory);
            if (Directory.Exists(root) && !IsReparsePoint(root))
            {
                RemoveEmptyTree(root);
            }
        }

        public static void RemoveGeneratedApplicationIcons(string applicationDirectory)
        {
            string root = IoPath(applicationDirectory);
            if (!Directory.Exists(root))
            {
                return;
            }
            foreach (string path in Directory.GetFileSystemEntries(root, GeneratedIconFileName + "*"))
            {
                string name = Path.GetFileName(path);
                // The wildcard also matches names such as galrinor-application.icox, so only the
                // exact name or the name followed by a dot suffix is taken. Real folders are
                // skipped, while links, including folder links, are removed as links.
                if ((name.Equals(GeneratedIconFileName, StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith(GeneratedIconFileName + ".", StringComparison.OrdinalIgnoreCase)) &&
                    (!Directory.Exists(path) || IsReparsePoint(path)))
                {
                    DeleteEntry(path);
                }
            }
        }

        public static void RemoveInstallTypeMarker(string applicationDirectory)
        {
            string marker = Path.Combine(IoPath(applicationDirectory), "resources", "install-type.json");
            // The marker is deleted when it is a file or a link of any kind; a real folder at that
            // path is left alone.
            if (File.Exists(marker) || IsReparsePoint(marker))
            {
                DeleteEntry(marker);
            }
        }

        public static void WithReplacementManifest(string manifest, Action action)
        {
            // Without replacement text, the action runs against the current manifest.
            if (string.IsNullOrEmpty(manifest))
            {
                action();
                return;
            }
            HashSet<string> replacement = new HashSet<string>(ParseManifest(manifest), StringComparer.OrdinalIgnoreCase);
            HashSet<string> previous = activeManifest;
            activeManifest = replacement;
            try
            {
                action();
            }
            finally
            {
                // The previous list is restored even if the action throws, so the replacement
                // never outlives the call.
                activeManifest = previous;
            }
        }

        public static void BackupReplacedFiles(string targetDirectory, string backupDirectory)
        {
            if (activeManifest == null)
            {
                throw new InvalidOperationException("缺少应用文件清单，无法备份被替换的文件。");
            }
            string target = IoPath(targetDirectory);
            string backup = IoPath(backupDirectory);
            // Refusing an existing backup path keeps an earlier backup from being merged into or
            // overwritten.
            if (Directory.Exists(backup) || File.Exists(backup))
            {
                throw new IOException("恢复备份目录已存在。");
            }
            Directory.CreateDirectory(backup);
            try
            {
                // Anchor uninstallers are copied before any other entry.
                foreach (string entry in activeManifest.OrderBy(entry => !TrustAnchors.Contains(entry, StringComparer.OrdinalIgnoreCase)))
                {
                    string source = Combine(target, entry);
                    // Every component from the file up to, but not including, the target root is
                    // checked; for target C:\App and entry a/b.dll that means C:\App\a\b.dll and
                    // then C:\App\a. A link anywhere aborts the whole backup.
                    for (string ancestor = source; ancestor.Length > target.Length; ancestor = Path.GetDirectoryName(ancestor))
                    {
                        if (IsReparsePoint(ancestor))
                        {
                            throw new IOException("安装目录中的应用文件路径包含重解析点：" + entry);
                        }
                    }
                    // Listed files that are absent are simply not backed up.
                    if (!File.Exists(source))
                    {
                        continue;
                    }
                    string destination = Combine(backup, entry);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Copy(source, destination, false);
                }
            }
            catch
            {
                // On any failure the partial backup is removed, with errors from that cleanup
                // ignored, and the original exception is rethrown.
                try
                {
                    LongPathDirectoryRemover.RemoveTree(backup);
                }
                catch (Exception)
                {
                }
                throw;
            }
        }

        /// <summary>
        /// Moves each backed-up file back into the target and returns true only if every one was
        /// moved; a missing backup counts as complete. Files that cannot be restored stay in the
        /// backup folder.
        /// </summary>
        public static bool RestoreMissingFiles(string backupDirectory, string targetDirectory, bool discardReplaced)
        {
            string backup = IoPath(backupDirectory);
            string target = IoPath(targetDirectory);
            if (!Directory.Exists(backup))
            {
                return true;
            }
            List<string> files = new List<string>();
            Collect(backup, "", null, files, new List<string>());
            bool complete = true;
            foreach (string file in files)
            {
                try
                {
                    string source = Combine(backup, file);
                    string destination = Combine(target, file);
                    // A linked source or a real folder at the destination blocks that file. A
                    // linked destination is handled below like an existing file.
                    bool blocked = IsReparsePoint(source) || (Directory.Exists(destination) && !IsReparsePoint(destination));
                    // Ancestors up to the target root must be neither links nor files, so a
                    // restore never writes through a link or onto a file standing where a folder
                    // is needed.
                    for (string ancestor = Path.GetDirectoryName(destination); !blocked && ancestor.Length > target.Length; ancestor = Path.GetDirectoryName(ancestor))
                    {
                        blocked = IsReparsePoint(ancestor) || File.Exists(ancestor);
                    }
                    // An existing destination is deleted only when discardReplaced is set;
                    // otherwise the file stays in the backup and the result becomes false.
                    if (!blocked && (File.Exists(destination) || IsReparsePoint(destination)))
                    {
                        blocked = !discardReplaced;
                        if (discardReplaced)
                        {
                            DeleteEntry(destination);
                        }
                    }
                    if (blocked)
                    {
                        complete = false;
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Move(source, destination);
                }
                catch (IOException)
                {
                    // IO and access errors mark the result incomplete but let the remaining files
                    // go ahead; other exception types propagate.
                    complete = false;
                }
                catch (UnauthorizedAccessException)
                {
                    complete = false;
                }
            }
            return complete;
        }

        /// <summary>
        /// 让已签名的替换卸载器写出其内嵌的应用文件清单（该模式只写清单、不卸载），返回规范文本。
        /// </summary>
        public static string CaptureReplacementManifest(string uninstallerPath, string scope)
        {
            // A GUID-named temp folder keeps captures apart. The finally block deletes it on every
            // outcome and ignores errors, including the case where it was never created.
            string directory = Path.Combine(Path.GetTempPath(), "galrinor-manifest-" + Guid.NewGuid().ToString("N"));
            try
            {
                string mode = scope == "user" ? "/currentuser" : scope == "system" ? "/allusers" : null;
                if (mode == null)
                {
                    throw new ArgumentException("安装范围无效。", "scope");
                }
                Directory.CreateDirectory(directory);
                string output = Path.Combine(directory, "application-files.txt");
                // The uninstaller runs silent and windowless with the scope switch and the quoted
                // manifest output path, and _?= with its own folder comes last.
                ProcessStartInfo start = new ProcessStartInfo(uninstallerPath,
                    "/S " + mode + " \"--write-application-file-manifest=" + output + "\" _?=" + Path.GetDirectoryName(uninstallerPath))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(start))
                {
                    // After 60 seconds the process is killed and the capture fails.
                    if (!process.WaitForExit(60000))
                    {
                        process.Kill();
                        throw new TimeoutException("替换卸载器未在时限内写出应用文件清单。");
                    }
                    // A non-zero exit code or an oversized file fails the capture. A missing
                    // output file also fails, because reading its Length throws.
                    if (process.ExitCode != 0 || new FileInfo(output).Length > MaximumManifestBytes)
                    {
                        throw new InvalidDataException("替换卸载器未能写出应用文件清单。");
                    }
                }
                // The result is the parsed, deduplicated entries joined by line feeds. BOMs, CRLFs
                // and backslashes are normalised, and the text parses again in
                // WithReplacementManifest.
                return string.Join("\n", ParseManifest(File.ReadAllText(output, Encoding.UTF8)));
            }
            catch (Exception error)
            {
                // Every failure, including an invalid scope, is rethrown as a single
                // InstallerFailureException carrying PermissionDenied.
                throw new InstallerFailureException(InstallerExitCodes.PermissionDenied, "replacementVerificationFailed", error);
            }
            finally
            {
                try
                {
                    Directory.Delete(directory, true);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 没有状态文件的历史备份：只有根目录的卸载器仍受信任时才整体删除，卸载器最后删除，以便中断后可再次验证。
        /// </summary>
        public static void RemoveHistoricalBackupFiles(string backupDirectory, Func<bool> canContinue, Func<string, bool> isTrustedUninstaller)
        {
            string backup = IoPath(backupDirectory);
            List<string> files = new List<string>();
            Collect(backup, "", null, files, new List<string>());
            if (files.Count > 0)
            {
                // The first anchor name that exists as a real file, not a link, is checked.
                // Without one, or if the check returns false or throws, nothing is deleted.
                string anchor = TrustAnchors.Select(name => Path.Combine(backup, name))
                    .FirstOrDefault(path => File.Exists(path) && !IsReparsePoint(path));
                bool trusted;
                try
                {
                    trusted = anchor != null && isTrustedUninstaller(anchor);
                }
                catch (Exception)
                {
                    trusted = false;
                }
                if (!trusted)
                {
                    return;
                }
                // With removeUnlistedFiles set to true every file is deleted regardless of the
                // manifest, still leaving the anchor for last.
                RemoveMatchingFiles(backup, "", true, canContinue);
                if (canContinue != null && !canContinue())
                {
                    return;
                }
            }
            // This is reached when the backup had no files or all deletions ran, and it removes
            // only empty folders.
            RemoveEmptyDirectory(backup);
        }

        private static string[] ParseManifest(string text)
        {
            List<string> entries = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A line resources\app.asar followed by CR becomes resources/app.asar. Only CR is
            // trimmed, so other trailing blanks remain and are then rejected.
            foreach (string line in text.TrimStart('\uFEFF').Split('\n'))
            {
                string entry = line.TrimEnd('\r').Replace('\\', '/');
                if (entry.Trim().Length == 0)
                {
                    continue;
                }
                foreach (string segment in entry.Split('/'))
                {
                    // A leading, trailing or doubled / yields an empty segment, so absolute paths
                    // are rejected, as are . and .., names ending in a space or dot, the listed
                    // characters and control characters. One bad line rejects the whole manifest.
                    if (segment.Length == 0 || segment == "." || segment == ".." || segment.EndsWith(" ", StringComparison.Ordinal) ||
                        segment.EndsWith(".", StringComparison.Ordinal) || segment.IndexOfAny(InvalidEntryCharacters) >= 0 ||
                        segment.Any(character => character < ' '))
                    {
                        throw new InvalidDataException("应用文件清单条目无效：" + entry);
                    }
                }
                // Duplicates, compared without regard to case, keep the first spelling and
                // position.
                if (seen.Add(entry))
                {
                    entries.Add(entry);
                }
            }
            // A manifest with no entries is an error rather than an empty list.
            if (entries.Count == 0)
            {
                throw new InvalidDataException("应用文件清单为空。");
            }
            return entries.ToArray();
        }

        // 列出 root 下的文件与链接（selected 为 null 时全部，否则只列清单所列文件），只进入真实目录。
        internal static void Collect(string root, string relative, HashSet<string> selected, List<string> files, List<string> directories)
        {
            DirectoryInfo current = new DirectoryInfo(relative.Length == 0 ? root : Combine(root, relative));
            if (!current.Exists)
            {
                return;
            }
            foreach (FileSystemInfo entry in current.EnumerateFileSystemInfos())
            {
                string path = relative + entry.Name;
                // Only entries with the Directory flag and without the ReparsePoint flag are
                // entered; links, even to folders, are treated as files and never followed.
                bool realDirectory = (entry.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory;
                if (!realDirectory)
                {
                    if (selected == null || selected.Contains(path))
                    {
                        files.Add(path);
                    }
                }
                else if (selected == null || selected.Any(item => item.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    // With a selection, a folder is entered only if a listed entry lies under it;
                    // for the list locales/en.pak, locales is entered and locales/en.pak is listed
                    // if present. Adding the folder before recursing gives the parent-first order
                    // that callers reverse.
                    directories.Add(path);
                    Collect(root, path + "/", selected, files, directories);
                }
            }
        }

        internal static void DeleteEntry(string path)
        {
            // The path must exist, or GetAttributes throws.
            FileAttributes attributes = File.GetAttributes(path);
            // A folder or folder link is deleted non-recursively, so a link goes as a link and a
            // real folder goes only if it is empty.
            if ((attributes & FileAttributes.Directory) != 0)
            {
                Directory.Delete(path, false);
                return;
            }
            // Read-only is cleared only on non-links, so a link is removed without touching its
            // attributes.
            if ((attributes & FileAttributes.ReparsePoint) == 0)
            {
                File.SetAttributes(path, FileAttributes.Normal);
            }
            File.Delete(path);
        }

        internal static bool IsReparsePoint(string path)
        {
            try
            {
                // A missing path counts as not a link; other errors, such as access denial,
                // propagate.
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
        }

        internal static string IoPath(string path)
        {
            string full = Path.GetFullPath(path);
            return Path.DirectorySeparatorChar == '\\' ? ApplicationCopyFileSystem.Extended(full) : full;
        }

        private static string Combine(string root, string relative)
        {
            return Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        private static bool RemoveEmptyTree(string directory)
        {
            bool empty = true;
            foreach (FileSystemInfo entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
            {
                bool realDirectory = (entry.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory;
                // The recursive call still runs for each real subfolder after empty becomes false,
                // so empty subtrees are pruned beside files, while any file or link keeps this
                // folder.
                empty &= realDirectory && RemoveEmptyTree(entry.FullName);
            }
            return empty && TryRemoveEmpty(directory);
        }

        /// <summary>
        /// Returns false instead of throwing when the folder is not empty, is in use or cannot be
        /// deleted.
        /// </summary>
        private static bool TryRemoveEmpty(string directory)
        {
            try
            {
                Directory.Delete(directory, false);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Removes a whole tree with no manifest involved.
    /// </summary>
    internal static class LongPathDirectoryRemover
    {
        /// <summary>
        /// 自底向上删除整棵目录树；链接只删除链接本身，只读文件先清除属性。第一次失败即抛出。
        /// </summary>
        public static void RemoveTree(string path)
        {
            string root = ApplicationOwnedFileCleaner.IoPath(path);
            if (!Directory.Exists(root) && !ApplicationOwnedFileCleaner.IsReparsePoint(root))
            {
                return;
            }
            // When the root itself is a link, only the link is deleted. Otherwise its files and
            // links go first, then its folders deepest-first, then the root.
            if (!ApplicationOwnedFileCleaner.IsReparsePoint(root))
            {
                List<string> files = new List<string>();
                List<string> directories = new List<string>();
                ApplicationOwnedFileCleaner.Collect(root, "", null, files, directories);
                foreach (string file in files)
                {
                    ApplicationOwnedFileCleaner.DeleteEntry(Path.Combine(root, file.Replace('/', Path.DirectorySeparatorChar)));
                }
                for (int index = directories.Count - 1; index >= 0; index--)
                {
                    Directory.Delete(Path.Combine(root, directories[index].Replace('/', Path.DirectorySeparatorChar)), false);
                }
            }
            ApplicationOwnedFileCleaner.DeleteEntry(root);
        }
    }
}
