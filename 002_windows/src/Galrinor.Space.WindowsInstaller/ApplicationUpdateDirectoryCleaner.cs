/*
 * Removes the files the installed application owns from an install directory during uninstall. Run
 * first requires that the directory passes WindowsIdeIdentity.IsSafeExistingGalrinorInstallation
 * or the narrower resume check, and that no application process blocks it. It then cleans every
 * version folder under .galrinor-versions and the update folder. When asked, it also removes
 * launcher copies, generated icons, the install-type marker and top-level owned files. Any
 * exception raised during the cleanup itself is recorded on the performance measurement and turned
 * into a false result.
 */
using System;
using System.ComponentModel;
using System.IO;
using Galrinor.Space.WindowsLauncher;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class ApplicationUpdateDirectoryCleaner
    {
        private const string VersionsDirectoryName = ".galrinor-versions";
        private const string UpdateDirectoryName = ".galrinor-update";
        /// <summary>
        /// Result codes of ApplicationProcessManager.Check that this class acts on; every other
        /// code counts as a blocking process.
        /// </summary>
        private const int NoBlockingProcess = 1;
        private const int ManagedLauncherWithoutUi = 3;

        /// <summary>
        /// Returns true only after all requested removals finish. includeApplicationFiles extends
        /// cleanup from the version and update folders to the install root. preserveLauncher keeps
        /// the per-user and machine-wide launcher folders.
        /// </summary>
        public static bool Run(
            string installDirectory,
            string uninstallerPath,
            InstallerManifest manifest,
            bool includeApplicationFiles,
            bool preserveLauncher)
        {
            // The fallback accepts a directory whose uninstaller still sits at the expected path
            // and passes the signature check, so cleanup can run even when the fuller installation
            // check no longer matches.
            if (!WindowsIdeIdentity.IsSafeExistingGalrinorInstallation(
                installDirectory,
                uninstallerPath,
                manifest)
                && !CanResumeOwnedFileCleanup(installDirectory, uninstallerPath, manifest))
            {
                return false;
            }
            // This check runs before the measurement starts, so a blocked directory returns false
            // without a performance entry.
            if (!EnsureNoBlockingProcess(installDirectory))
            {
                return false;
            }
            InstallerPerformanceMeasurement measurement = InstallerPerformanceLog.Begin(
                "application_owned_file_cleanup", "uninstall");
            try
            {
                // Trailing separators are stripped, so "C:\App\" becomes "C:\App".
                // RemoveOwnedLauncher compares this exact string against the launcher's normalized
                // install directory.
                string applicationDirectory = Path.GetFullPath(installDirectory)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string versionsDirectory = Path.Combine(
                    applicationDirectory, VersionsDirectoryName);
                // The whole versions tree is skipped when HasNoReparsePoint rejects it, so removal
                // is never run through a linked folder.
                if (Directory.Exists(versionsDirectory)
                    && WindowsIdeIdentity.HasNoReparsePoint(versionsDirectory))
                {
                    // Each version subfolder is cleaned with an empty prefix. The versions folder
                    // is only removed afterwards, and only if it ended up empty.
                    foreach (string directory in Directory.GetDirectories(versionsDirectory))
                    {
                        ApplicationOwnedFileCleaner.RemoveMatchingFiles(
                            directory, "", true, null);
                    }
                    ApplicationOwnedFileCleaner.RemoveEmptyDirectory(versionsDirectory);
                }
                ApplicationOwnedFileCleaner.RemoveEmptyDirectory(Path.Combine(
                    applicationDirectory, UpdateDirectoryName));
                if (includeApplicationFiles)
                {
                    if (!preserveLauncher)
                    {
                        // The launcher may live in either the per-user or the machine-wide
                        // application data folder, so both locations are tried.
                        RemoveOwnedLauncher(
                            applicationDirectory,
                            Environment.SpecialFolder.LocalApplicationData);
                        RemoveOwnedLauncher(
                            applicationDirectory,
                            Environment.SpecialFolder.CommonApplicationData);
                    }
                    ApplicationOwnedFileCleaner.RemoveGeneratedApplicationIcons(applicationDirectory);
                    ApplicationOwnedFileCleaner.RemoveInstallTypeMarker(applicationDirectory);
                    ApplicationOwnedFileCleaner.RemoveMatchingFiles(
                        applicationDirectory, "", false, null);
                }
                measurement.Complete("success", 0);
                return true;
            }
            catch (Exception error)
            {
                // A native error code is recorded only for Win32Exception; any other exception
                // logs null.
                Win32Exception win32Error = error as Win32Exception;
                measurement.Complete("failure", InstallerExitCodes.HealthCheckFailed, win32Error == null
                    ? (int?)null : win32Error.NativeErrorCode);
                return false;
            }
        }

        private static bool CanResumeOwnedFileCleanup(
            string directory, string uninstaller, InstallerManifest manifest)
        {
            string normalized = WindowsIdeIdentity.NormalizeInstallDirectory(directory);
            return normalized != null
                && WindowsIdeIdentity.HasNoReparsePoint(normalized)
                && string.Equals(
                    WindowsIdeIdentity.NormalizePath(uninstaller),
                    Path.Combine(normalized, "Uninstall Galrinor CN.exe"),
                    StringComparison.OrdinalIgnoreCase)
                && WindowsIdeIdentity.HasNoReparsePoint(uninstaller)
                && AuthenticodeVerifier.IsTrustedFile(
                    uninstaller, manifest.expectedSignerSubject);
        }

        /// <summary>
        /// Touches a launcher folder only when its install.ini names this same install directory.
        /// Files under resources/launcher/ are removed first. The state file and folder are then
        /// dropped only if the launcher executable is gone.
        /// </summary>
        private static void RemoveOwnedLauncher(
            string installDirectory, Environment.SpecialFolder folder)
        {
            string directory = Path.Combine(Environment.GetFolderPath(folder),
                @"Galrinor CN\Galrinor CN Launcher");
            if (!Directory.Exists(directory) || !WindowsIdeIdentity.HasNoReparsePoint(directory))
            {
                return;
            }
            string statePath = Path.Combine(directory, "install.ini");
            if (!WindowsIdeIdentity.HasNoReparsePoint(statePath))
            {
                return;
            }
            LauncherState state = LauncherState.Read(statePath);
            // An unreadable install.ini, or one that points at another install directory, leaves
            // the launcher folder untouched.
            if (state.ReadFailed
                || !string.Equals(
                    WindowsIdeIdentity.NormalizeInstallDirectory(state.InstallDirectory),
                    installDirectory,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            ApplicationOwnedFileCleaner.RemoveMatchingFiles(
                directory, "resources/launcher/", false, null);
            // If the launcher executable is still present, install.ini is kept alongside it.
            if (!File.Exists(Path.Combine(directory, "Galrinor CN Launcher.exe")))
            {
                File.Delete(statePath);
                ApplicationOwnedFileCleaner.RemoveEmptyDirectory(directory);
            }
        }

        /// <summary>
        /// Makes one stop attempt, and only for the managed-launcher-without-UI state, then checks
        /// again. Any other result, before or after the stop, returns false.
        /// </summary>
        private static bool EnsureNoBlockingProcess(string installDirectory)
        {
            int state = ApplicationProcessManager.Check(installDirectory);
            if (state == ManagedLauncherWithoutUi)
            {
                ApplicationProcessManager.Stop(installDirectory, true);
                state = ApplicationProcessManager.Check(installDirectory);
            }
            return state == NoBlockingProcess;
        }
    }
}
