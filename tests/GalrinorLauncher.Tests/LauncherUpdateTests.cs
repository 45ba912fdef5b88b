/*
 * Runs the launcher's start and update paths end to end in a sandbox. Each test checks where the
 * application was started, what the state file says afterwards and, for error screens, that a
 * window with the expected title appears. The fast update tests stage a candidate with
 * StageFastUpdate and pass its token through --apply-update=; the NSIS tests write an applying
 * state by hand. LauncherSecondInstanceTests instead loads LauncherContext in process, so it
 * points XDG_DATA_HOME at the sandbox while it runs.
 */
using System;
using System.IO;
using System.Threading;
using Galrinor.Space.WindowsLauncher;
using Xunit;

namespace Galrinor.Tests {
    public class LauncherUpdateTests {
        [Fact]
        public void LaunchStartsTheSelectedApplicationWithItsArguments() {
            var sandbox = new LauncherSandbox();
            Assert.Equal(0, sandbox.Run("--open", "a b", "say \"hi\"").ExitCode);
            // The application logs its working directory and then each argument, so arguments with
            // spaces and quotes must arrive unchanged.
            Assert.Equal(new[] { sandbox.AppDirectory, "--open", "a b", "say \"hi\"" }, sandbox.Starts("")[0]);
        }

        [Fact]
        public void LaunchStartsTheUserInstallationWhenInstallIniNamesNoFolder() {
            var sandbox = new LauncherSandbox();
            // install.ini now carries no installDir, yet one start still appears in AppDirectory.
            File.WriteAllText(Path.Combine(sandbox.LauncherDirectory, "install.ini"), "status=healthy\n");
            Assert.Equal(0, sandbox.Run().ExitCode);
            Assert.Single(sandbox.Starts(""));
        }

        [Fact]
        public void LaunchOfAMissingApplicationShowsTheMissingMessage() {
            var sandbox = new LauncherSandbox();
            // appExecutable names nothing that exists in AppDirectory.
            sandbox.WriteState("status=healthy", "appExecutable=.galrinor-user-update-repair-required\\");
            var run = sandbox.Begin();
            // WaitFor looks for a window with this title while the launcher is still running.
            Assert.True(X11Windows.WaitFor("Galrinor CN is missing"));
            run.Finish(0);
        }

        [Fact]
        public void LaunchWithAnInvalidStateShowsLaunchFailed() {
            var sandbox = new LauncherSandbox();
            // installDir points outside the sandbox's application folder.
            File.WriteAllText(sandbox.StatePath, "installDir=" + sandbox.Root + "/elsewhere\nstatus=healthy\n");
            var run = sandbox.Begin();
            Assert.True(X11Windows.WaitFor("Galrinor CN could not start"));
            run.Finish(0);
            // With expected 0, Starts reads the log once, so this checks that no start happened.
            Assert.Empty(sandbox.Starts("", 0));
        }

        [Fact]
        public void FastUpdatePromotesTheCandidateUntilItReportsHealthy() {
            var sandbox = new LauncherSandbox();
            sandbox.StageFastUpdate("token-1");
            var run = sandbox.Run("--apply-update=token-1");
            Assert.Equal(0, run.ExitCode);
            // The acknowledgement file is named after the token and says ready.
            Assert.Equal("ready", KeyValueFile.Read(Path.Combine(sandbox.StateDirectory, "launcher-handoff-token-1.ini"))["status"]);
            Assert.Single(sandbox.Starts(".galrinor-versions/1.3.0"));
            var state = sandbox.State;
            Assert.Equal("healthy", state["status"]);
            Assert.Equal(".galrinor-versions/1.3.0/Galrinor CN.exe", state["appExecutable"]);
            // app.asar now exists in the candidate's resources.
            Assert.True(File.Exists(Path.Combine(sandbox.AppDirectory, ".galrinor-versions/1.3.0", "resources\\app.asar")));
        }

        [Fact]
        public void CandidateThatExitsBeforeHealthyIsRolledBack() {
            var sandbox = new LauncherSandbox();
            sandbox.StageFastUpdate("token-2");
            // The candidate is told to exit before it reports healthy. The launcher still exits 0
            // after restoring the previous application.
            Assert.Equal(0, sandbox.Run("--apply-update=token-2", "--exit-before-healthy").ExitCode);
            var state = sandbox.State;
            Assert.Equal("healthy", state["status"]);
            Assert.Equal("rolled-back", state["lastResult"]);
            Assert.Equal("Galrinor CN.exe", state["appExecutable"]);
            // The single start logged at the root is the previous application, and the candidate's
            // pending file is left in place.
            Assert.Single(sandbox.Starts(""));
            Assert.True(File.Exists(Path.Combine(sandbox.AppDirectory, ".galrinor-versions/1.3.0", "resources\\app.asar.galrinor-pending")));
        }

        [Fact]
        public void RefusedHandoffAcknowledgesTheReason() {
            var sandbox = new LauncherSandbox();
            sandbox.StageFastUpdate("token-3");
            // A token that does not match the staged one gets exit code 3 and an invalid_token
            // acknowledgement under the offered token, and the state stays applying.
            Assert.Equal(3, sandbox.Run("--apply-update=other").ExitCode);
            Assert.Equal("invalid_token", KeyValueFile.Read(Path.Combine(sandbox.StateDirectory, "launcher-handoff-other.ini"))["status"]);
            Assert.Equal("applying", sandbox.State["status"]);
        }

        [Fact]
        public void NsisInstalledStartsTheInstalledApplication() {
            var sandbox = new LauncherSandbox();
            // Fresh timestamps, unlike the 20-minute-old ones in StaleNsisUpdateShowsRecovery, let
            // the launcher treat this update as finished.
            sandbox.WriteState("status=applying", "applyMode=nsis", "appExecutable=Galrinor CN.exe", "targetVersion=1.2.0",
                "updatedAt=" + LauncherSandbox.Now, "applyStartedAt=" + LauncherSandbox.Now);
            Assert.Equal(0, sandbox.Run("--galrinor-nsis-installed").ExitCode);
            Assert.Single(sandbox.Starts(""));
            Assert.Equal("healthy", sandbox.State["status"]);
        }

        [Fact]
        public void StaleNsisUpdateShowsRecovery() {
            var sandbox = new LauncherSandbox();
            string before = DateTime.UtcNow.AddMinutes(-20).ToString("o");
            sandbox.WriteState("status=applying", "applyMode=nsis", "appExecutable=Galrinor CN.exe", "targetVersion=1.2.0",
                "updatedAt=" + before, "applyStartedAt=" + before);
            // A plain launch finds the 20-minute-old update and marks it repair-required with
            // lastResult nsis-install-failed. It starts nothing and is still running a second
            // later.
            var run = sandbox.Begin();
            Assert.True(sandbox.WaitForState("status", "repair-required"));
            Assert.Equal("nsis-install-failed", sandbox.State["lastResult"]);
            Thread.Sleep(1000);
            Assert.False(run.Process.HasExited);
            run.Finish(0);
            Assert.Empty(sandbox.Starts("", 0));
        }
    }

    public class LauncherSecondInstanceTests {
        [Fact]
        public void SecondInstanceForwardsTheNsisReceiptThatTheFirstConsumes() {
            var sandbox = new LauncherSandbox();
            sandbox.WriteState("status=applying", "applyMode=nsis", "appExecutable=Galrinor CN.exe", "targetVersion=1.2.0",
                "updatedAt=" + LauncherSandbox.Now, "applyStartedAt=" + LauncherSandbox.Now);
            // LauncherContext and LauncherHandoffAcknowledgement run inside the test process and
            // find the state folder through XDG_DATA_HOME, so the variable is swapped in here and
            // restored in finally.
            string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", sandbox.DataHome);
            try {
                // Only a load with --galrinor-nsis-installed forwards the receipt.
                Assert.True(LauncherContext.Load(new[] { "--galrinor-nsis-installed" }).TryForwardNsisInstallReceipt());
                Assert.False(LauncherContext.Load(new string[0]).TryForwardNsisInstallReceipt());
                // The first acknowledgement for a token is kept: a second TryWrite returns false
                // and the file still says busy. A token containing path characters is refused.
                Assert.True(LauncherHandoffAcknowledgement.TryWrite("token-4", "busy"));
                Assert.False(LauncherHandoffAcknowledgement.TryWrite("token-4", "ready"));
                Assert.False(LauncherHandoffAcknowledgement.TryWrite("../token", "busy"));
            } finally {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            }
            string receipt = Path.Combine(sandbox.StateDirectory, "nsis-install-completed.ini");
            Assert.Equal(sandbox.AppDirectory, KeyValueFile.Read(receipt)["installDir"]);
            Assert.Equal("busy", KeyValueFile.Read(Path.Combine(sandbox.StateDirectory, "launcher-handoff-token-4.ini"))["status"]);

            // A later normal launch consumes the receipt: it starts the application once and
            // deletes the file.
            Assert.Equal(0, sandbox.Run().ExitCode);
            Assert.Single(sandbox.Starts(""));
            Assert.False(File.Exists(receipt));
        }
    }
}
