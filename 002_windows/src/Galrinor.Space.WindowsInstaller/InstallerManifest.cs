using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Galrinor.Space.WindowsInstaller
{
    /// <summary>
    /// Public lower-case fields serve as the JSON keys JavaScriptSerializer maps, so renaming a
    /// field changes the manifest format.
    /// </summary>
    internal sealed class InstallerManifest
    {
        private const string ResourceName = "Galrinor.Space.WindowsInstaller.installer-manifest.json";

        public int schemaVersion;
        public string installerVersion;
        public string arch;
        public bool migrationEnabled;
        public string expectedSignerSubject;
        public IdeArtifactManifest userArtifact;
        public IdeArtifactManifest systemArtifact;

        /// <summary>
        /// The manifest is embedded in this assembly under ResourceName. A missing resource fails
        /// with the same code as a malformed manifest.
        /// </summary>
        public static InstallerManifest Load()
        {
            using (Stream stream = typeof(InstallerManifest).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    throw new InstallerFailureException(InstallerExitCodes.HealthCheckFailed, "unexpectedFailure");
                }
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return Parse(reader.ReadToEnd());
                }
            }
        }

        internal static InstallerManifest Parse(string json)
        {
            InstallerManifest manifest;
            try
            {
                // Any deserialization error, such as malformed JSON or a type mismatch, is wrapped
                // so the caller sees only InstallerFailureException.
                manifest = new JavaScriptSerializer().Deserialize<InstallerManifest>(json);
            }
            catch (Exception error)
            {
                throw new InstallerFailureException(InstallerExitCodes.HealthCheckFailed, "unexpectedFailure", error);
            }
            // Only schema 1 is accepted. arch and the two artifacts are not validated here, so
            // they may be null.
            if (manifest == null || manifest.schemaVersion != 1 || string.IsNullOrEmpty(manifest.installerVersion) ||
                string.IsNullOrEmpty(manifest.expectedSignerSubject))
            {
                throw new InstallerFailureException(InstallerExitCodes.HealthCheckFailed, "unexpectedFailure");
            }
            return manifest;
        }

        /// <summary>
        /// Returns null when migration is disabled, and also when the matching artifact is absent
        /// from the manifest. Callers must handle both cases.
        /// </summary>
        public IdeArtifactManifest ArtifactForScope(IdeInstallScope scope)
        {
            return migrationEnabled ? (scope == IdeInstallScope.System ? systemArtifact : userArtifact) : null;
        }
    }

    internal sealed class IdeArtifactManifest
    {
        public string fileName;
        public string url;
        public long size;
        public string sha256;
        public string expectedAppId;
    }
}
