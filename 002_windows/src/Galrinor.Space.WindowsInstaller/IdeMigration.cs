/*
 * Locates the IDE's Inno Setup uninstall registrations and classifies the installation, so the
 * installer can decide whether a legacy IDE must be migrated. WindowsIdeDetector reads every known
 * app id from the per-user and per-machine hives in both registry views. It narrows the results to
 * one registration, then checks which executable sits in that directory and whether it carries the
 * expected product name and signature. After migration, VerifyMigration and
 * TryReleaseLegacyExecutable re-read the same registration to confirm the target and remove the
 * legacy executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Galrinor.Space.WindowsInstaller
{
    internal sealed class IdeRegistration
    {
        /// <summary>
        /// Scope is System only for the two system app ids, and Architecture is Arm64 only for the
        /// two Arm64 ids. Any other app id, including an unknown one, yields User and X64.
        /// </summary>
        internal IdeRegistration(string appId, RegistryHive hive, string installLocation, IdeLayout layout)
        {
            AppId = appId;
            Hive = hive;
            InstallLocation = installLocation;
            Layout = layout;
            Scope = appId == InstallerIdentity.X64SystemAppId || appId == InstallerIdentity.Arm64SystemAppId
                ? IdeInstallScope.System
                : IdeInstallScope.User;
            Architecture = appId == InstallerIdentity.Arm64UserAppId || appId == InstallerIdentity.Arm64SystemAppId
                ? IdeArchitecture.Arm64
                : IdeArchitecture.X64;
        }

        public IdeInstallScope Scope { get; private set; }
        public RegistryHive Hive { get; private set; }
        public string AppId { get; private set; }
        public IdeArchitecture Architecture { get; private set; }
        public string InstallLocation { get; private set; }
        public IdeLayout Layout { get; private set; }

        /// <summary>
        /// Returns a copy and leaves this instance unchanged.
        /// </summary>
        internal IdeRegistration WithLayout(IdeLayout layout)
        {
            return new IdeRegistration(AppId, Hive, InstallLocation, layout);
        }
    }

    internal sealed class IdeDetectionResult
    {
        public IdeDetectionResult(IdeDetectionState state, IdeRegistration registration)
        {
            State = state;
            Registration = registration;
        }

        public IdeDetectionState State { get; private set; }
        public IdeRegistration Registration { get; private set; }
    }

    internal sealed class WindowsIdeDetector
    {
        private const string UninstallKeyPrefix = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private static readonly string[] AppIds =
        {
            InstallerIdentity.X64UserAppId, InstallerIdentity.X64SystemAppId,
            InstallerIdentity.Arm64UserAppId, InstallerIdentity.Arm64SystemAppId
        };
        private readonly InstallerManifest manifest;

        public WindowsIdeDetector(InstallerManifest manifest)
        {
            this.manifest = manifest;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failing one decides the state: no
        /// registrations, scope conflict, several registrations, unusable location, competing hint
        /// directory, executable presence, then signature and architecture.
        /// </summary>
        public IdeDetectionResult Detect(string legacyIdeDirectory)
        {
            List<IdeRegistration> candidates = new List<IdeRegistration>();
            foreach (string appId in AppIds)
            {
                candidates.AddRange(Read(appId, RegistryHive.CurrentUser));
                candidates.AddRange(Read(appId, RegistryHive.LocalMachine));
            }
            if (candidates.Count == 0)
            {
                return new IdeDetectionResult(IdeDetectionState.NoIde, null);
            }
            // A conflict is a user app id registered under HKLM, a system app id under HKCU, or
            // registrations of both scopes at once.
            if (candidates.Any(candidate => (candidate.Hive == RegistryHive.CurrentUser) != (candidate.Scope == IdeInstallScope.User)) ||
                candidates.Select(candidate => candidate.Scope).Distinct().Count() > 1)
            {
                return new IdeDetectionResult(IdeDetectionState.ScopeConflict, null);
            }
            // Same-scope duplicates are ambiguous, such as both an x64 and an Arm64 registration,
            // or one app id whose two registry views disagree on location.
            if (candidates.Count > 1)
            {
                return new IdeDetectionResult(IdeDetectionState.AmbiguousIde, null);
            }
            IdeRegistration registration = candidates[0];
            string location = registration.InstallLocation;
            if (location == null || !Directory.Exists(location) || !WindowsIdeIdentity.HasNoReparsePoint(location))
            {
                // The registration is left out of the result only when no location could be read.
                return new IdeDetectionResult(IdeDetectionState.IdentityInvalid, location == null ? null : registration);
            }
            string hint = WindowsIdeIdentity.NormalizeInstallDirectory(legacyIdeDirectory);
            // A legacy IDE directory hint that names a different existing directory holding either
            // IDE executable means two installations compete.
            if (hint != null && Directory.Exists(hint) && !string.Equals(hint, location, StringComparison.OrdinalIgnoreCase) &&
                (File.Exists(Path.Combine(hint, InstallerIdentity.LegacyIdeExecutableFileName)) ||
                    File.Exists(Path.Combine(hint, InstallerIdentity.TargetIdeExecutableFileName))))
            {
                return new IdeDetectionResult(IdeDetectionState.AmbiguousIde, registration);
            }
            string legacy = Path.Combine(location, InstallerIdentity.LegacyIdeExecutableFileName);
            string target = Path.Combine(location, InstallerIdentity.TargetIdeExecutableFileName);
            // Exactly one executable must exist. Both means the target name is already taken;
            // neither means the directory is not an IDE install.
            if (File.Exists(legacy) == File.Exists(target))
            {
                return new IdeDetectionResult(File.Exists(legacy) ? IdeDetectionState.TargetOccupied : IdeDetectionState.IdentityInvalid, registration);
            }
            if (File.Exists(target))
            {
                // A trusted target executable means migration already happened, and the result
                // carries the Target layout.
                return IsTrusted(target, InstallerIdentity.TargetIdeProductName)
                    ? new IdeDetectionResult(IdeDetectionState.IdeReady, registration.WithLayout(IdeLayout.Target))
                    : new IdeDetectionResult(IdeDetectionState.IdentityInvalid, registration);
            }
            if (!IsTrusted(legacy, InstallerIdentity.LegacyIdeProductName))
            {
                return new IdeDetectionResult(IdeDetectionState.IdentityInvalid, registration);
            }
            // Migration proceeds only when the registration's architecture matches the installer
            // manifest. For example, an Arm64 registration with manifest arch "x64" is
            // unsupported.
            string architecture = registration.Architecture == IdeArchitecture.Arm64 ? "arm64" : "x64";
            return new IdeDetectionResult(
                string.Equals(architecture, manifest.arch, StringComparison.OrdinalIgnoreCase)
                    ? IdeDetectionState.IdeMigrationRequired
                    : IdeDetectionState.ArchitectureUnsupported,
                registration);
        }

        /// <summary>
        /// Here IdeReady from ReadCurrentLocation only means one registration with a known
        /// location. After that, a trusted target with no legacy file is ready, and a trusted
        /// target with a legacy file is occupied. A legacy file with no target file still needs
        /// migration, and anything else is invalid.
        /// </summary>
        public IdeDetectionState VerifyMigration(IdeRegistration registration)
        {
            string location;
            IdeDetectionState state = ReadCurrentLocation(registration, out location);
            if (state != IdeDetectionState.IdeReady)
            {
                return state;
            }
            // Legacy executables are looked for in both the originally detected directory and the
            // currently registered one.
            bool legacy = LegacyExecutables(registration, location).Any(File.Exists);
            bool target = IsTrusted(Path.Combine(location, InstallerIdentity.TargetIdeExecutableFileName), InstallerIdentity.TargetIdeProductName);
            return target
                ? (legacy ? IdeDetectionState.TargetOccupied : IdeDetectionState.IdeReady)
                : legacy && !File.Exists(Path.Combine(location, InstallerIdentity.TargetIdeExecutableFileName))
                    ? IdeDetectionState.IdeMigrationRequired
                    : IdeDetectionState.IdentityInvalid;
        }

        /// <summary>
        /// Deletes legacy executables only after the target is trusted. It stops as soon as a
        /// legacy file fails the trust check or cannot be deleted, and files deleted before such a
        /// failure stay deleted.
        /// </summary>
        public bool TryReleaseLegacyExecutable(IdeRegistration registration)
        {
            string location;
            if (ReadCurrentLocation(registration, out location) != IdeDetectionState.IdeReady ||
                !IsTrusted(Path.Combine(location, InstallerIdentity.TargetIdeExecutableFileName), InstallerIdentity.TargetIdeProductName))
            {
                return false;
            }
            foreach (string legacy in LegacyExecutables(registration, location).Where(File.Exists))
            {
                if (!IsTrusted(legacy, InstallerIdentity.LegacyIdeProductName))
                {
                    return false;
                }
                try
                {
                    // Clearing attributes first lets a read-only file be deleted.
                    File.SetAttributes(legacy, FileAttributes.Normal);
                    File.Delete(legacy);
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
            return true;
        }

        private IdeDetectionState ReadCurrentLocation(IdeRegistration registration, out string location)
        {
            List<IdeRegistration> current = Read(registration.AppId, registration.Hive);
            location = current.Count == 1 ? current[0].InstallLocation : null;
            return current.Count == 0 ? IdeDetectionState.NoIde
                : current.Count > 1 ? IdeDetectionState.AmbiguousIde
                : location == null ? IdeDetectionState.IdentityInvalid
                : IdeDetectionState.IdeReady;
        }

        private static IEnumerable<string> LegacyExecutables(IdeRegistration registration, string location)
        {
            // When both locations are equal ignoring case, only one path is returned.
            return new[] { registration.InstallLocation, location }.Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(directory => Path.Combine(directory, InstallerIdentity.LegacyIdeExecutableFileName));
        }

        // 两个注册表视图中同一 AppId 的注册，按位置去重；位置无法确定的注册以 null 位置返回。
        private static List<IdeRegistration> Read(string appId, RegistryHive hive)
        {
            List<IdeRegistration> registrations = new List<IdeRegistration>();
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                string location;
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey key = baseKey.OpenSubKey(UninstallKeyPrefix + appId + "_is1", false))
                    {
                        if (key == null)
                        {
                            continue;
                        }
                        string appPath = WindowsIdeIdentity.NormalizeInstallDirectory(key.GetValue("Inno Setup: App Path") as string);
                        string installLocation = WindowsIdeIdentity.NormalizeInstallDirectory(key.GetValue("InstallLocation") as string);
                        // Two values that disagree give an unknown location; otherwise whichever
                        // one is present is used. For example, when only InstallLocation is set,
                        // that path is used.
                        location = appPath != null && installLocation != null && !string.Equals(appPath, installLocation, StringComparison.OrdinalIgnoreCase)
                            ? null
                            : appPath ?? installLocation;
                    }
                }
                catch (Exception)
                {
                    // A registry error still produces a registration with a null location, so it
                    // is counted rather than ignored.
                    location = null;
                }
                // Registrations are keyed by location ignoring case, so a key mirrored in both
                // views with the same path is counted once; two null locations also collapse into
                // one.
                if (!registrations.Any(known => string.Equals(known.InstallLocation, location, StringComparison.OrdinalIgnoreCase)))
                {
                    registrations.Add(new IdeRegistration(appId, hive, location, IdeLayout.Legacy));
                }
            }
            return registrations;
        }

        private bool IsTrusted(string path, string productName)
        {
            try
            {
                // All three checks must pass. The path must have no reparse point, the file's
                // trimmed product name must equal productName exactly, and its signer must be one
                // of the manifest's IDE signer subjects. Any exception counts as untrusted.
                return WindowsIdeIdentity.HasNoReparsePoint(path) &&
                    string.Equals(FileVersionInfo.GetVersionInfo(path).ProductName?.Trim(), productName, StringComparison.Ordinal) &&
                    AuthenticodeVerifier.IsTrustedFile(path, WindowsIdeIdentity.IdeSignerSubjects(manifest));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
