/*
 * Checks how the helper records a per-user update in the launcher's key=value state file and in a
 * JSON context file. Begin reads the state and writes the context for a target version, Replacing
 * marks the state before files change, and Installed finishes the update. UserUpdateFailure.Commit
 * handles a failed attempt: it returns false when the attempt is not the one in the state, and
 * otherwise marks repair or restores the previous state. Each test works in its own temporary root
 * with an app folder and a launcher folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Galrinor.Space.WindowsInstaller;
using Galrinor.Space.WindowsLauncher;
using Xunit;

namespace Galrinor.Tests {
    public class UserUpdateTests {
        private readonly string root = Path.Combine(Path.GetTempPath(), "galrinor-user-update-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The constructor creates the launcher folder, but the state file itself exists only once
        /// a test writes it.
        /// </summary>
        private string StatePath { get { return Path.Combine(root, "launcher", "state.ini"); } }
        private string ContextPath { get { return Path.Combine(root, "context.json"); } }
        private string InstallDirectory { get { return Path.Combine(root, "app"); } }
        private const string StartedAt = "2026-12-01T08:00:00.0000000Z";

        public UserUpdateTests() {
            Directory.CreateDirectory(Path.Combine(root, "launcher"));
            Directory.CreateDirectory(InstallDirectory);
        }

        /// <summary>
        /// Replaces the whole file, always writing installDir first and then the given lines, each
        /// ending in a newline.
        /// </summary>
        private void WriteState(params string[] lines) {
            File.WriteAllText(StatePath, "installDir=" + InstallDirectory + "\n" + string.Join("\n", lines) + "\n");
        }

        [Fact]
        public void NsisUpdateStartedByTheLauncherIsGatedThenHandedBack() {
            WriteState("status=applying", "applyMode=nsis", "targetVersion=1.4.0", "applyStartedAt=" + StartedAt, "appExecutable=Galrinor CN.exe");
            // Begin accepts an update that the launcher already marked applying, in nsis mode,
            // with this target version.
            UserUpdateState.Begin(StatePath, ContextPath, "1.4.0");
            // Replacing keeps status applying but swaps appExecutable for the repair marker path
            // and sets nsisMutationStarted, so a launch during the file change goes to repair.
            UserUpdateState.Replacing(StatePath, ContextPath, "1.4.0", InstallDirectory);
            var gated = KeyValueFile.Read(StatePath);
            Assert.Equal("applying", gated["status"]);
            Assert.Equal(".galrinor-user-update-repair-required\\", gated["appExecutable"]);
            Assert.Equal("1", gated["nsisMutationStarted"]);
            // A second Replacing call on the already gated state is accepted.
            UserUpdateState.Replacing(StatePath, ContextPath, "1.4.0", InstallDirectory);
            // Installed writes the finished state to install.ini beside state.ini: status idle,
            // the executable from before the gate, and the target version. state.ini stays as the
            // gated snapshot.
            UserUpdateState.Installed(StatePath, ContextPath, "1.4.0", InstallDirectory);
            var installed = KeyValueFile.Read(Path.Combine(root, "launcher", "install.ini"));
            Assert.Equal("idle", installed["status"]);
            Assert.Equal("Galrinor CN.exe", installed["appExecutable"]);
            Assert.Equal("1.4.0", installed["targetVersion"]);
            Assert.Equal(gated, KeyValueFile.Read(StatePath));
        }

        [Fact]
        public void MergedStateKeepsTheUserExecutableWhenTheStableStateNamesNoFolder() {
            // install.ini holds only a status, so the merged state takes its executable from the
            // user's state.ini.
            WriteState("appExecutable=Galrinor CN.exe");
            File.WriteAllText(Path.Combine(root, "install.ini"), "status=healthy\n");
            LauncherState merged = LauncherState.Merge(LauncherState.Read(Path.Combine(root, "install.ini")), LauncherState.Read(StatePath));
            Assert.Equal("Galrinor CN.exe", merged.ApplicationExecutable);
        }

        [Fact]
        public void FreshInstallIsMarkedForRepairUntilInstalled() {
            // No state file exists before Begin. After Replacing the state reads repair-required,
            // until Installed sets it to idle with this install directory.
            UserUpdateState.Begin(StatePath, ContextPath, "1.4.0");
            UserUpdateState.Replacing(StatePath, ContextPath, "1.4.0", InstallDirectory);
            Assert.Equal("repair-required", KeyValueFile.Read(StatePath)["status"]);
            UserUpdateState.Installed(StatePath, ContextPath, "1.4.0", InstallDirectory);
            var state = KeyValueFile.Read(StatePath);
            Assert.Equal("idle", state["status"]);
            Assert.Equal(InstallDirectory, state["installDir"]);
        }

        [Fact]
        public void BeginRefusesWhileAnotherUpdateRunsAndReplacingRefusesAChangedState() {
            // An applying state in another mode (fast) makes Begin refuse.
            WriteState("status=applying", "applyMode=fast", "appExecutable=Galrinor CN.exe");
            Assert.Throws<InvalidDataException>(() => UserUpdateState.Begin(StatePath, ContextPath, "1.4.0"));
            WriteState("status=healthy", "appExecutable=Galrinor CN.exe");
            UserUpdateState.Begin(StatePath, ContextPath, "1.4.0");
            // Changing appExecutable after Begin makes Replacing refuse, because the state no
            // longer matches what Begin saw. The context saved for 1.4.0 also refuses to be read
            // for 1.5.0.
            WriteState("status=healthy", "appExecutable=.galrinor-versions/1.3.1/Galrinor CN.exe");
            Assert.Throws<InvalidDataException>(() => UserUpdateState.Replacing(StatePath, ContextPath, "1.4.0", InstallDirectory));
            Assert.Throws<InvalidDataException>(() => UserUpdateState.ReadContext(ContextPath, "1.5.0"));
        }

        [Fact]
        public void FailedNsisUpdateBecomesRepairRequired() {
            WriteState("status=applying", "applyMode=nsis", "targetVersion=1.4.0", "applyStartedAt=" + StartedAt, "appExecutable=Galrinor CN.exe");
            // Commit returns false when the given start time differs from applyStartedAt. Only the
            // attempt that matches StartedAt becomes repair-required, with lastResult
            // nsis-install-failed.
            Assert.False(UserUpdateFailure.Commit(StatePath, InstallDirectory, "1.4.0", "2026-12-01T09:00:00Z"));
            Assert.True(UserUpdateFailure.Commit(StatePath, InstallDirectory, "1.4.0", StartedAt));
            var state = KeyValueFile.Read(StatePath);
            Assert.Equal("repair-required", state["status"]);
            Assert.Equal("nsis-install-failed", state["lastResult"]);
        }

        [Fact]
        public void FailureBeforeReplacementBringsThePreviousStateBack() {
            // The previous executable is written into the app folder before the failure.
            File.WriteAllText(Path.Combine(InstallDirectory, "Galrinor CN.exe"), "app");
            string previous = "status=healthy\ninstallDir=" + InstallDirectory + "\nappExecutable=Galrinor CN.exe\ntargetVersion=1.3.0\n";
            // The previous state is stored as URL-safe Base64 without padding: + becomes -, /
            // becomes _, and trailing = signs are dropped.
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(previous)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            WriteState("status=applying", "applyMode=nsis", "targetVersion=1.4.0", "applyStartedAt=" + StartedAt,
                "appExecutable=Galrinor CN.exe", "previousState=" + encoded);
            UserUpdateState.Begin(StatePath, ContextPath, "1.4.0");
            bool recovered;
            // With the context from Begin, a failure before replacement restores the decoded
            // previous state. Status and targetVersion come back as healthy and 1.3.0, and
            // recovered is set.
            Assert.True(UserUpdateFailure.Commit(StatePath, InstallDirectory, "1.4.0", StartedAt,
                UserUpdateState.ReadContext(ContextPath, "1.4.0"), out recovered));
            Assert.True(recovered);
            var state = KeyValueFile.Read(StatePath);
            Assert.Equal("healthy", state["status"]);
            Assert.Equal("1.3.0", state["targetVersion"]);
        }
    }
}
