/*
 * Writes a small INI file beside the helper assembly recording the directory a legacy replacement
 * recovered to. Write normalizes the directory, finds the report path from the assembly's
 * location, refuses a path taken by a directory or reparse point, and overwrites the file. Every
 * failure surfaces as an InstallerFailureException with the artifact-unavailable exit code.
 */
using System;
using System.IO;
using System.Text;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class LegacyReplacementRecoveryReport
    {
        private const string ReportFileName = "legacy-replacement-recovery.ini";
        private const string SectionName = "replacement";
        private const int SchemaVersion = 1;

        public static void Write(string targetDirectory)
        {
            string normalized = WindowsIdeIdentity.NormalizeInstallDirectory(targetDirectory);
            if (normalized == null)
            {
                // An invalid directory is rejected before any file access.
                throw Failure(new ArgumentException("恢复出的安装位置不是规范的绝对路径。"));
            }

            try
            {
                string reportPath = ResolveReportPath();
                EnsureWritableTarget(reportPath);
                // UnicodeEncoding(false, true) writes little-endian UTF-16 with a byte order mark.
                // An existing file is replaced.
                File.WriteAllText(reportPath, FormatContent(normalized), new UnicodeEncoding(false, true));
            }
            catch (InstallerFailureException)
            {
                // Exceptions already in installer form pass through unchanged instead of being
                // wrapped again.
                throw;
            }
            catch (Exception error)
            {
                throw Failure(error);
            }
        }

        private static string FormatContent(string normalizedDirectory)
        {
            StringBuilder builder = new StringBuilder();
            // Example for C:\Apps\Tool: "[replacement]", "schemaVersion=1" and
            // "targetDirectory=C:\Apps\Tool", each ended with CRLF.
            builder.Append("[").Append(SectionName).Append("]").Append("\r\n");
            builder.Append("schemaVersion=").Append(SchemaVersion).Append("\r\n");
            builder.Append("targetDirectory=").Append(normalizedDirectory).Append("\r\n");
            return builder.ToString();
        }

        private static string ResolveReportPath()
        {
            string helperDirectory = Path.GetDirectoryName(typeof(LegacyReplacementRecoveryReport).Assembly.Location);
            // Location is empty when the assembly was not loaded from a file, so there is no
            // directory to write into.
            if (String.IsNullOrEmpty(helperDirectory))
            {
                throw new IOException("无法确定安装 helper 自身所在目录。");
            }
            return Path.Combine(helperDirectory, ReportFileName);
        }

        private static void EnsureWritableTarget(string path)
        {
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(path);
            }
            catch (FileNotFoundException)
            {
                return;
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }

            if ((attributes & FileAttributes.Directory) != 0 || (attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("恢复报告路径已被目录或重解析点占用。");
            }
        }

        private static InstallerFailureException Failure(Exception error)
        {
            return new InstallerFailureException(InstallerExitCodes.ArtifactUnavailable, "storageUnavailable", error);
        }
    }
}
