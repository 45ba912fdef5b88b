/*
 * Copies every file and real directory from a source tree into the install directory and refuses
 * any link it meets in the source or at a target path. While it copies, it drives an installer
 * progress bar, and a performance measurement records bytes, counts and attempts. Run validates
 * the two roots, collects relative paths through ApplicationOwnedFileCleaner.Collect and sums file
 * sizes. It then creates the directory skeleton and copies file by file through CopyFile with
 * bounded retries. CopyFile replaces an existing file by deleting it first and carrying its DACL
 * over. Failures inside the copy come back from Run as an installer exit code instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class ApplicationFileCopier
    {
        /// <summary>
        /// Each file gets up to five copy attempts 200 ms apart. Only IOException and
        /// UnauthorizedAccessException are retried; any other error fails the whole run at once.
        /// </summary>
        private const int Attempts = 5;
        private const uint ProgressSetPosition = 0x402;
        /// <summary>
        /// Progress runs on a 0–30000 scale in proportion to bytes copied; 250,000 of 1,000,000
        /// bytes gives 30000 * 250000 / 1000000 = 7500. The product is computed as a long, so large
        /// totals do not overflow before the division.
        /// </summary>
        private const int ProgressRange = 30000;

        public static int Run(string sourceDirectory, string installDirectory, IntPtr progressWindowHandle)
        {
            InstallerPerformanceMeasurement measurement = InstallerPerformanceLog.Begin("application_file_copy", "nsis");
            long bytes = 0;
            int files = 0, directories = 0, attempts = 0;
            try
            {
                string source = ApplicationOwnedFileCleaner.IoPath(sourceDirectory);
                string target = ApplicationOwnedFileCleaner.IoPath(installDirectory);
                // Equal paths, or one nested inside the other, are rejected because the copy would
                // then read from the tree it is writing into.
                if (!Directory.Exists(source) || ApplicationOwnedFileCleaner.IsReparsePoint(source) ||
                    Contains(source, target) || Contains(target, source))
                {
                    throw new InvalidDataException("应用文件复制目录无效。");
                }
                Directory.CreateDirectory(target);
                // The link check runs after CreateDirectory, so a target that already existed as a
                // link is caught before anything is written through it.
                if (ApplicationOwnedFileCleaner.IsReparsePoint(target))
                {
                    throw new SandboxAccessFailure("linked_path");
                }
                List<string> sourceFiles = new List<string>();
                List<string> sourceDirectories = new List<string>();
                // Paths come back relative with / separators, parents before children. The null
                // selection takes every entry, and links are listed as files, which the size loop
                // below rejects.
                ApplicationOwnedFileCleaner.Collect(source, "", null, sourceFiles, sourceDirectories);
                long total = 0;
                foreach (string file in sourceFiles)
                {
                    string path = Combine(source, file);
                    if (ApplicationOwnedFileCleaner.IsReparsePoint(path))
                    {
                        throw new SandboxAccessFailure("linked_path");
                    }
                    // The total is measured before any copying, so the progress ratio has a fixed
                    // denominator.
                    total += new FileInfo(path).Length;
                }
                foreach (string directory in sourceDirectories)
                {
                    string path = Combine(target, directory);
                    if (ApplicationOwnedFileCleaner.IsReparsePoint(path))
                    {
                        throw new SandboxAccessFailure("linked_path");
                    }
                    // Directories are created in Collect's parent-first order, so every file's
                    // folder exists before the copy loop starts.
                    Directory.CreateDirectory(path);
                    directories++;
                }
                IntPtr progressBar = FindProgressBar(progressWindowHandle);
                int position = -1;
                foreach (string file in sourceFiles)
                {
                    string from = Combine(source, file);
                    // descriptor lives outside the retry loop. If an attempt read the old DACL and
                    // deleted the old file but then failed to copy, the retry finds no destination
                    // yet still reapplies the saved DACL.
                    byte[] descriptor = null;
                    for (int attempt = 1; ; attempt++)
                    {
                        attempts++;
                        try
                        {
                            CopyFile(from, Combine(target, file), ref descriptor);
                            break;
                        }
                        catch (Exception error)
                        {
                            if ((!(error is IOException) && !(error is UnauthorizedAccessException)) || attempt >= Attempts)
                            {
                                throw;
                            }
                            Thread.Sleep(200);
                        }
                    }
                    files++;
                    bytes += new FileInfo(from).Length;
                    // An empty tree (total 0) jumps straight to the full 30000.
                    int next = total == 0 ? ProgressRange : (int)(ProgressRange * bytes / total);
                    // A message is posted only when the scaled value changes, so many small files
                    // within one step cause no extra messages.
                    if (next != position && progressBar != IntPtr.Zero)
                    {
                        position = next;
                        PostProgress(progressBar, next);
                    }
                }
                measurement.Complete("success", 0, null, bytes, files, directories, attempts);
                return 0;
            }
            catch (Exception error)
            {
                // UnauthorizedAccessException and its subclasses map to PermissionDenied; every
                // other failure, such as the invalid-directory InvalidDataException, maps to
                // HealthCheckFailed.
                int code = error is UnauthorizedAccessException ? InstallerExitCodes.PermissionDenied : InstallerExitCodes.HealthCheckFailed;
                measurement.Complete("failure", code, InstallerPerformanceLog.ErrorCode(error), bytes, files, directories, attempts);
                return code;
            }
        }

        // 先删除旧文件再复制，避免通过预置的硬链接以安装器权限写入别处；旧文件的 DACL 写回新文件。
        private static void CopyFile(string source, string destination, ref byte[] descriptor)
        {
            // A link at the destination is refused rather than deleted. An existing directory
            // raises IOException, which Run treats as retryable, so that file is retried until its
            // attempts run out.
            if (File.Exists(destination) || Directory.Exists(destination) || ApplicationOwnedFileCleaner.IsReparsePoint(destination))
            {
                if (ApplicationOwnedFileCleaner.IsReparsePoint(destination))
                {
                    throw new SandboxAccessFailure("linked_path");
                }
                if (Directory.Exists(destination))
                {
                    throw new IOException("目标路径是目录：" + destination);
                }
                // The old DACL is read only on Windows; elsewhere descriptor stays null and
                // nothing is written back after the copy.
                if (Path.DirectorySeparatorChar == '\\')
                {
                    using (InstallFileSecurity security = new InstallFileSecurity(destination, false))
                    {
                        descriptor = security.Read();
                    }
                }
                // Clearing attributes first lets File.Delete remove a read-only file.
                File.SetAttributes(destination, FileAttributes.Normal);
                File.Delete(destination);
            }
            // Overwrite is false, so if something recreates the destination between the delete and
            // the copy, the copy throws IOException instead of writing into it.
            File.Copy(source, destination, false);
            if (descriptor != null)
            {
                using (InstallFileSecurity security = new InstallFileSecurity(destination, true))
                {
                    security.WriteOwnDacl(descriptor);
                }
            }
        }

        private static bool Contains(string parent, string child)
        {
            // Both sides get a trailing separator so that a sibling sharing a prefix is not
            // treated as nested. C:\App against C:\App2 compares C:\App2\ with C:\App\ and gives
            // false, while identical paths give true; case is ignored.
            return (child + Path.DirectorySeparatorChar).StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static string Combine(string root, string relative)
        {
            return Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        private static IntPtr FindProgressBar(IntPtr window)
        {
            // Progress is best-effort: no window, a non-Windows platform or any failure yields
            // IntPtr.Zero, and Run then skips posting.
            if (window == IntPtr.Zero || Path.DirectorySeparatorChar != '\\')
            {
                return IntPtr.Zero;
            }
            try
            {
                StringBuilder className = new StringBuilder(64);
                GetClassName(window, className, className.Capacity);
                // The handle may itself be the progress control. Otherwise the bar is looked up as
                // control 1004 on the first #32770 child window.
                if (className.ToString() == "msctls_progress32")
                {
                    return window;
                }
                IntPtr page = FindWindowEx(window, IntPtr.Zero, "#32770", null);
                return page == IntPtr.Zero ? IntPtr.Zero : GetDlgItem(page, 1004);
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        private static void PostProgress(IntPtr progressBar, int position)
        {
            try
            {
                // PostMessage queues the position in wParam without waiting for the window to
                // handle it, and errors are ignored so progress can never fail the copy.
                PostMessage(progressBar, ProgressSetPosition, new IntPtr(position), IntPtr.Zero);
            }
            catch (Exception)
            {
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, StringBuilder className, int capacity);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDlgItem(IntPtr dialog, int id);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    }
}
