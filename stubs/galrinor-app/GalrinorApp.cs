using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Galrinor.Space.WindowsLauncher.Stubs {
    // Stand-in for the Electron application "Galrinor CN.exe" that the launcher starts; not the
    // product. Each start is recorded in galrinor-app-starts.log beside it (working directory, then
    // the arguments, tab-separated). When the launcher's user state shows that this very executable
    // was just started as an update's candidate or installed version, it reports itself healthy
    // there after a second, as the application does once it is up. Started with
    // --exit-before-healthy it exits at once instead, as a version that crashes on start.
    internal static class GalrinorApp {
        private static int Main(string[] arguments) {
            string self = typeof(GalrinorApp).Assembly.Location;
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "galrinor-app-starts.log"),
                Environment.CurrentDirectory + "\t" + string.Join("\t", arguments) + "\n");
            if (Array.IndexOf(arguments, "--exit-before-healthy") >= 0) {
                return 1;
            }
            Thread.Sleep(1000);
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galrinor CN\\Galrinor CN Launcher");
            foreach (string name in new[] { "state.ini", "state.system.ini" }) {
                string path = Path.Combine(root, name);
                var values = KeyValueFile.Read(path);
                string status, installDirectory, executable;
                if (!values.TryGetValue("status", out status) || (status != "starting-candidate" && status != "starting-installed") ||
                    !values.TryGetValue("installDir", out installDirectory) || !values.TryGetValue("appExecutable", out executable) ||
                    !string.Equals(Path.GetFullPath(Path.Combine(installDirectory, executable)), self, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                values["status"] = "healthy";
                values["updatedAt"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                KeyValueFile.WriteAtomically(path, values);
            }
            return 0;
        }
    }
}
