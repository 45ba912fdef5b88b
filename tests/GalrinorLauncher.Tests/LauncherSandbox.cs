/*
 * Builds a throwaway install for launcher tests and runs the launcher against it as a child
 * process. The constructor lays out the folders, copies the launcher and the application from the
 * test output folder, and writes install.ini and a healthy state file. Tests then rewrite the
 * state with WriteState or StageFastUpdate before calling Begin or Run. Starts and WaitForState
 * poll files that the launcher and application write, so tests can check effects that arrive after
 * the launcher has returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Galrinor.Space.WindowsLauncher;

namespace Galrinor.Tests {
    // A launcher copy beside its install.ini, an installed application (the stand-in app) and the
    // launcher's user data, all in one temp folder; the launcher runs with XDG_DATA_HOME and HOME there.
    internal sealed class LauncherSandbox {
        public const string Launcher = "Galrinor CN Launcher.exe";
        /// <summary>
        /// Unique per sandbox, so tests running side by side do not share files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "galrinor-launcher-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Passed to every launched process. The constructor fills it, and tests may change it
        /// before running.
        /// </summary>
        public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();

        public LauncherSandbox() {
            // These folders are created first because the copies and the state file go into them;
            // creating StateDirectory also creates DataHome.
            Directory.CreateDirectory(LauncherDirectory);
            Directory.CreateDirectory(StateDirectory);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Launcher), Path.Combine(LauncherDirectory, Launcher));
            InstallApplication("");
            // install.ini beside the launcher names AppDirectory and targetVersion 1.2.0, which
            // the registry sync test relies on.
            File.WriteAllText(Path.Combine(LauncherDirectory, "install.ini"), "installDir=" + AppDirectory + "\nappExecutable=Galrinor CN.exe\nstatus=healthy\ntargetVersion=1.2.0\n");
            WriteState("status=healthy", "appExecutable=Galrinor CN.exe");
            Environment["XDG_DATA_HOME"] = DataHome;
            Environment["HOME"] = Home;
        }

        public string LauncherDirectory { get { return Path.Combine(Root, "launcher"); } }
        public string AppDirectory { get { return Path.Combine(Root, "app"); } }
        public string Home { get { return Path.Combine(Root, "home"); } }
        public string DataHome { get { return Path.Combine(Root, "data"); } }
        public string StateDirectory { get { return Path.Combine(DataHome, "Galrinor CN\\Galrinor CN Launcher"); } }
        public string StatePath { get { return Path.Combine(StateDirectory, "state.ini"); } }
        /// <summary>
        /// Round-trip ISO 8601 UTC text, the format the state file's timestamp fields take here.
        /// </summary>
        public static string Now { get { return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Reread on every access, so each read sees the launcher's latest write.
        /// </summary>
        public Dictionary<string, string> State { get { return KeyValueFile.Read(StatePath); } }

        public void InstallApplication(string relativeDirectory) {
            string directory = Path.Combine(AppDirectory, relativeDirectory);
            Directory.CreateDirectory(directory);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Galrinor CN.exe"), Path.Combine(directory, "Galrinor CN.exe"));
        }

        public void WriteState(params string[] lines) {
            // Replaces the whole file and always writes installDir first, so callers pass only the
            // remaining lines.
            File.WriteAllText(StatePath, "installDir=" + AppDirectory + "\n" + string.Join("\n", lines) + "\n");
        }

        // A fast update handed off by the running application: the candidate waits in .galrinor-versions.
        public void StageFastUpdate(string token) {
            // The candidate is a second application copy in its version folder, with a resources
            // file named app.asar.galrinor-pending.
            InstallApplication(".galrinor-versions/1.3.0");
            File.WriteAllText(Path.Combine(AppDirectory, ".galrinor-versions/1.3.0", "resources\\app.asar.galrinor-pending"), "asar");
            // The state names the token the launcher must be given, both executables relative to
            // AppDirectory, target 1.3.0, and fresh timestamps.
            WriteState("status=applying", "applyMode=fast", "applyToken=" + token, "appExecutable=Galrinor CN.exe",
                "previousExecutable=Galrinor CN.exe", "candidateExecutable=.galrinor-versions/1.3.0/Galrinor CN.exe",
                "targetVersion=1.3.0", "updatedAt=" + Now, "applyStartedAt=" + Now);
        }

        public ProgramRun Begin(params string[] arguments) {
            // Starts the launcher without waiting, for tests that watch a window or the state
            // while it runs.
            return ProgramRun.Begin(Path.Combine(LauncherDirectory, Launcher), arguments, Environment);
        }

        public ProgramRun Run(params string[] arguments) {
            return Begin(arguments).Finish();
        }

        // The starts the stand-in application recorded in the given folder: working directory, then arguments.
        public List<string[]> Starts(string relativeDirectory, int expected = 1) {
            string log = Path.Combine(AppDirectory, relativeDirectory, "galrinor-app-starts.log");
            var watch = Stopwatch.StartNew();
            var starts = new List<string[]>();
            while (watch.ElapsedMilliseconds < 20000) {
                starts.Clear();
                if (File.Exists(log)) foreach (string line in File.ReadAllLines(log)) starts.Add(line.Split('\t'));
                if (starts.Count >= expected) break;
                Thread.Sleep(100);
            }
            return starts;
        }

        /// <summary>
        /// Polls the state file every 100 ms for up to 20 seconds; false means the value never
        /// appeared.
        /// </summary>
        public bool WaitForState(string key, string value) {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 20000) {
                string current;
                if (State.TryGetValue(key, out current) && current == value) return true;
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
