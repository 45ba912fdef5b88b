/*
 * Refreshes and checks the registry entries that tie the app id to an install directory and an
 * uninstaller command. Before touching the registry, it checks the directory, the uninstaller and
 * the main executable's file version against the installer manifest. FinalizeInstallation works on
 * each 32-bit and 64-bit view that already holds a matching key pair: it writes the location,
 * display name, version and both uninstall strings, then reads each value back.
 * IsFinalizedInstallation runs the same checks read-only. Both choose the per-user or per-machine
 * hive from the scope, and both return true only if at least one view holds both keys.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class GalrinorInstallationRegistration
    {
        private const string InstallKeyPrefix = @"SOFTWARE\";
        private const string UninstallKeyPrefix = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string AppRegistrationId = "f160a86b-5726-553b-9fff-d78743c4373f";

        public static bool FinalizeInstallation(
            string installDirectory,
            string uninstallerPath,
            GalrinorInstallScope scope,
            InstallerManifest manifest)
        {
            // Both paths are normalized before any comparison. A null from either normalizer, a
            // failed install check or an executable version that differs from
            // manifest.installerVersion ends the call before any registry key is opened.
            string normalizedDirectory = WindowsIdeIdentity.NormalizeInstallDirectory(installDirectory);
            string uninstaller = WindowsIdeIdentity.NormalizePath(uninstallerPath);
            if (normalizedDirectory == null ||
                uninstaller == null ||
                !WindowsIdeIdentity.IsSafeExistingGalrinorInstallation(normalizedDirectory, uninstaller, manifest) ||
                !HasExpectedGalrinorVersion(normalizedDirectory, manifest.installerVersion))
            {
                return false;
            }

            // The uninstaller must be exactly the fixed uninstaller file inside the install
            // directory, compared case-insensitively, so any other uninstaller path is refused
            // here even if it passed the earlier check.
            string expectedUninstaller = WindowsIdeIdentity.NormalizePath(
                Path.Combine(normalizedDirectory, "Uninstall Galrinor CN.exe"));
            if (!String.Equals(uninstaller, expectedUninstaller, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            RegistryHive hive = (scope == GalrinorInstallScope.CurrentUser)
                ? RegistryHive.CurrentUser
                : RegistryHive.LocalMachine;

            // 卸载请求刻意仅携带安装模式，不携带目录、显示名或任意命令元数据。
            string modeArgument = (scope == GalrinorInstallScope.CurrentUser) ? "/currentuser" : "/allusers";
            // Example: CurrentUser with uninstaller <dir>\<uninstaller>.exe gives
            // "\"<dir>\\<uninstaller>.exe\" /currentuser", and the quiet form appends " /S". Every
            // other scope value gives /allusers and the LocalMachine hive.
            string uninstallCommand = Quote(uninstaller) + " " + modeArgument;
            string quietUninstallCommand = uninstallCommand + " /S";

            // Each view is handled on its own, and a view with neither key is skipped, so a
            // registration in only one view is enough.
            RegistryView[] views = { RegistryView.Registry32, RegistryView.Registry64 };
            bool foundIdentity = false;
            foreach (RegistryView view in views)
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey installKey = baseKey.OpenSubKey(InstallKeyPrefix + AppRegistrationId, true))
                using (RegistryKey uninstallKey = baseKey.OpenSubKey(UninstallKeyPrefix + AppRegistrationId, true))
                {
                    if (installKey == null && uninstallKey == null)
                    {
                        continue;
                    }
                    // Failure cases are a lone key, a stored InstallLocation that normalizes to
                    // another directory, or an UninstallString other than the expected command. So
                    // values are only refreshed on a registration that already points at this
                    // directory and uninstaller.
                    if (installKey == null || uninstallKey == null ||
                        !HasExpectedInstallDirectory(installKey, normalizedDirectory) ||
                        !HasExpectedUninstallCommand(uninstallKey, uninstallCommand))
                    {
                        return false;
                    }

                    // The keys were opened writable, and every value is overwritten as a plain
                    // string.
                    installKey.SetValue("InstallLocation", normalizedDirectory, RegistryValueKind.String);
                    uninstallKey.SetValue("DisplayName", "Galrinor CN " + manifest.installerVersion, RegistryValueKind.String);
                    uninstallKey.SetValue("DisplayVersion", manifest.installerVersion, RegistryValueKind.String);
                    uninstallKey.SetValue("UninstallString", uninstallCommand, RegistryValueKind.String);
                    uninstallKey.SetValue("QuietUninstallString", quietUninstallCommand, RegistryValueKind.String);
                    // Every written value is read back, so a write that did not stick, or was
                    // changed in the meantime, is reported as failure.
                    if (!HasExpectedInstallDirectory(installKey, normalizedDirectory) ||
                        !HasExpectedValue(uninstallKey, "DisplayName", "Galrinor CN " + manifest.installerVersion) ||
                        !HasExpectedValue(uninstallKey, "DisplayVersion", manifest.installerVersion) ||
                        !HasExpectedValue(uninstallKey, "UninstallString", uninstallCommand) ||
                        !HasExpectedValue(uninstallKey, "QuietUninstallString", quietUninstallCommand))
                    {
                        return false;
                    }
                    foundIdentity = true;
                }
            }
            // Stays false when no view held the keys at all.
            return foundIdentity;
        }

        public static bool IsFinalizedInstallation(
            string installDirectory,
            string uninstallerPath,
            GalrinorInstallScope scope,
            InstallerManifest manifest)
        {
            string normalizedDirectory = WindowsIdeIdentity.NormalizeInstallDirectory(installDirectory);
            string uninstaller = WindowsIdeIdentity.NormalizePath(uninstallerPath);
            if (normalizedDirectory == null ||
                uninstaller == null ||
                !WindowsIdeIdentity.IsSafeExistingGalrinorInstallation(normalizedDirectory, uninstaller, manifest) ||
                !HasExpectedGalrinorVersion(normalizedDirectory, manifest.installerVersion))
            {
                return false;
            }

            // There is no check here that the uninstaller is the fixed file in the directory. The
            // registry values only have to match the command built from the path passed in.
            string modeArgument = (scope == GalrinorInstallScope.CurrentUser) ? "/currentuser" : "/allusers";
            string uninstallCommand = Quote(uninstaller) + " " + modeArgument;
            RegistryHive hive = (scope == GalrinorInstallScope.CurrentUser)
                ? RegistryHive.CurrentUser
                : RegistryHive.LocalMachine;

            bool foundIdentity = false;
            RegistryView[] views = { RegistryView.Registry32, RegistryView.Registry64 };
            // Keys are opened read-only. All four values FinalizeInstallation writes must match,
            // so a registration with only a correct UninstallString is not reported as finalized.
            foreach (RegistryView view in views)
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey installKey = baseKey.OpenSubKey(InstallKeyPrefix + AppRegistrationId, false))
            using (RegistryKey uninstallKey = baseKey.OpenSubKey(UninstallKeyPrefix + AppRegistrationId, false))
            {
                if (installKey == null && uninstallKey == null)
                {
                    continue;
                }
                if (installKey == null || uninstallKey == null ||
                    !HasExpectedInstallDirectory(installKey, normalizedDirectory) ||
                    !HasExpectedValue(uninstallKey, "DisplayName", "Galrinor CN " + manifest.installerVersion) ||
                    !HasExpectedValue(uninstallKey, "DisplayVersion", manifest.installerVersion) ||
                    !HasExpectedValue(uninstallKey, "UninstallString", uninstallCommand) ||
                    !HasExpectedValue(uninstallKey, "QuietUninstallString", uninstallCommand + " /S"))
                {
                    return false;
                }
                foundIdentity = true;
            }
            return foundIdentity;
        }

        private static bool HasExpectedInstallDirectory(RegistryKey installKey, string expectedDirectory)
        {
            // The stored value is normalized the same way as the expected directory. A missing or
            // non-string value becomes null and fails the comparison.
            string normalized = WindowsIdeIdentity.NormalizeInstallDirectory(installKey.GetValue("InstallLocation") as string);
            return String.Equals(normalized, expectedDirectory, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool HasExpectedGalrinorVersion(string installDirectory, string expectedVersion)
        {
            try
            {
                string executable = Path.Combine(installDirectory, "Galrinor CN.exe");
                string actual = FileVersionInfo.GetVersionInfo(executable).FileVersion;
                return String.Equals(actual == null ? null : actual.Trim(), expectedVersion, StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool HasExpectedUninstallCommand(RegistryKey uninstallKey, string expectedCommand)
        {
            return HasExpectedValue(uninstallKey, "UninstallString", expectedCommand);
        }

        private static bool HasExpectedValue(RegistryKey registryKey, string name, string expectedValue)
        {
            // The comparison is case-insensitive. A missing value, or one stored as a non-string
            // kind, reads as null and fails unless the expected value is null.
            return String.Equals(registryKey.GetValue(name) as string, expectedValue, StringComparison.OrdinalIgnoreCase);
        }

        private static string Quote(string value)
        {
            // Double quotes keep a path with spaces as one argument. Quotes inside the value are
            // not escaped.
            return "\"" + value + "\"";
        }
    }
}
