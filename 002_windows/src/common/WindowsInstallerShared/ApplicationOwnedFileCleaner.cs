using System;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class ApplicationOwnedFileCleaner
    {
        public static void Initialize(string manifestPath) { if (!string.IsNullOrEmpty(manifestPath)) throw new NotImplementedException(); }
        public static void RemoveMatchingFiles(string directory, string prefix, bool removeUnlistedFiles, Func<bool> canContinue) { throw new NotImplementedException(); }
        public static void RemoveEmptyDirectory(string directory) { throw new NotImplementedException(); }
        public static void RemoveGeneratedApplicationIcons(string applicationDirectory) { throw new NotImplementedException(); }
        public static void RemoveInstallTypeMarker(string applicationDirectory) { throw new NotImplementedException(); }
        public static void WithReplacementManifest(string manifest, Action action) { throw new NotImplementedException(); }
        public static void BackupReplacedFiles(string targetDirectory, string backupDirectory) { throw new NotImplementedException(); }
        public static bool RestoreMissingFiles(string backupDirectory, string targetDirectory, bool discardReplaced) { throw new NotImplementedException(); }
        public static string CaptureReplacementManifest(string uninstallerPath, string scope) { throw new NotImplementedException(); }
        public static void RemoveHistoricalBackupFiles(string backupDirectory, Func<bool> canContinue, Func<string, bool> isTrustedUninstaller) { throw new NotImplementedException(); }
    }

    internal static class LongPathDirectoryRemover
    {
        public static void RemoveTree(string path) { throw new NotImplementedException(); }
    }

    internal static class ApplicationFileCopier
    {
        public static int Run(string sourceDirectory, string installDirectory, IntPtr progressWindow) { throw new NotImplementedException(); }
    }

    internal static class ShortcutOwnership
    {
        public static int Evaluate(string shortcutPath, string launcherPath, string installDirectory) { throw new NotImplementedException(); }
    }
}
