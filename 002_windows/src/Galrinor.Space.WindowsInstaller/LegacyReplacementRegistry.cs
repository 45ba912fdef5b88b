using Microsoft.Win32;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class LegacyReplacementRegistry
    {
        private const string BackupRoot = @"SOFTWARE\Galrinor Installer\Replacement";
        private const string InstallKeyPrefix = @"SOFTWARE\";
        private const string UninstallKeyPrefix = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string AppRegistrationId = "f160a86b-5726-553b-9fff-d78743c4373f";

        /// <summary>
        /// The identifier is appended as given, so one containing backslashes adds further key
        /// levels.
        /// </summary>
        public static string CreateBackupKey(string identifier)
        {
            return BackupRoot + "\\" + identifier;
        }

        public static void BackupAndRemove(string scope, string backupKey)
        {
            RegistryHive hive = ParseHive(scope);
            RegistryView[] views = { RegistryView.Registry32, RegistryView.Registry64 };
            foreach (RegistryView view in views)
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                {
                    // A key missing in a view leaves no backup for it, and Restore then leaves
                    // that key's current state in that view untouched.
                    BackupAndRemoveKey(baseKey, InstallKeyPrefix + AppRegistrationId, backupKey + "\\install");
                    BackupAndRemoveKey(baseKey, UninstallKeyPrefix + AppRegistrationId, backupKey + "\\uninstall");
                }
            }
        }

        public static void Restore(string scope, string backupKey)
        {
            RegistryHive hive = ParseHive(scope);
            RegistryView[] views = { RegistryView.Registry32, RegistryView.Registry64 };
            foreach (RegistryView view in views)
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                {
                    RestoreKey(baseKey, backupKey + "\\install", InstallKeyPrefix + AppRegistrationId);
                    RestoreKey(baseKey, backupKey + "\\uninstall", UninstallKeyPrefix + AppRegistrationId);
                }
            }
        }

        public static void DeleteBackup(string scope, string backupKey)
        {
            RegistryHive hive = ParseHive(scope);
            RegistryView[] views = { RegistryView.Registry32, RegistryView.Registry64 };
            foreach (RegistryView view in views)
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                {
                    baseKey.DeleteSubKeyTree(backupKey, false);
                }
            }
        }

        private static void BackupAndRemoveKey(RegistryKey baseKey, string sourcePath, string backupPath)
        {
            using (RegistryKey source = baseKey.OpenSubKey(sourcePath, false))
            {
                if (source == null)
                {
                    return;
                }

                // Copying finishes before the source is deleted, so an exception while copying
                // leaves the original key in place.
                using (RegistryKey destination = baseKey.CreateSubKey(backupPath))
                {
                    CopyKey(source, destination);
                }
            }

            // Passing false means a source that vanished after the copy does not throw.
            baseKey.DeleteSubKeyTree(sourcePath, false);
        }

        private static void RestoreKey(RegistryKey baseKey, string backupPath, string destinationPath)
        {
            using (RegistryKey source = baseKey.OpenSubKey(backupPath, false))
            {
                if (source == null)
                {
                    return;
                }

                // The destination is cleared first so values or subkeys added after the backup do
                // not survive the restore.
                baseKey.DeleteSubKeyTree(destinationPath, false);
                using (RegistryKey destination = baseKey.CreateSubKey(destinationPath))
                {
                    CopyKey(source, destination);
                }
            }
        }

        private static void CopyKey(RegistryKey source, RegistryKey destination)
        {
            foreach (string valueName in source.GetValueNames())
            {
                // Values are read without expanding environment variables and written with their
                // original kind, so expandable strings keep their placeholders.
                destination.SetValue(valueName, source.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames), source.GetValueKind(valueName));
            }

            // Recurses into every subkey, so the whole tree is copied.
            foreach (string subKeyName in source.GetSubKeyNames())
            {
                using (RegistryKey sourceChild = source.OpenSubKey(subKeyName, false))
                using (RegistryKey destinationChild = destination.CreateSubKey(subKeyName))
                {
                    CopyKey(sourceChild, destinationChild);
                }
            }
        }

        private static RegistryHive ParseHive(string scope)
        {
            // Only the exact string "system" selects LocalMachine; every other value, including
            // null, selects CurrentUser.
            return scope == "system" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
        }
    }
}
