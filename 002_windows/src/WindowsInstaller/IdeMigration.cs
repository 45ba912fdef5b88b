using System;
using Microsoft.Win32;

namespace Galrinor.Space.WindowsInstaller
{
    internal sealed class IdeRegistration
    {
        public IdeInstallScope Scope { get; private set; }
        public RegistryHive Hive { get; private set; }
        public string AppId { get; private set; }
        public string InstallLocation { get; private set; }
    }

    internal sealed class IdeDetectionResult
    {
        public IdeDetectionState State { get; private set; }
        public IdeRegistration Registration { get; private set; }
    }

    internal sealed class WindowsIdeDetector
    {
        public WindowsIdeDetector(InstallerManifest manifest) { }
        public IdeDetectionResult Detect(string legacyIdeDirectory) { throw new NotImplementedException(); }
        public IdeDetectionState VerifyMigration(IdeRegistration registration) { throw new NotImplementedException(); }
        public bool TryReleaseLegacyExecutable(IdeRegistration registration) { throw new NotImplementedException(); }
    }

    internal sealed class ConcurrentIdeInstallerCoordinator
    {
        public ConcurrentIdeInstallerCoordinator(string ideDetectionDirectory, InstallerManifest manifest, InstallerTransaction transaction,
            MigrationCallbacks callbacks, WindowsIdeDetector detector) { }
        public MigrationOperationResult WaitAndRefresh(ref IdeDetectionResult currentState, string stageId) { throw new NotImplementedException(); }
        public static bool IsSameMigrationTarget(IdeRegistration expected, IdeRegistration current) { throw new NotImplementedException(); }
    }

    internal sealed class ArtifactDownloader
    {
        public string Download(IdeArtifactManifest artifact, InstallerTransaction transaction, Action<long, long> progress, Func<bool> cancelled) { throw new NotImplementedException(); }
    }
}
