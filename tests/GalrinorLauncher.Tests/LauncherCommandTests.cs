/*
 * Runs a fresh copy of the launcher in a sandbox with one command-line query at a time, and checks
 * its exit code and printed output. The browser connector tests also drive the launcher through
 * standard input and output with length-prefixed JSON frames. Frames builds the request bytes and
 * ReadFrames splits the reply bytes, so both must use the same 4-byte length header. Each test
 * makes its own LauncherSandbox, so runs share no files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace Galrinor.Tests {
    public class LauncherCommandTests {
        [Fact]
        public void QueryLocalApplicationDataPrintsTheFolder() {
            var sandbox = new LauncherSandbox();
            var run = sandbox.Run("--query-local-application-data");
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(sandbox.DataHome, run.Output);
        }

        [Fact]
        public void QueryDataDirectoryProcessesListsWhatRunsFromTheFolder() {
            var sandbox = new LauncherSandbox();
            string directory = Path.Combine(sandbox.Root, "data-directory");
            Directory.CreateDirectory(directory);
            // The sleeper runs from a copy inside the queried folder, because the expected output
            // names that copy's path. chmod makes the copy executable before it is started.
            File.Copy("/bin/sleep", Path.Combine(directory, "sleep"));
            Process.Start("chmod", "+x \"" + Path.Combine(directory, "sleep") + "\"").WaitForExit();
            using (Process sleeper = Process.Start(Path.Combine(directory, "sleep"), "30")) {
                try {
                    var run = sandbox.Run("--query-data-directory-processes", directory);
                    Assert.Equal(0, run.ExitCode);
                    // Each line is tab-separated: process id, then a positive number, then the
                    // executable path. TrimEnd drops the trailing newline before the split.
                    string[] fields = run.Output.TrimEnd('\n').Split('\t');
                    Assert.Equal(new[] { sleeper.Id.ToString(), Path.Combine(directory, "sleep") }, new[] { fields[0], fields[2] });
                    Assert.True(long.Parse(fields[1]) > 0);
                } finally {
                    // Kill runs even when an assertion fails, so a failing test does not leave the
                    // sleeper running for its 30 seconds.
                    sleeper.Kill();
                }
            }
            // A relative folder is refused with exit code 64.
            Assert.Equal(64, sandbox.Run("--query-data-directory-processes", "relative").ExitCode);
        }

        [Fact]
        public void BrowserConnectorHostPublishesTheLiveClients() {
            var sandbox = new LauncherSandbox();
            string clients = Path.Combine(sandbox.Home, ".galrinor", "browser-connector", "clients");
            Directory.CreateDirectory(clients);
            // Milliseconds since the Unix epoch, the unit the client files' timestamp field uses
            // here.
            double now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            File.WriteAllText(Path.Combine(clients, "live.json"), "{\"id\":\"live\",\"port\":4100,\"pid\":" + Process.GetCurrentProcess().Id + ",\"timestamp\":" + (long)now + "}");
            // The stale client differs from the live one in both pid (1 rather than this test
            // process) and age (60 seconds older). The host is expected to delete its file.
            File.WriteAllText(Path.Combine(clients, "stale.json"), "{\"id\":\"stale\",\"port\":4200,\"pid\":1,\"timestamp\":" + (long)(now - 60000) + "}");
            // The host reads both frames from standard input. The first subscribes to client
            // changes and the second asks for status.
            var run = ProgramRun.Start(Path.Combine(sandbox.LauncherDirectory, LauncherSandbox.Launcher), new[] { "--browser-connector-host" },
                sandbox.Environment, Frames("{\"type\":\"watchRelayClients\",\"protocolVersion\":2}", "{\"type\":\"status\"}"));
            var messages = ReadFrames(run.OutputBytes);
            Assert.Equal("relayClientsChanged", messages[0]["type"]);
            Assert.Equal("initial", messages[0]["reason"]);
            // JavaScriptSerializer returns JSON arrays as object[] and objects as
            // Dictionary<string, object>, hence the casts. Single fails if the stale client was
            // published too.
            var published = (object[])messages[0]["clients"];
            Assert.Equal("live", ((Dictionary<string, object>)published.Single())["id"]);
            // The status reply is the second frame and carries the live client's port, read back
            // as an int.
            Assert.Equal(4100, messages[1]["port"]);
            Assert.False(File.Exists(Path.Combine(clients, "stale.json")));
        }

        [Fact]
        public void PreparedBrowserConnectorHostCopyActsAsTheHost() {
            var sandbox = new LauncherSandbox();
            var run = sandbox.Run("--prepare-browser-connector-host");
            Assert.Equal(0, run.ExitCode);
            string hosts = Path.Combine(sandbox.Home, ".galrinor", "browser-connector", "hosts");
            // The printed path must be a 64-character lowercase hex folder under hosts that holds
            // the connector executable. Regex.Escape keeps the path's own characters literal.
            Assert.Matches("^" + System.Text.RegularExpressions.Regex.Escape(hosts) + "/[0-9a-f]{64}/Galrinor Browser Connector.exe$", run.Output);
            // This sandbox has no client files, so the prepared copy's only reply to status is
            // not_running.
            var host = ProgramRun.Start(run.Output, new string[0], sandbox.Environment, Frames("{\"type\":\"status\"}"));
            Assert.Equal("not_running", ReadFrames(host.OutputBytes).Single()["type"]);
        }

        [Fact]
        public void SyncSystemApplicationIconPublishesTheSelectedIcon() {
            var sandbox = new LauncherSandbox();
            // The first run fails with 65 while the folder has no install-type.json saying system.
            // With that file present, the icon is written into the folder and its path is printed.
            Assert.Equal(65, sandbox.Run("--sync-system-application-icon", sandbox.AppDirectory).ExitCode);
            File.WriteAllText(Path.Combine(sandbox.AppDirectory, "resources\\install-type.json"), "{\"installType\":\"system\"}");
            var run = sandbox.Run("--sync-system-application-icon", sandbox.AppDirectory);
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(Path.Combine(sandbox.AppDirectory, "galrinor-application.ico"), run.Output);
            Assert.True(new FileInfo(run.Output).Length > 0);
            // Without the folder argument the command is a usage error, 64.
            Assert.Equal(64, sandbox.Run("--sync-system-application-icon").ExitCode);
        }

        [Fact]
        public void SyncInstalledVersionUpdatesTheUninstallEntry() {
            var sandbox = new LauncherSandbox();
            sandbox.Environment.Remove("HOME");
            const string install = @"SOFTWARE\f160a86b-5726-553b-9fff-d78743c4373f";
            const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\f160a86b-5726-553b-9fff-d78743c4373f";
            // The lock is held until the finally block has deleted both keys, because another test
            // process may write the same current-user registry.
            using (RegistryLock.Take())
            try {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(install)) key.SetValue("InstallLocation", Path.Combine(sandbox.Root, "other"));
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(uninstall)) key.SetValue("DisplayName", "Galrinor CN 1.0.0");
                // InstallLocation names another folder, so syncing this folder fails with 65.
                Assert.Equal(65, sandbox.Run("--sync-installed-version", sandbox.AppDirectory, "1.2.0").ExitCode);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(install)) key.SetValue("InstallLocation", sandbox.AppDirectory);
                // With the location matching, 1.3.0 still fails with 65. 1.2.0, the targetVersion
                // in the sandbox's install.ini, succeeds and rewrites both DisplayName and
                // DisplayVersion.
                Assert.Equal(65, sandbox.Run("--sync-installed-version", sandbox.AppDirectory, "1.3.0").ExitCode);
                Assert.Equal(0, sandbox.Run("--sync-installed-version", sandbox.AppDirectory, "1.2.0").ExitCode);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(uninstall)) {
                    Assert.Equal("Galrinor CN 1.2.0", key.GetValue("DisplayName"));
                    Assert.Equal("1.2.0", key.GetValue("DisplayVersion"));
                }
                // A non-numeric version such as latest is a usage error, 64.
                Assert.Equal(64, sandbox.Run("--sync-installed-version", sandbox.AppDirectory, "latest").ExitCode);
            } finally {
                // Passing false keeps the delete from throwing when a key is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(install, false);
                Registry.CurrentUser.DeleteSubKeyTree(uninstall, false);
            }
        }

        [Fact]
        public void QueryStateLockOwnerTellsALiveOwnerFromADeadOne() {
            var sandbox = new LauncherSandbox();
            string now = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
            // The owner is given as a pid and epoch milliseconds. This live test process gives 62,
            // an exited pid gives 61, and a pid that is not a number gives 63.
            Assert.Equal(62, sandbox.Run("--query-state-lock-owner", Process.GetCurrentProcess().Id.ToString(), now).ExitCode);
            // true exits at once, leaving a pid whose process has ended.
            Process exited = Process.Start("true");
            exited.WaitForExit();
            Assert.Equal(61, sandbox.Run("--query-state-lock-owner", exited.Id.ToString(), now).ExitCode);
            Assert.Equal(63, sandbox.Run("--query-state-lock-owner", "x", now).ExitCode);
        }

        [Fact]
        public void ProtocolVersionExits42() {
            Assert.Equal(42, new LauncherSandbox().Run("--protocol-version").ExitCode);
        }

        /// <summary>
        /// Each frame is a 4-byte length from BitConverter, in the machine's byte order, followed
        /// by the UTF-8 body. For {"type":"status"} that is a length of 17 and then 17 bytes, 21 in
        /// all.
        /// </summary>
        internal static byte[] Frames(params string[] messages) {
            var stream = new MemoryStream();
            foreach (string message in messages) {
                byte[] body = Encoding.UTF8.GetBytes(message);
                stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
                stream.Write(body, 0, body.Length);
            }
            return stream.ToArray();
        }

        internal static List<Dictionary<string, object>> ReadFrames(byte[] bytes) {
            var messages = new List<Dictionary<string, object>>();
            // Reads header by header while a full 4-byte length remains; fewer than 4 leftover
            // bytes are ignored.
            for (int offset = 0; offset + 4 <= bytes.Length; ) {
                int length = BitConverter.ToInt32(bytes, offset);
                // Each body is parsed as one JSON object. The cast fails for a frame that is not
                // an object.
                messages.Add((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(bytes, offset + 4, length)));
                offset += 4 + length;
            }
            return messages;
        }
    }
}
