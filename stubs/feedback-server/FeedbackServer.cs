/*
 * Main serves one request at a time. Handle checks the route, reads the whole body and splits it
 * on the boundary taken from Content-Type. It decodes the body as Latin-1, so each byte maps to
 * one char and file parts keep their bytes, then stores the submission. Answer writes every JSON
 * reply, and an exception out of Handle is logged and answered with 500.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Galrinor.Space.WindowsInstaller.Stubs {
    // Stand-in for the installer feedback service that GalrinorInstallProgressHelper posts to; not
    // the product's server. Usage: mono feedback-server.exe <port> <store directory>
    // It listens on http://127.0.0.1:<port>/ and takes POST .../api/v1/installer/feedback as
    // multipart/form-data. Each submission is stored in <store>/<reference>/: fields.json holds every
    // text field, and each file part is saved as <field name>.zip (diagnostics.zip). The answer is
    // 201 {"reference":"<reference>"}; a submission without content gets 422, any other request 404.
    internal static class FeedbackServer {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        private static int Main(string[] arguments) {
            if (arguments.Length != 2) {
                Console.Error.WriteLine("usage: feedback-server <port> <store directory>");
                return 64;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(arguments[0]) + "/");
            listener.Start();
            Console.WriteLine("listening http://127.0.0.1:" + arguments[0] + "/");
            Console.Out.Flush();
            while (true) {
                HttpListenerContext context = listener.GetContext();
                try {
                    Handle(context, arguments[1]);
                } catch (Exception error) {
                    Console.Error.WriteLine(error);
                    Answer(context.Response, 500, "{\"error\":\"internal\"}");
                }
            }
        }

        private static void Handle(HttpListenerContext context, string store) {
            HttpListenerRequest request = context.Request;
            string type = request.ContentType ?? "";
            int boundaryAt = type.IndexOf("boundary=", StringComparison.Ordinal);
            if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.EndsWith("/api/v1/installer/feedback", StringComparison.Ordinal)
                || !type.StartsWith("multipart/form-data", StringComparison.Ordinal) || boundaryAt < 0) {
                Answer(context.Response, 404, "{\"error\":\"not_found\"}");
                return;
            }
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            var fields = new Dictionary<string, string>();
            var files = new Dictionary<string, byte[]>();
            string text = Latin1.GetString(body.ToArray());
            foreach (string part in text.Split(new[] { "--" + type.Substring(boundaryAt + 9).Trim('"') }, StringSplitOptions.None)) {
                int headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                int nameAt = part.IndexOf("name=\"", StringComparison.Ordinal);
                if (headerEnd < 0 || nameAt < 0 || nameAt > headerEnd) {
                    continue;
                }
                string name = part.Substring(nameAt + 6, part.IndexOf('"', nameAt + 6) - nameAt - 6);
                byte[] value = Latin1.GetBytes(part.Substring(headerEnd + 4, part.Length - headerEnd - 6));
                if (part.Substring(0, headerEnd).Contains("filename=\"")) {
                    files[name] = value;
                } else {
                    fields[name] = Encoding.UTF8.GetString(value);
                }
            }
            string content;
            if (!fields.TryGetValue("content", out content) || content.Trim().Length == 0) {
                Answer(context.Response, 422, "{\"error\":\"content_required\"}");
                return;
            }
            string reference = "FB-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
            string directory = Path.Combine(store, reference);
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "fields.json"), new JavaScriptSerializer().Serialize(fields), new UTF8Encoding(false));
            foreach (var file in files) {
                File.WriteAllBytes(Path.Combine(directory, file.Key + ".zip"), file.Value);
            }
            Console.WriteLine("stored " + reference);
            Console.Out.Flush();
            Answer(context.Response, 201, "{\"reference\":\"" + reference + "\"}");
        }

        private static void Answer(HttpListenerResponse response, int status, string json) {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
