using System;
using System.Collections.Generic;
using System.IO;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class WindowsIdeIdentity
    {
        /// <summary>
        /// Returns the full path without a trailing separator. Returns null for relative,
        /// wildcarded or device-prefixed (\\?\ or \\.\) input, and for a bare drive or share root.
        /// Example: "C:\Apps\Galrinor\" gives "C:\Apps\Galrinor", while "C:\" gives null.
        /// </summary>
        public static string NormalizeInstallDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
                path.IndexOfAny(new[] { '*', '?' }) >= 0 || !IsFullyQualified(path) ||
                path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
            {
                return null;
            }
            try
            {
                string full = Path.GetFullPath(path).TrimEnd('\\', '/');
                string root = Path.GetPathRoot(Path.GetFullPath(path)).TrimEnd('\\', '/');
                return full.Length == 0 || string.Equals(full, root, StringComparison.OrdinalIgnoreCase) ? null : full;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string NormalizePath(string path)
        {
            return NormalizeInstallDirectory(path);
        }

        /// <summary>
        /// Returns false for a relative path or any failure. Missing components are skipped, so a
        /// not-yet-created path still passes.
        /// </summary>
        public static bool HasNoReparsePoint(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !IsFullyQualified(path))
            {
                return false;
            }
            try
            {
                for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                {
                    try
                    {
                        if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        {
                            return false;
                        }
                    }
                    catch (FileNotFoundException) { }
                    catch (DirectoryNotFoundException) { }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The uninstaller argument must resolve to the uninstaller inside the directory itself.
        /// Both it and the application must be plain files signed by the manifest's expected
        /// signer, and any exception means false.
        /// </summary>
        public static bool IsSafeExistingGalrinorInstallation(string directory, string uninstaller, InstallerManifest manifest)
        {
            try
            {
                string normalized = NormalizeInstallDirectory(directory);
                if (normalized == null || !Directory.Exists(normalized) || !HasNoReparsePoint(normalized))
                {
                    return false;
                }
                string expectedUninstaller = Path.Combine(normalized, InstallerIdentity.AppUninstallerFileName);
                string application = Path.Combine(normalized, InstallerIdentity.AppExecutableFileName);
                return string.Equals(NormalizePath(uninstaller), expectedUninstaller, StringComparison.OrdinalIgnoreCase) &&
                    IsPlainFile(expectedUninstaller) && IsPlainFile(application) &&
                    AuthenticodeVerifier.IsTrustedFile(expectedUninstaller, manifest.expectedSignerSubject) &&
                    AuthenticodeVerifier.IsTrustedFile(application, manifest.expectedSignerSubject);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsExistingGalrinorInstallation(string normalizedDirectory, InstallerManifest manifest)
        {
            return IsSafeExistingGalrinorInstallation(normalizedDirectory,
                Path.Combine(normalizedDirectory, InstallerIdentity.AppUninstallerFileName), manifest);
        }

        /// <summary>
        /// The expected signer comes first, then the alternate, with empty and duplicate subjects
        /// left out.
        /// </summary>
        public static string[] IdeSignerSubjects(InstallerManifest manifest)
        {
            List<string> subjects = new List<string>();
            foreach (string subject in new[] { manifest.expectedSignerSubject, InstallerIdentity.IdeAlternateSignerSubject })
            {
                if (!string.IsNullOrEmpty(subject) && !subjects.Contains(subject))
                {
                    subjects.Add(subject);
                }
            }
            return subjects.ToArray();
        }

        private static bool IsPlainFile(string path)
        {
            return File.Exists(path) && HasNoReparsePoint(path);
        }

        /// <summary>
        /// Accepts only drive-letter and UNC forms. "C:folder" and "\folder" depend on a current
        /// drive or directory and are refused.
        /// </summary>
        private static bool IsFullyQualified(string path)
        {
            if (Path.DirectorySeparatorChar != '\\')
            {
                return path.StartsWith("/", StringComparison.Ordinal);
            }
            return (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/')) ||
                path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
        }
    }
}
