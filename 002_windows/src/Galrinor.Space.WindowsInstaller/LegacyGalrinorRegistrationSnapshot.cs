/*
 * Records the exact registry values of an older installation's registration so they can later be
 * deleted only if unchanged. Capture builds the expected uninstall command from the registration's
 * location and scope. In each 32-bit and 64-bit view, the install key's location and the uninstall
 * key's command must both match or both miss, and matching pairs have every value snapshotted.
 * RemoveUnchanged reopens each captured pair, throws on the first one that differs from its
 * snapshot, and deletes both keys. It then rescans every view and throws if any key still points
 * at the old directory or command.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Galrinor.Space.WindowsInstaller
{
    internal sealed class LegacyGalrinorRegistrationSnapshot
    {
        private const string InstallKeyPrefix = @"SOFTWARE\";
        private const string UninstallKeyPrefix = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string AppRegistrationId = "f160a86b-5726-553b-9fff-d78743c4373f";
        /// <summary>
        /// Taken from the registration at capture and reused for removal and the final rescan.
        /// </summary>
        private readonly RegistryHive hive;
        private readonly string legacyDirectory;
        /// <summary>
        /// The quoted uninstaller path plus the mode argument; the rescan uses it to find
        /// leftovers.
        /// </summary>
        private readonly string expectedUninstallCommand;
        /// <summary>
        /// Holds one entry per view where the registration matched. It may be empty, in which case
        /// RemoveUnchanged only rescans.
        /// </summary>
        private readonly List<RegistrationEntry> entries;

        private LegacyGalrinorRegistrationSnapshot(
            RegistryHive registrationHive,
            string normalizedLegacyDirectory,
            string uninstallCommand,
            List<RegistrationEntry> registrationEntries)
        {
            hive = registrationHive;
            legacyDirectory = normalizedLegacyDirectory;
            expectedUninstallCommand = uninstallCommand;
            entries = registrationEntries;
        }

        public static LegacyGalrinorRegistrationSnapshot Capture(IdeRegistration registration)
        {
            if (registration == null)
            {
                throw IdentityFailure();
            }

            string normalizedDirectory = WindowsIdeIdentity.NormalizeInstallDirectory(registration.InstallLocation);
            if (normalizedDirectory == null)
            {
                throw IdentityFailure();
            }

            // The mode comes from registration.Scope while the keys are opened in
            // registration.Hive; the two are read independently. Example: User scope and <dir>
            // give "\"<dir>\\<uninstaller>.exe\" /currentuser".
            string modeArgument = registration.Scope == IdeInstallScope.User
                ? "/currentuser"
                : "/allusers";
            string uninstallerPath = WindowsIdeIdentity.NormalizePath(
                System.IO.Path.Combine(normalizedDirectory, "Uninstall GalrinorCN.exe"));
            if (uninstallerPath == null)
            {
                throw IdentityFailure();
            }
            string expectedCommand = Quote(uninstallerPath) + " " + modeArgument;

            RegistryView[] views = { RegistryView.Registry32, RegistryView.Registry64 };
            List<RegistrationEntry> capturedEntries = new List<RegistrationEntry>();
            foreach (RegistryView view in views)
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(registration.Hive, view))
                using (RegistryKey installKey = baseKey.OpenSubKey(InstallKeyPath, false))
                using (RegistryKey uninstallKey = baseKey.OpenSubKey(UninstallKeyPath, false))
                {
                    string installDirectory = installKey == null
                        ? null
                        : WindowsIdeIdentity.NormalizeInstallDirectory(installKey.GetValue("InstallLocation") as string);
                    string uninstallCommand = uninstallKey == null
                        ? null
                        : uninstallKey.GetValue("UninstallString") as string;
                    // Both comparisons are case-insensitive, and a missing key or value compares
                    // as null and does not match.
                    bool installMatches = String.Equals(installDirectory, normalizedDirectory, StringComparison.OrdinalIgnoreCase);
                    bool uninstallMatches = String.Equals(uninstallCommand, expectedCommand, StringComparison.OrdinalIgnoreCase);
                    // A view where neither value points at this install is skipped, even if keys
                    // there belong to another location.
                    if (!installMatches && !uninstallMatches)
                    {
                        continue;
                    }
                    // A half match, a missing partner key or any subkey throws, because the pair
                    // can then only be compared value by value if it is flat and complete.
                    if (installKey == null || uninstallKey == null || !installMatches || !uninstallMatches ||
                        installKey.SubKeyCount != 0 || uninstallKey.SubKeyCount != 0)
                    {
                        throw IdentityFailure();
                    }

                    // Snapshots are taken while the checked keys are still open, so they reflect
                    // those same keys.
                    capturedEntries.Add(new RegistrationEntry(
                        view,
                        RegistryKeySnapshot.Capture(installKey),
                        RegistryKeySnapshot.Capture(uninstallKey)));
                }
            }

            return new LegacyGalrinorRegistrationSnapshot(registration.Hive, normalizedDirectory, expectedCommand, capturedEntries);
        }

        /// <summary>
        /// Entries are removed in capture order. If one throws, keys already deleted in earlier
        /// views stay deleted.
        /// </summary>
        public void RemoveUnchanged()
        {
            foreach (RegistrationEntry entry in entries)
            {
                RemoveEntry(entry);
            }
            // The rescan catches keys that were absent at capture or recreated since and still map
            // to the legacy directory or command.
            if (HasLegacyMapping())
            {
                throw IdentityFailure();
            }
        }

        private void RemoveEntry(RegistrationEntry entry)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, entry.View))
            {
                bool hasInstall;
                bool hasUninstall;
                using (RegistryKey installKey = baseKey.OpenSubKey(InstallKeyPath, true))
                using (RegistryKey uninstallKey = baseKey.OpenSubKey(UninstallKeyPath, true))
                {
                    hasInstall = installKey != null;
                    hasUninstall = uninstallKey != null;
                    // Both keys already gone counts as done for that view.
                    if (!hasInstall && !hasUninstall)
                    {
                        return;
                    }
                    // Any lone key, new subkey, or value differing in name, kind or raw content
                    // throws before anything in this view is deleted.
                    if (!hasInstall || !hasUninstall || installKey.SubKeyCount != 0 || uninstallKey.SubKeyCount != 0 ||
                        !entry.InstallKey.Matches(installKey) || !entry.UninstallKey.Matches(uninstallKey))
                    {
                        throw IdentityFailure();
                    }
                }

                // The keys are closed before deletion. Passing true makes a key that vanished
                // since the check throw instead of passing silently.
                baseKey.DeleteSubKey(InstallKeyPath, true);
                baseKey.DeleteSubKey(UninstallKeyPath, true);
            }
        }

        private bool HasLegacyMapping()
        {
            RegistryView[] views = { RegistryView.Registry32, RegistryView.Registry64 };
            foreach (RegistryView view in views)
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey installKey = baseKey.OpenSubKey(InstallKeyPath, false))
            using (RegistryKey uninstallKey = baseKey.OpenSubKey(UninstallKeyPath, false))
            {
                string installDirectory = installKey == null
                    ? null
                    : WindowsIdeIdentity.NormalizeInstallDirectory(installKey.GetValue("InstallLocation") as string);
                string uninstallCommand = uninstallKey == null
                    ? null
                    : uninstallKey.GetValue("UninstallString") as string;
                // One matching value is enough here, unlike in Capture, so a half-removed
                // registration still counts as a mapping.
                if (String.Equals(installDirectory, legacyDirectory, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(uninstallCommand, expectedUninstallCommand, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static string InstallKeyPath
        {
            get { return InstallKeyPrefix + AppRegistrationId; }
        }

        private static string UninstallKeyPath
        {
            get { return UninstallKeyPrefix + AppRegistrationId; }
        }

        private static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Every mismatch uses the same exit code and message key, so the exception does not say
        /// which check failed.
        /// </summary>
        private static InstallerFailureException IdentityFailure()
        {
            return new InstallerFailureException(InstallerExitCodes.IdentityInvalid, "identityInvalid");
        }

        private sealed class RegistrationEntry
        {
            public RegistrationEntry(RegistryView view, RegistryKeySnapshot installKey, RegistryKeySnapshot uninstallKey)
            {
                View = view;
                InstallKey = installKey;
                UninstallKey = uninstallKey;
            }

            public RegistryView View { get; private set; }

            public RegistryKeySnapshot InstallKey { get; private set; }

            public RegistryKeySnapshot UninstallKey { get; private set; }
        }

        private sealed class RegistryKeySnapshot
        {
            private readonly RegistryValueSnapshot[] values;

            private RegistryKeySnapshot(RegistryValueSnapshot[] capturedValues)
            {
                values = capturedValues;
            }

            /// <summary>
            /// Names are sorted ordinally so Matches can compare by position. Values are read
            /// without expanding environment variables, so expandable strings are kept as stored.
            /// </summary>
            public static RegistryKeySnapshot Capture(RegistryKey key)
            {
                string[] names = key.GetValueNames();
                Array.Sort(names, StringComparer.Ordinal);
                RegistryValueSnapshot[] capturedValues = new RegistryValueSnapshot[names.Length];
                for (int index = 0; index < names.Length; index++)
                {
                    string name = names[index];
                    capturedValues[index] = new RegistryValueSnapshot(
                        name,
                        key.GetValueKind(name),
                        key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                }
                return new RegistryKeySnapshot(capturedValues);
            }

            /// <summary>
            /// Fails on new subkeys, a different value count, or any position whose name
            /// (case-sensitive), kind or raw value differs. Example: a snapshot [DisplayName,
            /// InstallLocation] against a key with an added "Extra" gives lengths 2 and 3, so the
            /// match fails.
            /// </summary>
            public bool Matches(RegistryKey key)
            {
                if (key == null || key.SubKeyCount != 0)
                {
                    return false;
                }

                string[] names = key.GetValueNames();
                Array.Sort(names, StringComparer.Ordinal);
                if (names.Length != values.Length)
                {
                    return false;
                }

                for (int index = 0; index < values.Length; index++)
                {
                    RegistryValueSnapshot value = values[index];
                    string name = names[index];
                    if (!String.Equals(name, value.Name, StringComparison.Ordinal) ||
                        key.GetValueKind(name) != value.Kind ||
                        !value.ValueEquals(key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        private sealed class RegistryValueSnapshot
        {
            private readonly object value;

            public RegistryValueSnapshot(string name, RegistryValueKind kind, object rawValue)
            {
                Name = name;
                Kind = kind;
                // Arrays are copied so the snapshot owns its own byte[] or string[] instance.
                value = CloneValue(rawValue);
            }

            public string Name { get; private set; }

            public RegistryValueKind Kind { get; private set; }

            /// <summary>
            /// If either side is a byte array, both must be byte arrays with equal length and
            /// contents; string arrays are handled the same way. Other values use object.Equals, so
            /// a boxed int and a boxed long with the same number are not equal.
            /// </summary>
            public bool ValueEquals(object current)
            {
                byte[] expectedBytes = value as byte[];
                byte[] currentBytes = current as byte[];
                if (expectedBytes != null || currentBytes != null)
                {
                    return ArrayEquals(expectedBytes, currentBytes);
                }

                string[] expectedStrings = value as string[];
                string[] currentStrings = current as string[];
                if (expectedStrings != null || currentStrings != null)
                {
                    return ArrayEquals(expectedStrings, currentStrings);
                }

                return object.Equals(value, current);
            }

            private static object CloneValue(object rawValue)
            {
                byte[] bytes = rawValue as byte[];
                if (bytes != null)
                {
                    return (byte[])bytes.Clone();
                }

                string[] strings = rawValue as string[];
                if (strings != null)
                {
                    return (string[])strings.Clone();
                }

                return rawValue;
            }

            private static bool ArrayEquals<T>(T[] left, T[] right)
            {
                // This is only reached when at least one side is non-null, so null here means one
                // value is an array and the other is not.
                if (left == null || right == null || left.Length != right.Length)
                {
                    return false;
                }
                for (int index = 0; index < left.Length; index++)
                {
                    if (!object.Equals(left[index], right[index]))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
