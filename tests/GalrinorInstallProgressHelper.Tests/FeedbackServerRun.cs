/*
 * Starts the feedback-server executable on a free loopback port with a fresh temporary store
 * folder, and waits until it accepts connections. Tests then read back what it stored, and Dispose
 * kills the process and finishes the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace Galrinor.Tests {
    // The stand-in feedback service (stubs/feedback-server) on a free loopback port.
    internal sealed class FeedbackServerRun : IDisposable {
        public readonly string Store = Path.Combine(Path.GetTempPath(), "galrinor-feedback-" + Guid.NewGuid().ToString("N"));
        public readonly string BaseUrl;
        private readonly ProgramRun server;

        public FeedbackServerRun() {
            // Port 0 lets the system pick a free port. The listener is stopped right away so the
            // server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/feedback";
            server = ProgramRun.Begin("feedback-server.exe", new[] { port.ToString(), Store });
            // Polls up to 100 times, 100 ms apart (about 10 seconds), then throws
            // TimeoutException.
            for (int attempt = 0; attempt < 100; attempt++) {
                try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            throw new TimeoutException("feedback server");
        }

        /// <summary>
        /// Returns a URL on a port that was free when probed; tests use it as an unreachable
        /// service.
        /// </summary>
        public static string UnusedUrl() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>
        /// Parses fields.json from the submission's own folder as a JSON object.
        /// </summary>
        public Dictionary<string, object> Fields(string reference) {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(Store, reference, "fields.json")));
        }

        /// <summary>
        /// Each subfolder of the store is one submission, named by its reference. An empty array
        /// means the store folder was never created.
        /// </summary>
        public string[] Submissions() {
            return Directory.Exists(Store) ? Directory.GetDirectories(Store).Select(Path.GetFileName).ToArray() : new string[0];
        }

        public void Dispose() {
            server.Process.Kill();
            server.Finish();
        }
    }
}
