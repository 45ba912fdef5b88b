/*
 * Covers the legacy IDE migration in three groups. IdeDetectionTests writes Inno Setup uninstall
 * registrations under HKCU, with folders of placeholder executables, and checks the state
 * WindowsIdeDetector reports; its collection runs alone because every test uses the same keys.
 * ArtifactDownloadTests serves installer bytes from an HttpListener on a free loopback port and
 * checks that ArtifactDownloader keeps only a file whose size and SHA-256 match, then reuses it.
 * MigrationWindowTests drive the migration form through WindowDriver and start the feedback
 * helper, waiting for its X11 window.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Galrinor.Space.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Galrinor.Tests {
    // Inno Setup registrations of the legacy IDE in Mono's registry: written and removed by each test.
    [Collection("IDE registrations")]
    public class IdeDetectionTests : IDisposable {
        /// <summary>
        /// Inno Setup entries live under this key as &lt;AppId&gt;_is1, which Register and Dispose
        /// append.
        /// </summary>
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private readonly string root = Path.Combine(Path.GetTempPath(), "galrinor-ide-" + Guid.NewGuid().ToString("N"));
        private readonly WindowsIdeDetector detector = new WindowsIdeDetector(InstallerManifest.Load());

        /// <summary>
        /// Creates the install folder with each named executable holding just "MZ", then writes
        /// both values the detector reads: App Path without a trailing separator, InstallLocation
        /// with one. Returns the folder without the separator, the form
        /// Registration.InstallLocation is expected to have.
        /// </summary>
        private string Register(string appId, string folder, params string[] executables) {
            string location = Path.Combine(root, folder);
            Directory.CreateDirectory(location);
            foreach (string executable in executables) File.WriteAllText(Path.Combine(location, executable), "MZ");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Uninstall + appId + "_is1")) {
                key.SetValue("Inno Setup: App Path", location);
                key.SetValue("InstallLocation", location + Path.DirectorySeparatorChar);
            }
            return location;
        }

        /// <summary>
        /// Removes the three registrations any test may write; with false, DeleteSubKeyTree skips
        /// keys a test never created.
        /// </summary>
        public void Dispose() {
            foreach (string appId in new[] { InstallerIdentity.X64UserAppId, InstallerIdentity.X64SystemAppId, InstallerIdentity.Arm64UserAppId })
                Registry.CurrentUser.DeleteSubKeyTree(Uninstall + appId + "_is1", false);
        }

        [Fact]
        public void DetectionReadsTheInnoRegistrationAndTheFilesItNames() {
            // With no registration present, detection finds no IDE.
            Assert.Equal(IdeDetectionState.NoIde, detector.Detect(null).State);
            string location = Register(InstallerIdentity.X64UserAppId, "GalrinorCN", "GalrinorCN.exe");
            // The placeholder executable holds only "MZ", so its identity check fails. The
            // registration is still returned, with its location and the user scope of the x64 user
            // app ID.
            var unsigned = detector.Detect(null);
            Assert.Equal(IdeDetectionState.IdentityInvalid, unsigned.State);
            Assert.Equal(location, unsigned.Registration.InstallLocation);
            Assert.Equal(IdeInstallScope.User, unsigned.Registration.Scope);
            // An existing "Galrinor CN IDE.exe" in the folder changes the state to TargetOccupied,
            // which is reported ahead of the invalid identity.
            File.WriteAllText(Path.Combine(location, "Galrinor CN IDE.exe"), "MZ");
            Assert.Equal(IdeDetectionState.TargetOccupied, detector.Detect(null).State);
            // Register rewrites both values to point at "elsewhere", then App Path alone is set
            // back, so the two values disagree.
            Register(InstallerIdentity.X64UserAppId, "elsewhere", "GalrinorCN.exe");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Uninstall + InstallerIdentity.X64UserAppId + "_is1")) key.SetValue("Inno Setup: App Path", location);
            var disagreeing = detector.Detect(null);
            // Disagreeing values give IdentityInvalid with no registration at all.
            Assert.Equal(IdeDetectionState.IdentityInvalid, disagreeing.State);
            Assert.Null(disagreeing.Registration);
        }

        [Fact]
        public void DetectionRefusesToGuessBetweenInstallations() {
            Register(InstallerIdentity.X64UserAppId, "GalrinorCN", "GalrinorCN.exe");
            string copy = Path.Combine(root, "copy");
            Directory.CreateDirectory(copy);
            File.WriteAllText(Path.Combine(copy, "GalrinorCN.exe"), "MZ");
            // A second folder passed to Detect that also holds GalrinorCN.exe makes the result
            // ambiguous.
            Assert.Equal(IdeDetectionState.AmbiguousIde, detector.Detect(copy).State);
            Register(InstallerIdentity.Arm64UserAppId, "GalrinorCN-arm64", "GalrinorCN.exe");
            // Two user registrations, one x64 and one Arm64, are also ambiguous.
            Assert.Equal(IdeDetectionState.AmbiguousIde, detector.Detect(null).State);
            Register(InstallerIdentity.X64SystemAppId, "GalrinorCN-system", "GalrinorCN.exe");
            // Adding a system-scope registration turns the result into ScopeConflict, which is
            // reported ahead of ambiguity.
            Assert.Equal(IdeDetectionState.ScopeConflict, detector.Detect(null).State);
        }

        [Fact]
        public void VerificationNeverReleasesAnUnverifiedIde() {
            // Both the legacy executable and the target name exist in the folder.
            string location = Register(InstallerIdentity.X64UserAppId, "GalrinorCN", "GalrinorCN.exe", "Galrinor CN IDE.exe");
            IdeRegistration registration = detector.Detect(null).Registration;
            // With the target name occupied, verification reports IdentityInvalid and the legacy
            // executable is not released: it stays on disk.
            Assert.Equal(IdeDetectionState.IdentityInvalid, detector.VerifyMigration(registration));
            Assert.False(detector.TryReleaseLegacyExecutable(registration));
            Assert.True(File.Exists(Path.Combine(location, "GalrinorCN.exe")));
            File.Delete(Path.Combine(location, "Galrinor CN IDE.exe"));
            // Once the target name is free, the same registration is reported as needing
            // migration.
            Assert.Equal(IdeDetectionState.IdeMigrationRequired, detector.VerifyMigration(registration));
            Registry.CurrentUser.DeleteSubKeyTree(Uninstall + InstallerIdentity.X64UserAppId + "_is1");
            // With its registry key deleted, verification finds no IDE.
            Assert.Equal(IdeDetectionState.NoIde, detector.VerifyMigration(registration));
            // IsSameMigrationTarget matches a registration with itself but not with null.
            Assert.True(ConcurrentIdeInstallerCoordinator.IsSameMigrationTarget(registration, registration));
            Assert.False(ConcurrentIdeInstallerCoordinator.IsSameMigrationTarget(registration, null));
        }
    }

    [CollectionDefinition("IDE registrations", DisableParallelization = true)]
    public class IdeRegistrations { }

    public class ArtifactDownloadTests {
        private readonly string directory = Path.Combine(Path.GetTempPath(), "galrinor-artifacts-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// 700 × 1024 = 716800 bytes cycling through 0 to 250, large enough for several progress
        /// reports.
        /// </summary>
        private static readonly byte[] Installer = Enumerable.Range(0, 700 * 1024).Select(index => (byte)(index % 251)).ToArray();

        /// <summary>
        /// Describes content by its size and lowercase hex SHA-256. The URL may serve other bytes,
        /// which is how the mismatch test works.
        /// </summary>
        private static IdeArtifactManifest Artifact(string url, byte[] content) {
            using (SHA256 sha = SHA256.Create())
                return new IdeArtifactManifest { fileName = "GalrinorCNIDEUserSetup-x64.exe", url = url, size = content.Length,
                    sha256 = BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant(), expectedAppId = InstallerIdentity.X64UserAppId };
        }

        // Serves `body` with `status` to the requests that come, on a free loopback port.
        private static string Serve(int status, byte[] body, int requests = 1) {
            // Binding port 0 lets the system pick a free port; its number is read and the port
            // released for the HttpListener.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Answers exactly `requests` requests in the background, then closes the listener, so
            // any later request gets no answer.
            Task.Run(() => {
                for (int index = 0; index < requests; index++) {
                    var context = listener.GetContext();
                    context.Response.StatusCode = status;
                    context.Response.ContentLength64 = body.Length;
                    // Write errors are ignored so that a client that stops reading, such as a
                    // cancelled download, does not fault the task.
                    try { context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close(); } catch (Exception) { }
                }
                listener.Close();
            });
            return url + "GalrinorCNIDEUserSetup-x64.exe";
        }

        [Fact]
        public void DownloadKeepsOnlyTheVerifiedInstallerAndReusesIt() {
            var artifact = Artifact(Serve(200, Installer), Installer);
            var reports = new System.Collections.Generic.List<long>();
            // The progress callback records each received count; the cancel check always says
            // continue.
            string path = new ArtifactDownloader().Download(artifact, directory, (received, total) => reports.Add(received), () => false);
            Assert.Equal(Installer, File.ReadAllBytes(path));
            Assert.Equal(new long[] { 0, Installer.Length }, new[] { reports.First(), reports.Last() });
            // Pairs each middle report with the one before it and leaves out the final step, so
            // every step but the last must be at least 256 KiB. For 716800 bytes, the reports 0,
            // 262144, 524288, 716800 pass, because only the last step (192512) is smaller.
            Assert.All(reports.Skip(1).Take(reports.Count - 2).Zip(reports, (next, previous) => next - previous), step => Assert.True(step >= 256 * 1024));
            // The server has answered its single request and closed, so the second call must
            // return the verified file already in the directory without downloading.
            Assert.Equal(path, new ArtifactDownloader().Download(artifact, directory, (received, total) => { }, () => false));
            // No temporary or partial file is left beside it.
            Assert.Equal(new[] { path }, Directory.GetFiles(directory));
        }

        [Fact]
        public void DownloadFailuresLeaveNoPartialFile() {
            // Reversed bytes have the right size but the wrong hash, giving artifactInvalid.
            var changed = Artifact(Serve(200, Installer.Reverse().ToArray()), Installer);
            Assert.Equal("artifactInvalid", Assert.Throws<InstallerFailureException>(() => new ArtifactDownloader().Download(changed, directory, (a, b) => { }, () => false)).MessageKey);
            // A 404 response gives artifactUnavailable.
            var missing = Artifact(Serve(404, new byte[0]), Installer);
            Assert.Equal("artifactUnavailable", Assert.Throws<InstallerFailureException>(() => new ArtifactDownloader().Download(missing, directory, (a, b) => { }, () => false)).MessageKey);
            int checks = 0;
            var cancelled = Artifact(Serve(200, Installer), Installer);
            // The cancel check returns true from its third call on, and the download stops with
            // exit code 10.
            Assert.Equal(10, Assert.Throws<InstallerFailureException>(() => new ArtifactDownloader().Download(cancelled, directory, (a, b) => { }, () => ++checks > 2)).ExitCode);
            // None of the three failures left any file in the directory.
            Assert.Empty(Directory.GetFiles(directory));
        }
    }

    public class MigrationWindowTests {
        [Fact]
        public void FailedMigrationOffersRetryInEitherLanguage() {
            // The form starts in English; the test switches it to the other language mid-run.
            var localization = new InstallerLocalization();
            localization.SetLanguage("en-US");
            int runs = 0;
            string description = null;
            // The operation fails with 22 and artifactUnavailable on its first run and completes
            // with 1 on its second. The second delegate receives the form and returns false until
            // a visible Retry button appears.
            int result = WindowDriver.Drive<MigrationForm>(() => MigrationUi.Run(localization, callbacks => {
                    callbacks.SetStatus("downloading");
                    return ++runs == 1 ? new MigrationOperationResult(22, "artifactUnavailable") : new MigrationOperationResult(1, "completing");
                }),
                form => {
                    var retry = form.Controls.OfType<Button>().SingleOrDefault(button => button.Visible && button.Text == "Retry");
                    if (retry == null) return false;
                    // The second label holds the failure description, read before the language
                    // changes.
                    description = form.Controls.OfType<Label>().ElementAt(1).Text;
                    // Choosing the first language entry relabels the open form in Chinese, title
                    // and Retry button included.
                    form.Controls.OfType<ComboBox>().Single().SelectedIndex = 0;
                    Assert.Equal("Galrinor CN 安装程序", form.Text);
                    Assert.Equal("重试", retry.Text);
                    retry.PerformClick();
                    return true;
                });
            // Drive returns the second run's code, and the operation ran twice.
            Assert.Equal(1, result);
            Assert.Equal(2, runs);
            var english = new InstallerLocalization();
            english.SetLanguage("en-US");
            // The description captured earlier was the English text for the failure key.
            Assert.Equal(english.Text("artifactUnavailable"), description);
            // The language chosen in the form stays set on the localization object passed in.
            Assert.Equal("zh-CN", localization.Language);
        }

        [Fact]
        public void FeedbackLinkStartsTheProgressHelperBesideIt() {
            // Both variables are set before the check; the base URL uses the reserved .invalid
            // domain, which never resolves.
            Environment.SetEnvironmentVariable("GALRINOR_INSTALLER_FEEDBACK_BASE_URL", "https://feedback.invalid/");
            Environment.SetEnvironmentVariable("GALRINOR_INSTALLER_FEEDBACK_VERSION", "1.4.0");
            // The unique stage string goes to the helper, and pkill -f later finds it in the
            // helper's command line.
            string stage = "link-" + Guid.NewGuid().ToString("N");
            try {
                Assert.True(InstallerFeedbackLauncher.IsAvailable());
                InstallerFeedbackLauncher.Open("en-US", stage);
                // The helper shows a window with this title; the test waits for it on X11.
                Assert.True(X11Windows.WaitFor("Galrinor CN Setup feedback"));
            } finally {
                Environment.SetEnvironmentVariable("GALRINOR_INSTALLER_FEEDBACK_BASE_URL", null);
                System.Diagnostics.Process.Start("pkill", "-f " + stage).WaitForExit();
            }
        }
    }
}
