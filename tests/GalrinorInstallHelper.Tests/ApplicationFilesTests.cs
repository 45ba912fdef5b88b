/*
 * Tests the install helper's file handling on a Unix system under Mono, where ln and chmod build
 * links and scripts and expected paths use '/'. Some cases start GalrinorInstallHelper.exe as a
 * child process through ProgramRun and check its exit code; the rest call ApplicationFileCopier,
 * ApplicationOwnedFileCleaner, LegacyReplacementRegistry, HistoricalBackupReclaimer,
 * LongPathDirectoryRemover and ShortcutOwnership in-process. ApplicationOwnedFileCleaner keeps a
 * loaded manifest between calls, so cleanup tests load it with Initialize or wrap calls in
 * WithReplacementManifest, and the collection keeps them from running beside other tests. Each
 * test builds its files under its own temporary root through Write, Link and Files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Galrinor.Space.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Galrinor.Tests {
    /// <summary>
    /// Joins the collection that ApplicationFileManifestCollection defines, whose
    /// DisableParallelization keeps these tests from running alongside any other collection while
    /// the cleaner's manifest is loaded.
    /// </summary>
    [Collection("application file manifest")]
    public class ApplicationFilesTests {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh root that does not
        /// exist yet; Write and Link create what they need under it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "galrinor-files-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Four owned paths, one per line with '/' separators and a trailing newline, in the form
        /// that both the manifest file and WithReplacementManifest take.
        /// </summary>
        private const string Manifest = "Galrinor CN.exe\nUninstall Galrinor CN.exe\nresources/app.asar\nresources/launcher/Galrinor CN Launcher.exe\n";

        /// <summary>
        /// Creates missing parent folders, writes the text (default "x") and returns the full path,
        /// so a call can feed File.WriteAllText or an assertion directly.
        /// </summary>
        private string Write(string relative, string text = "x") {
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Lists every file and folder below the directory as relative paths in ordinal order, so
        /// expectations are fixed arrays; root/app/resources/app.asar becomes "resources/app.asar".
        /// A missing directory gives an empty array, which lets a test assert that a tree is
        /// entirely gone.
        /// </summary>
        private string[] Files(string relative) {
            string directory = Path.Combine(root, relative);
            return Directory.Exists(directory)
                ? Directory.GetFileSystemEntries(directory, "*", SearchOption.AllDirectories).Select(path => path.Substring(directory.Length + 1)).OrderBy(path => path, StringComparer.Ordinal).ToArray()
                : new string[0];
        }

        /// <summary>
        /// Makes a symbolic link with ln -s and waits, so the link exists before the next step
        /// runs.
        /// </summary>
        private static void Link(string target, string link) {
            Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"").WaitForExit();
        }

        [Fact]
        public void CopyModeCopiesTheStagedFilesAndRefusesLinks() {
            Write("staged/Galrinor CN.exe", "new");
            Write("staged/resources/deep/node_modules/a.js");
            Write("app/Galrinor CN.exe", "old");
            // Runs the helper as a separate process with its own XDG_DATA_HOME under the test
            // root, so the copy goes through the real command line.
            var run = ProgramRun.Start("GalrinorInstallHelper.exe", new[] { "--copy-application-files", "--source-directory", Path.Combine(root, "staged"),
                "--install-directory", Path.Combine(root, "app") }, new Dictionary<string, string> { { "XDG_DATA_HOME", Path.Combine(root, "data") } });
            Assert.Equal(0, run.ExitCode);
            // The staged file replaces the one already installed: "old" becomes "new".
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "app", "Galrinor CN.exe")));
            // Nested staged folders are recreated in the install directory.
            Assert.True(File.Exists(Path.Combine(root, "app", "resources", "deep", "node_modules", "a.js")));
            // A link to a file outside the tree is added to the staging folder.
            Link("/etc/hostname", Path.Combine(root, "staged", "linked.txt"));
            // Given a zero window handle, the in-process copier then returns 24, the code the
            // argument tests expect for refused input. Because app2 receives no Galrinor CN.exe,
            // the link is refused before any file is copied.
            Assert.Equal(24, ApplicationFileCopier.Run(Path.Combine(root, "staged"), Path.Combine(root, "app2"), IntPtr.Zero));
            Assert.False(File.Exists(Path.Combine(root, "app2", "Galrinor CN.exe")));
        }

        [Fact]
        public void UninstallCleanupRemovesOnlyWhatTheInstallerOwns() {
            // Write creates manifest.txt with "x" and returns its path; WriteAllText then replaces
            // that text with Manifest.
            File.WriteAllText(Write("manifest.txt"), Manifest);
            ApplicationOwnedFileCleaner.Initialize(Path.Combine(root, "manifest.txt"));
            try {
                // Owned manifest files mix with generated ones (the install-type marker, the icon
                // and its temp copy), an unowned user file, and a version folder holding a copy
                // and a pending file.
                foreach (string file in new[] { "Galrinor CN.exe", "Uninstall Galrinor CN.exe", "resources/app.asar", "resources/install-type.json",
                    "galrinor-application.ico", "galrinor-application.ico.1a2b.tmp", "user-notes.txt", ".galrinor-versions/1.5.0/Galrinor CN.exe",
                    ".galrinor-versions/1.5.0/resources/app.asar.galrinor-pending" }) Write("app/" + file);
                Directory.CreateDirectory(Path.Combine(root, "app", ".galrinor-update"));
                // A link under resources points at the manifest outside the app; neither the link
                // nor its target is a manifest entry.
                Link(Path.Combine(root, "manifest.txt"), Path.Combine(root, "app", "resources", "app.asar.link"));
                string app = Path.Combine(root, "app");
                // The third argument is true only for the version folders. Each version is cleared
                // first, so its parent can then be removed as an empty folder.
                foreach (string version in Directory.GetDirectories(Path.Combine(app, ".galrinor-versions")))
                    ApplicationOwnedFileCleaner.RemoveMatchingFiles(version, "", true, null);
                ApplicationOwnedFileCleaner.RemoveEmptyDirectory(Path.Combine(app, ".galrinor-versions"));
                ApplicationOwnedFileCleaner.RemoveEmptyDirectory(Path.Combine(app, ".galrinor-update"));
                // Generated icons are matched by name rather than by the manifest, including the
                // temp copy with its random suffix.
                ApplicationOwnedFileCleaner.RemoveGeneratedApplicationIcons(app);
                ApplicationOwnedFileCleaner.RemoveInstallTypeMarker(app);
                ApplicationOwnedFileCleaner.RemoveMatchingFiles(app, "", false, null);
                // Only unowned entries survive: the user file, the link, and resources, which is
                // kept because the link is still in it. The icons, the marker, both hidden folders
                // and every manifest file are gone.
                Assert.Equal(new[] { "resources", "resources/app.asar.link", "user-notes.txt" }, Files("app"));
                // The link was not followed: the manifest it points to still exists.
                Assert.True(File.Exists(Path.Combine(root, "manifest.txt")));

                Write("launcher/Galrinor CN Launcher.exe");
                Write("launcher/state.ini");
                // With the prefix resources/launcher/, the entry resources/launcher/Galrinor CN
                // Launcher.exe matches Galrinor CN Launcher.exe in this folder, so only that file
                // goes and state.ini stays.
                ApplicationOwnedFileCleaner.RemoveMatchingFiles(Path.Combine(root, "launcher"), "resources/launcher/", false, null);
                Assert.Equal(new[] { "state.ini" }, Files("launcher"));
            } finally {
                // Clears the loaded manifest even when an assertion fails, so no later test
                // inherits it.
                ApplicationOwnedFileCleaner.Initialize(null);
            }
        }

        [Fact]
        public void ManifestEntriesMustStayInsideTheApplication() {
            // Each entry breaks one rule: a parent step, a Unix absolute path, a drive path, a '.'
            // segment, a trailing dot and space, and an empty file.
            foreach (string bad in new[] { "../outside.exe", "/etc/passwd", "C:/Windows/x.dll", "resources/./a", "file.exe. ", "" }) {
                // Each pass overwrites bad.txt so it holds that one entry alone.
                File.WriteAllText(Write("bad.txt"), bad);
                Assert.Throws<InvalidDataException>(() => ApplicationOwnedFileCleaner.Initialize(Path.Combine(root, "bad.txt")));
            }
            // No manifest load has succeeded in this test, and RemoveMatchingFiles is expected to
            // refuse to touch anything, here the temp folder itself.
            Assert.Throws<InvalidOperationException>(() => ApplicationOwnedFileCleaner.RemoveMatchingFiles(Path.GetTempPath(), "", false, null));
        }

        [Fact]
        public void ReplacementBacksUpOwnedFilesAndRollbackPutsThemBack() {
            // The target holds two owned legacy files and one user file.
            Write("target/Galrinor CN.exe", "legacy app");
            Write("target/resources/app.asar", "legacy asar");
            Write("target/user-notes.txt", "mine");
            string target = Path.Combine(root, "target");
            // The backup folder sits beside the target, named like the recovery folders that the
            // orphan test reclaims.
            string backup = Path.Combine(root, ".galrinor-installer-recovery-" + Guid.NewGuid().ToString("N"));
            // WithReplacementManifest makes Manifest the owned list only while the action runs;
            // BackupReplacedFiles saves the owned files into backup.
            ApplicationOwnedFileCleaner.WithReplacementManifest(Manifest, () => ApplicationOwnedFileCleaner.BackupReplacedFiles(target, backup));
            // A second backup into the now existing folder throws IOException.
            Assert.Throws<IOException>(() => ApplicationOwnedFileCleaner.WithReplacementManifest(Manifest, () => ApplicationOwnedFileCleaner.BackupReplacedFiles(target, backup)));
            // The new version's files arrive: one replaces a legacy file and one has no legacy
            // counterpart.
            Write("target/Galrinor CN.exe", "new app");
            Write("target/resources/launcher/Galrinor CN Launcher.exe", "new launcher");
            // Rollback starts by removing every owned file, new and old alike; user-notes.txt is
            // not in the manifest, so it stays.
            ApplicationOwnedFileCleaner.WithReplacementManifest(Manifest, () => ApplicationOwnedFileCleaner.RemoveMatchingFiles(target, "", false, null));
            // RestoreMissingFiles puts back each backed-up file now absent from the target and
            // returns true. It also leaves backup empty, which is why RemoveEmptyDirectory can
            // then delete it.
            Assert.True(ApplicationOwnedFileCleaner.RestoreMissingFiles(backup, target, true));
            ApplicationOwnedFileCleaner.RemoveEmptyDirectory(backup);
            Assert.False(Directory.Exists(backup));
            // The new launcher and its folder are gone, and both legacy files are back, with their
            // old content as the next line checks.
            Assert.Equal(new[] { "Galrinor CN.exe", "resources", "resources/app.asar", "user-notes.txt" }, Files("target"));
            Assert.Equal("legacy app", File.ReadAllText(Path.Combine(target, "Galrinor CN.exe")));
        }

        [Fact]
        public void ReplacementMovesTheGalrinorRegistrationAsideAndRestoresItUnchanged() {
            // These are the two keys the replacement moves in HKCU: the install key and the
            // matching uninstall entry.
            const string install = @"SOFTWARE\f160a86b-5726-553b-9fff-d78743c4373f";
            const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\f160a86b-5726-553b-9fff-d78743c4373f";
            // CreateBackupKey turns a random name into the key path that holds the backup.
            string backup = LegacyReplacementRegistry.CreateBackupKey(Guid.NewGuid().ToString("N"));
            // The try and its finally together form the body of the using, so cleanup runs while
            // RegistryLock is still held and the lock is released only afterwards.
            using (RegistryLock.Take())
            try {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(install)) key.SetValue("InstallLocation", root);
                // A DWORD in a nested subkey checks that subkeys and value kinds survive the round
                // trip.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(uninstall + @"\Details")) key.SetValue("EstimatedSize", 7, RegistryValueKind.DWord);
                // BackupAndRemove copies both keys under the backup key, the install key as its
                // install subkey, and deletes the originals.
                LegacyReplacementRegistry.BackupAndRemove("user", backup);
                Assert.Null(Registry.CurrentUser.OpenSubKey(install));
                Assert.Null(Registry.CurrentUser.OpenSubKey(uninstall));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(backup + @"\install")) Assert.Equal(root, key.GetValue("InstallLocation"));
                // Restore rebuilds both keys, nested Details included, from the backup.
                LegacyReplacementRegistry.Restore("user", backup);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(install)) Assert.Equal(root, key.GetValue("InstallLocation"));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(uninstall + @"\Details")) {
                    Assert.Equal(7, key.GetValue("EstimatedSize"));
                    Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("EstimatedSize"));
                }
            } finally {
                // Passing false makes each delete do nothing where the key is already gone, so
                // cleanup holds however far the test got.
                Registry.CurrentUser.DeleteSubKeyTree(install, false);
                Registry.CurrentUser.DeleteSubKeyTree(uninstall, false);
                Registry.CurrentUser.DeleteSubKeyTree(backup, false);
            }
        }

        [Fact]
        public void CaptureReadsTheReplacementUninstallersOwnList() {
            // A shell script stands in for the uninstaller. Given
            // --write-application-file-manifest=<path>, it writes "Galrinor CN.exe", CRLF,
            // "resources\app.asar", LF to that path.
            string uninstaller = Write("GalrinorReplacementUninstaller.exe",
                "#!/bin/sh\nfor a in \"$@\"; do case \"$a\" in --write-application-file-manifest=*) printf 'Galrinor CN.exe\\r\\nresources\\\\app.asar\\n' > \"${a#*=}\";; esac; done\n");
            // The script must be executable before CaptureReplacementManifest can start it.
            Process.Start("chmod", "+x \"" + uninstaller + "\"").WaitForExit();
            // Capture normalizes the list: CRLF becomes LF, backslashes become '/', and the final
            // newline is dropped, giving "Galrinor CN.exe\nresources/app.asar".
            Assert.Equal("Galrinor CN.exe\nresources/app.asar", ApplicationOwnedFileCleaner.CaptureReplacementManifest(uninstaller, "user"));
            // For the system scope, the uninstaller now exits with 3 and writes no list, and
            // capture throws with the replacementVerificationFailed message key.
            File.WriteAllText(uninstaller, "#!/bin/sh\nexit 3\n");
            var failure = Assert.Throws<InstallerFailureException>(() => ApplicationOwnedFileCleaner.CaptureReplacementManifest(uninstaller, "system"));
            Assert.Equal("replacementVerificationFailed", failure.MessageKey);
        }

        [Fact]
        public void OrphanBackupsAreReclaimedOnlyBehindATrustedUninstaller() {
            string trusted = ".galrinor-installer-recovery-" + Guid.NewGuid().ToString("N");
            string untrusted = ".galrinor-installer-recovery-" + Guid.NewGuid().ToString("N");
            // The two recovery folders look alike and differ only in the uninstaller's text, which
            // the trust check below compares.
            Write("parent/" + trusted + "/Uninstall Galrinor CN.exe", "signed");
            Write("parent/" + trusted + "/resources/app.asar");
            Write("parent/" + untrusted + "/Uninstall Galrinor CN.exe", "unsigned");
            Write("parent/" + untrusted + "/resources/app.asar");
            var removed = new List<string>();
            // Run gets the parent, a cursor path, a continuation check that always allows more
            // work, and a callback for each folder. The callback trusts an uninstaller only when
            // its text is "signed", then returns -3 if the folder survives or 0 once it is gone.
            int result = HistoricalBackupReclaimer.Run(Path.Combine(root, "parent"), Path.Combine(root, "cursor"), () => true, (path, canContinue) => {
                ApplicationOwnedFileCleaner.RemoveHistoricalBackupFiles(path, canContinue, uninstaller => File.ReadAllText(uninstaller) == "signed");
                return Directory.Exists(path) ? -3 : 0;
            });
            // The trusted folder is removed entirely, itself included; the untrusted one keeps
            // every file.
            Assert.Equal(new[] { untrusted, untrusted + "/Uninstall Galrinor CN.exe", untrusted + "/resources", untrusted + "/resources/app.asar" }, Files("parent"));
            // Run passes on the callback's -3 for the folder that could not be reclaimed.
            Assert.Equal(-3, result);
        }

        [Fact]
        public void RemoveTreeDeletesLinksNotWhatTheyPointTo() {
            Write("keep/file.txt");
            Write("tree/a/b/c.txt");
            // A link inside the tree points at a folder outside it.
            Link(Path.Combine(root, "keep"), Path.Combine(root, "tree", "a", "to-keep"));
            // RemoveTree deletes the whole tree and the link itself, leaving the folder it points
            // to and that folder's file intact.
            LongPathDirectoryRemover.RemoveTree(Path.Combine(root, "tree"));
            Assert.False(Directory.Exists(Path.Combine(root, "tree")));
            Assert.True(File.Exists(Path.Combine(root, "keep", "file.txt")));
        }

        [Fact]
        public void ShortcutValidationTellsAbsentFromForeign() {
            string app = Path.Combine(root, "app");
            // Builds the helper's shortcut-validation arguments for one shortcut path, with an
            // absolute launcher path and install directory.
            string[] Arguments(string shortcut) { return new[] { "--validate-shortcut-ownership", "--shortcut", shortcut, "--launcher", Path.Combine(app, "Galrinor CN Launcher.exe"), "--install-directory", app }; }
            var environment = new Dictionary<string, string> { { "XDG_DATA_HOME", Path.Combine(root, "data") } };
            // Exit code 30 means no shortcut exists at the path.
            Assert.Equal(30, ProgramRun.Start("GalrinorInstallHelper.exe", Arguments(Path.Combine(root, "Galrinor CN.lnk")), environment).ExitCode);
            // Exit code 31 means a file exists there but is not a shell link, so it counts as
            // foreign rather than absent.
            Assert.Equal(31, ProgramRun.Start("GalrinorInstallHelper.exe", Arguments(Write("Galrinor CN.lnk", "not a shell link")), environment).ExitCode);
            // In-process, the same file evaluated with a relative launcher path also gives 31.
            Assert.Equal(31, ShortcutOwnership.Evaluate(Path.Combine(root, "Galrinor CN.lnk"), "relative.exe", app));
        }
    }

    /// <summary>
    /// DisableParallelization keeps this collection's tests from running at the same time as any
    /// other test collection.
    /// </summary>
    [CollectionDefinition("application file manifest", DisableParallelization = true)]
    public class ApplicationFileManifestCollection { }
}
