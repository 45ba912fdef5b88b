/*
 * Runs the install helper as a child process and checks several of its command-line modes from the
 * outside: the browser connector host protocol, the process check and stop commands with their
 * performance log, the exit codes for refused argument combinations, and the in-process connector
 * upgrade that rewrites wrapper scripts. Each test gets a fresh temporary root. The child sees
 * only the environment built in the constructor, so its data and home folders both live under that
 * root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Galrinor.Space.WindowsInstaller;
using Xunit;

namespace Galrinor.Tests {
    public class InstallerModeTests {
        private const string Helper = "GalrinorInstallHelper.exe";
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own unique folder
        /// name.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "galrinor-helper-" + Guid.NewGuid().ToString("N"));
        private readonly Dictionary<string, string> environment = new Dictionary<string, string>();

        /// <summary>
        /// Points XDG_DATA_HOME and HOME at folders under root; the log path checked later is
        /// derived from the same data folder.
        /// </summary>
        public InstallerModeTests() {
            environment["XDG_DATA_HOME"] = Path.Combine(root, "data");
            environment["HOME"] = Path.Combine(root, "home");
        }

        [Fact]
        public void BrowserConnectorHostAnswersAsTheLaunchersHost() {
            // The request is framed as a 4-byte length followed by UTF-8 JSON. This body is 17
            // bytes long, so BitConverter.GetBytes gives 17, 0, 0, 0 on a little-endian machine,
            // and the body follows.
            byte[] body = Encoding.UTF8.GetBytes("{\"type\":\"status\"}");
            var run = ProgramRun.Start(Helper, new[] { "--browser-connector-host" }, environment, BitConverter.GetBytes(body.Length).Concat(body).ToArray());
            Assert.Equal(0, run.ExitCode);
            // The reply uses the same framing, so its first 4 bytes are skipped and the rest is
            // parsed as a JSON object.
            var answer = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(run.OutputBytes, 4, run.OutputBytes.Length - 4));
            Assert.Equal("not_running", answer["type"]);
        }

        [Fact]
        public void ProcessCheckAndStopReportNothingRunningAndLogTheirPerformance() {
            string directory = Path.Combine(root, "app");
            // The diagnostic options tag the check with a transaction id, version, kind and scope.
            // With nothing started from the fresh directory the check exits 1, while the stop
            // command with --force still exits 0.
            var check = ProgramRun.Start(Helper, new[] { "--check-application-process", "--install-directory", directory,
                "--diagnostic-transaction", "tx-1", "--diagnostic-version", "1.4.0", "--diagnostic-install-kind", "update", "--diagnostic-install-scope", "user" }, environment);
            Assert.Equal(1, check.ExitCode);
            Assert.Equal(0, ProgramRun.Start(Helper, new[] { "--stop-application-process", "--force", "--install-directory", directory }, environment).ExitCode);
            // Logs land under the folder given as XDG_DATA_HOME. Entries are tab-separated
            // key=value fields, and the transaction id from the check must appear both in the log
            // line and in the JSON state file.
            string logs = Path.Combine(root, "data", "Galrinor CN", "Galrinor CN Installer");
            string log = File.ReadAllText(Path.Combine(logs, "installer-performance.log"));
            Assert.Contains("transaction=tx-1\tstage=application_process_check\tphase=end\toutcome=success", log);
            Assert.Contains("stage=application_process_stop\tphase=end\toutcome=success", log);
            Assert.Contains("tx-1", File.ReadAllText(Path.Combine(logs, "installer-performance-state.json")));
        }

        [Fact]
        public void BadArgumentsAreBlockedWithTheirExitCode() {
            // --silent together with a process check is refused with exit code 24, and so is the
            // system NSIS update mode given only "begin".
            Assert.Equal(24, ProgramRun.Start(Helper, new[] { "--silent", "--check-application-process" }, environment).ExitCode);
            Assert.Equal(24, ProgramRun.Start(Helper, new[] { "--system-nsis-update", "begin" }, environment).ExitCode);
            // A relative install directory is not refused by an exit code here: the test waits for
            // a window with the setup title and then finishes the run.
            var run = ProgramRun.Begin(Helper, new[] { "--install-directory", "relative" }, environment);
            Assert.True(X11Windows.WaitFor("Galrinor CN Setup"));
            run.Finish(0);
        }

        [Fact]
        public void ConnectorUpgradeRewritesOnlyThisInstallationsWrappers() {
            string home = Path.Combine(root, "home");
            string app = Path.Combine(root, "app");
            // Two wrappers sit in the same home: one launches this installation's app folder, the
            // other launches another folder. The second one's text is saved to prove the upgrade
            // leaves it untouched.
            string ours = Wrapper(home, "ours", app);
            string theirs = Wrapper(home, "theirs", Path.Combine(root, "other"));
            string theirsText = File.ReadAllText(theirs);
            Assert.Equal(0, BrowserConnectorUpgrade.Run(app, new[] { home }));
            string rewritten = File.ReadAllText(ours);
            // The rewritten script calls a host four levels up from its own folder. Starting from
            // bin/v2/win32-x64/ours, ..\..\..\.. reaches browser-connector, so the host path is
            // browser-connector\hosts\<name>.
            Assert.StartsWith("@echo off\r\nsetlocal DisableDelayedExpansion\r\n\"%~dp0..\\..\\..\\..\\hosts\\", rewritten);
            // The 64 characters after "hosts\" name the host folder, which must then contain the
            // connector executable.
            string hash = rewritten.Split(new[] { "hosts\\" }, StringSplitOptions.None)[1].Substring(0, 64);
            Assert.True(File.Exists(Path.Combine(home, ".galrinor", "browser-connector", "hosts", hash, "Galrinor Browser Connector.exe")));
            Assert.Equal(theirsText, File.ReadAllText(theirs));
        }

        /// <summary>
        /// Writes a wrapper in the old form: it sets ELECTRON_RUN_AS_NODE so the application
        /// executable runs the connector script passed as its argument. Both paths lie inside the
        /// given app folder, and the method returns the script path.
        /// </summary>
        private static string Wrapper(string home, string id, string app) {
            string directory = Path.Combine(home, ".galrinor", "browser-connector", "bin", "v2", "win32-x64", id);
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "galrinor-app-connector-host.cmd");
            File.WriteAllText(path, "@echo off\r\nset ELECTRON_RUN_AS_NODE=1\r\n\"" + Path.Combine(app, "Galrinor CN.exe") + "\" \"" +
                Path.Combine(app, "resources", "native-messaging-host", "galrinor-app-host.cjs") + "\"\r\n");
            return path;
        }
    }
}
