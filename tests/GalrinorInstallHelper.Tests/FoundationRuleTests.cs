/*
 * Checks the helper's ground rules in-process. InstallerArguments takes one action with its
 * options and refuses other command lines with exit code 24. WindowsIdeIdentity folds install
 * directories into one absolute form and rejects paths that pass through links. InstallerManifest
 * loads the copy shipped with the helper and refuses an incomplete one.
 * GalrinorInstallationRegistration refuses to finalize a folder whose uninstaller is plain text.
 * Refusals surface as InstallerFailureException, whose ExitCode the tests compare.
 */
using System;
using System.Diagnostics;
using System.IO;
using Galrinor.Space.WindowsInstaller;
using Xunit;

namespace Galrinor.Tests {
    public class FoundationRuleTests {
        /// <summary>
        /// An absolute temp path used only as text for parsing and normalization; these tests
        /// create nothing there.
        /// </summary>
        private static readonly string Directory = Path.Combine(Path.GetTempPath(), "galrinor-rules");

        [Fact]
        public void ArgumentsTakeOneActionWithItsRequiredOptions() {
            // --silent is a flag with no value, and the trailing '/' on the install directory is
            // expected to be removed.
            var parsed = InstallerArguments.Parse(new[] { "--finalize-galrinor-installation", "--install-directory", Directory + "/app/",
                "--uninstaller", Directory + "/app/Uninstall Galrinor CN.exe", "--install-scope", "system", "--silent" });
            Assert.True(parsed.FinalizeGalrinorInstallation && parsed.Silent);
            Assert.Equal(Directory + "/app", parsed.InstallDirectory);
            Assert.Equal(GalrinorInstallScope.System, parsed.InstallScope);
            // 4294967295 does not fit in an int, and new IntPtr accepts it only in a 64-bit
            // process, so this expectation assumes one.
            Assert.Equal(new IntPtr(4294967295), InstallerArguments.Parse(new[] { "--copy-application-files", "--install-directory", Directory,
                "--source-directory", Directory + "/staged", "--progress-window", "4294967295" }).ProgressWindowHandle);
            // Each command line here is expected to be refused with exit code 24. The cases are a
            // flag alone, an unknown option, a repeated option, an option missing its value, two
            // actions together, shortcut validation without --launcher, an unknown scope, a
            // negative window handle and a relative install directory.
            foreach (string[] bad in new[] {
                new[] { "--silent" },
                new[] { "--install-directory", Directory, "--unknown" },
                new[] { "--install-directory", Directory, "--install-directory", Directory },
                new[] { "--install-directory", Directory, "--uninstaller" },
                new[] { "--install-directory", Directory, "--check-application-process", "--stop-application-process" },
                new[] { "--install-directory", Directory, "--validate-shortcut-ownership", "--shortcut", Directory + "/a.lnk" },
                new[] { "--install-directory", Directory, "--install-scope", "machine" },
                new[] { "--install-directory", Directory, "--progress-window", "-1" },
                new[] { "--install-directory", "relative/app" },
            }) {
                Assert.Equal(24, Assert.Throws<InstallerFailureException>(() => InstallerArguments.Parse(bad)).ExitCode);
            }
        }

        [Fact]
        public void InstallDirectoriesNormalizeToOneFullForm() {
            // '..' and repeated or trailing separators fold into one absolute form, so
            // .../x/../app// gives .../app.
            Assert.Equal(Directory + "/app", WindowsIdeIdentity.NormalizeInstallDirectory(Directory + "/x/../app//"));
            // The filesystem root, a wildcard name and a relative path each give null instead of a
            // path.
            Assert.Null(WindowsIdeIdentity.NormalizeInstallDirectory("/"));
            Assert.Null(WindowsIdeIdentity.NormalizeInstallDirectory(Directory + "/*"));
            Assert.Null(WindowsIdeIdentity.NormalizeInstallDirectory("app"));
        }

        [Fact]
        public void ReparsePointsAnywhereOnThePathAreRefused() {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Path.Combine(root, "real"));
            Process.Start("ln", "-s \"" + Path.Combine(root, "real") + "\" \"" + Path.Combine(root, "link") + "\"").WaitForExit();
            // The file need not exist: the folders on its path are checked, and one symbolic link
            // among them gives false.
            Assert.True(WindowsIdeIdentity.HasNoReparsePoint(Path.Combine(root, "real", "missing.exe")));
            Assert.False(WindowsIdeIdentity.HasNoReparsePoint(Path.Combine(root, "link", "missing.exe")));
        }

        [Fact]
        public void ManifestShipsWithTheHelperAndIsRefusedWhenIncomplete() {
            InstallerManifest manifest = InstallerManifest.Load();
            // The shipped manifest names the same signer subject as InstallerIdentity.
            Assert.Equal(InstallerIdentity.SignerSubject, manifest.expectedSignerSubject);
            // Valid JSON that lacks required fields, and text that is not JSON at all, both fail
            // with exit code 24.
            Assert.Equal(24, Assert.Throws<InstallerFailureException>(() => InstallerManifest.Parse("{\"schemaVersion\":2}")).ExitCode);
            Assert.Equal(24, Assert.Throws<InstallerFailureException>(() => InstallerManifest.Parse("not json")).ExitCode);
        }

        [Fact]
        public void FinalizeRefusesAnUnsignedInstallation() {
            string app = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(app);
            // This needs a Galrinor CN.exe in the test's output folder; the copy passes the
            // version check for 1.2.0 below.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Galrinor CN.exe"), Path.Combine(app, "Galrinor CN.exe"));
            File.WriteAllText(Path.Combine(app, "Uninstall Galrinor CN.exe"), "uninstaller");
            var manifest = InstallerManifest.Load();
            // Load returns a manifest object the test can change; only its installer version is
            // set.
            manifest.installerVersion = "1.2.0";
            Assert.True(GalrinorInstallationRegistration.HasExpectedGalrinorVersion(app, "1.2.0"));
            // The version check passes, yet FinalizeInstallation is expected to return false,
            // without throwing, for this installation whose uninstaller is plain text.
            Assert.False(GalrinorInstallationRegistration.FinalizeInstallation(app, Path.Combine(app, "Uninstall Galrinor CN.exe"), GalrinorInstallScope.CurrentUser, manifest));
        }
    }
}
