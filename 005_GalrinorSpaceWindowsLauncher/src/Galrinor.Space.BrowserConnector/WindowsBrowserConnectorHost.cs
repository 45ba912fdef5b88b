/*
 * Runs as a stdin/stdout host. It reads UTF-8 JSON requests, each framed with a 4-byte
 * little-endian length, and answers each one with the live relay clients found as JSON files in a
 * per-user directory. After a protocol-2 watch request, it also pushes a notice whenever that
 * client list changes. Run drives the read loop and a one-second timer, and both take the same
 * lock, so Handle, Publish and Write never overlap and output frames never interleave. The
 * companion static class copies the running executable into a per-user folder named by its SHA-256
 * hash, rejecting reparse points anywhere on the path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace Galrinor.Space.BrowserConnector {
    internal sealed class WindowsBrowserConnectorHost {
        internal const string Argument = "--browser-connector-host";
        /// <summary>
        /// Caps both the incoming frame length and the serializer's JSON length at 1 MiB.
        /// </summary>
        private const int MessageLimit = 1048576;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = MessageLimit };
        private readonly object sync = new object();
        private readonly string clientsDirectory;
        private readonly Stream output;
        /// <summary>
        /// Serialized client list last sent, compared so that timer ticks only publish real
        /// changes; guarded by sync.
        /// </summary>
        private string lastSnapshot = "";
        /// <summary>
        /// Set by a valid watch request and cleared on output failure or end of input; the timer
        /// reads it under sync.
        /// </summary>
        private bool watching;

        private WindowsBrowserConnectorHost(string home, Stream output) {
            clientsDirectory = Path.Combine(home, ".galrinor", "browser-connector", "clients");
            this.output = output;
        }

        internal static int Run() { return Run(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Console.OpenStandardInput(), Console.OpenStandardOutput()); }

        internal static int Run(string home, Stream input, Stream output) {
            WindowsBrowserConnectorHost host = new WindowsBrowserConnectorHost(home, output);
            // First tick after 1000 ms, then every 1000 ms. An IOException while pushing turns
            // watching off instead of escaping the timer thread.
            using (System.Threading.Timer timer = new System.Threading.Timer(delegate {
                lock (host.sync) {
                    if (!host.watching) return;
                    try { host.Publish("changed", false); } catch (IOException) { host.watching = false; }
                }
            }, null, 1000, 1000)) {
                try {
                    byte[] header = new byte[4];
                    while (ReadFramePart(input, header)) {
                        // Little-endian decode: header bytes 10 00 00 00 give a 16-byte body.
                        uint length = (uint)header[0] | ((uint)header[1] << 8) | ((uint)header[2] << 16) | ((uint)header[3] << 24);
                        // A zero or oversized length ends the host with exit code 1, while a
                        // truncated body below ends it with 0.
                        if (length == 0 || length > MessageLimit) return 1;
                        byte[] body = new byte[(int)length];
                        if (!ReadFramePart(input, body)) return 0;
                        lock (host.sync) {
                            object message;
                            // Malformed JSON gets an invalid_request reply with an empty client
                            // list, and the loop moves on to the next frame.
                            try { message = host.json.DeserializeObject(Encoding.UTF8.GetString(body)); }
                            catch (ArgumentException) { host.Write(new { type = "invalid_request", clients = new object[0] }); continue; }
                            host.Handle(message as Dictionary<string, object>);
                        }
                    }
                } catch (IOException) {
                } finally {
                    lock (host.sync) {
                        host.watching = false;
                        try { output.Flush(); } catch (IOException) { }
                    }
                } return 0;
            }
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked. Returns false if the stream ends
        /// before the buffer is full, even partway through.
        /// </summary>
        private static bool ReadFramePart(Stream input, byte[] bytes) {
            int count = 0;
            while (count < bytes.Length) {
                int read = input.Read(bytes, count, bytes.Length - count);
                if (read == 0) return false;
                count += read;
            }
            return true;
        }

        /// <summary>
        /// Only type "watchRelayClients" with numeric protocolVersion 2 starts watching and forces
        /// an "initial" push. Any other message, including null or non-object JSON, gets a one-shot
        /// reply: not_running with an empty list, or the list plus the newest client's port, pid
        /// and timestamp.
        /// </summary>
        private void Handle(Dictionary<string, object> message) {
            object type, version;
            if (message != null && message.TryGetValue("type", out type) && (type as string) == "watchRelayClients"
                && message.TryGetValue("protocolVersion", out version) && Number(version) == 2) {
                watching = true;
                Publish("initial", true);
                return;
            }
            List<Dictionary<string, object>> clients = ReadClients();
            if (clients.Count == 0) Write(new { type = "not_running", clients = clients });
            else Write(new { clients = clients, port = clients[0]["port"], pid = clients[0]["pid"], timestamp = clients[0]["timestamp"] });
        }

        /// <summary>
        /// force skips the unchanged-snapshot check. An empty list always reports reason "removed"
        /// and adds error not_running.
        /// </summary>
        private void Publish(string reason, bool force) {
            List<Dictionary<string, object>> clients = ReadClients();
            string snapshot = json.Serialize(clients);
            if (!force && snapshot == lastSnapshot) return;
            lastSnapshot = snapshot;
            Dictionary<string, object> message = new Dictionary<string, object> {
                { "type", "relayClientsChanged" }, { "protocolVersion", 2 }, { "reason", clients.Count == 0 ? "removed" : reason },
                { "clients", clients }
            };
            if (clients.Count == 0) message["error"] = "not_running";
            Write(message);
        }

        /// <summary>
        /// A missing or inaccessible directory yields an empty list. Files that fail validation or
        /// throw while being read are deleted.
        /// </summary>
        private List<Dictionary<string, object>> ReadClients() {
            List<Dictionary<string, object>> clients = new List<Dictionary<string, object>>();
            string[] files;
            try { files = Directory.GetFiles(clientsDirectory, "*.json"); } catch (IOException) { return clients; } catch (UnauthorizedAccessException) { return clients; }
            double now = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            foreach (string file in files) {
                try {
                    Dictionary<string, object> value = json.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
                    object id, port, pid, timestamp;
                    // The timestamp is Unix milliseconds and must be at most 30 s old and at most
                    // 5 s ahead. At now=100000, 69000 is dropped and 71000 kept. The pid must also
                    // fit in Int32 and name a live process.
                    if (value == null || !value.TryGetValue("id", out id) || String.IsNullOrEmpty(id as string)
                        || !value.TryGetValue("port", out port) || !PositiveInteger(port)
                        || !value.TryGetValue("pid", out pid) || !PositiveInteger(pid) || Number(pid) > Int32.MaxValue
                        || !value.TryGetValue("timestamp", out timestamp) || Double.IsNaN(Number(timestamp)) || now - Number(timestamp) > 30000 || now - Number(timestamp) < -5000
                        || !IsProcessAlive((int)Number(pid))) { RemoveInvalid(file); continue; }
                    clients.Add(value); } catch (Exception) { RemoveInvalid(file); }
            }
            // Newest timestamp first, with ties ordered by culture-sensitive id comparison, so
            // clients[0] is the most recent client.
            clients.Sort((left, right) => { int time = Number(right["timestamp"]).CompareTo(Number(left["timestamp"])); return time == 0 ? StringComparer.CurrentCulture.Compare((string)left["id"], (string)right["id"]) : time; });
            return clients;
        }

        /// <summary>
        /// A missing pid or an exited process counts as dead. A Win32Exception while querying
        /// counts as alive, so that client's file is kept.
        /// </summary>
        private static bool IsProcessAlive(int pid) { try { using (Process process = Process.GetProcessById(pid)) return !process.HasExited; } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; } catch (Win32Exception) { return true; } }
        private static bool PositiveInteger(object value) { double number = Number(value); return number > 0 && !Double.IsInfinity(number) && number == Math.Floor(number); }
        /// <summary>
        /// Only int, long, decimal and double count as numbers. Strings, booleans and null become
        /// NaN, which makes every validity comparison fail.
        /// </summary>
        private static double Number(object value) { return value is int || value is long || value is decimal || value is double ? Convert.ToDouble(value) : Double.NaN; }
        private static void RemoveInvalid(string file) { try { File.Delete(file); } catch { } }

        /// <summary>
        /// Output frames mirror input: a 4-byte length from BitConverter, then the body. Flushing
        /// after each message makes the reader see it at once.
        /// </summary>
        private void Write(object message) {
            byte[] body = Encoding.UTF8.GetBytes(json.Serialize(message));
            byte[] header = BitConverter.GetBytes(body.Length);
            output.Write(header, 0, header.Length);
            output.Write(body, 0, body.Length);
            output.Flush();
        }
    }

    internal static class WindowsBrowserConnectorFiles {
        internal const string HostFileName = "Galrinor Browser Connector.exe";
        internal const string PrepareArgument = "--prepare-browser-connector-host";
        /// <summary>
        /// True for the explicit host flag, or when the running file has the host file name that
        /// Publish gives its copy.
        /// </summary>
        internal static bool IsHost(string[] arguments) {
            return (arguments.Length > 0 && arguments[0] == WindowsBrowserConnectorHost.Argument) || String.Equals(Path.GetFileName(Assembly.GetExecutingAssembly().Location), HostFileName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the published path as raw UTF-8 to stdout, with no length header or newline. Any
        /// failure returns 1.
        /// </summary>
        internal static int Prepare() {
            try {
                string path = Publish(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                byte[] json = Encoding.UTF8.GetBytes(path);
                using (Stream output = Console.OpenStandardOutput()) { output.Write(json, 0, json.Length); } return 0;
            } catch { return 1; }
        }

        /// <summary>
        /// The folder name is the running assembly's hash, so each build gets its own copy. An
        /// existing copy must match the hash or an exception is thrown. Otherwise the assembly is
        /// copied to a random temporary name, verified, and renamed. If the rename hits an
        /// IOException, a matching file already present at the destination is accepted. The
        /// temporary file is always removed.
        /// </summary>
        internal static string Publish(string home) {
            string source = Assembly.GetExecutingAssembly().Location;
            string hash = Hash(source);
            string root = Path.Combine(home, ".galrinor", "browser-connector", "hosts", hash);
            string destination = Path.Combine(root, HostFileName);
            // Checked both before and after creation, so a reparse point on an existing ancestor
            // or on the new folder itself is rejected.
            EnsurePlainPath(root);
            Directory.CreateDirectory(root); EnsurePlainPath(root);
            if (File.Exists(destination)) { EnsurePlainPath(destination); if (Hash(destination) != hash) throw new InvalidDataException("连接器宿主缓存校验失败。"); return destination; }
            string temporary = Path.Combine(root, Guid.NewGuid().ToString("N") + ".exe");
            try {
                File.Copy(source, temporary, false);
                if (Hash(temporary) != hash) throw new InvalidDataException("连接器宿主复制校验失败。");
                try { File.Move(temporary, destination); } catch (IOException) {
                    EnsurePlainPath(destination); if (!File.Exists(destination) || Hash(destination) != hash) throw;
                }
                return destination;
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Walks from the full path up to the root and throws if any existing component is a
        /// reparse point. Components that do not exist yet are skipped.
        /// </summary>
        internal static void EnsurePlainPath(string path) {
            for (string current = Path.GetFullPath(path); !String.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
                try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("连接器路径不能包含重解析点。"); }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
        }
        /// <summary>
        /// Returns lowercase hex without dashes, 64 characters for SHA-256.
        /// </summary>
        private static string Hash(string path) { using (FileStream stream = File.OpenRead(path)) using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    }
}
