/*
 * Calls the feedback service directly and checks what it sends and how it classifies failures by
 * kind. The targets are the feedback server, an unused port, or a one-shot HttpListener. Arguments
 * always carry version 1.4.0, language zh-TW, stage downloading and error code 22. The last test
 * runs the helper executable to check that bad command lines exit with 64.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Galrinor.Space.WindowsInstaller;
using Xunit;

namespace Galrinor.Tests {
    [Collection("feedback data folder")]
    public class InstallerFeedbackServiceTests {
        private static InstallerFeedbackArguments Arguments(string baseUrl) {
            return InstallerFeedbackArguments.Parse(new[] { "--feedback", "--base-url", baseUrl, "--version", "1.4.0", "--language", "zh-TW", "--stage", "downloading", "--error-code", "22" });
        }

        [Fact]
        public void SubmitPostsTheFeedbackWithItsDiagnostics() {
            using (var server = new FeedbackServerRun()) {
                // Content and email are trimmed before sending. The returned reference is the
                // folder name under which the server stored the submission.
                var result = new InstallerFeedbackService(Arguments(server.BaseUrl)).Submit("  Setup stopped  ", " user@example.com ");
                Assert.Equal(server.Submissions().Single(), result.Reference);
                var fields = server.Fields(result.Reference);
                Assert.Equal("Setup stopped", fields["content"]);
                Assert.Equal("user@example.com", fields["email"]);
                Assert.Equal("1.4.0", fields["installer_version"]);
                // zh-TW is sent as zh-CN.
                Assert.Equal("zh-CN", fields["language"]);
                Assert.Equal("downloading", fields["stage"]);
                Assert.Equal("22", fields["error_code"]);
                // machine_id must parse as a GUID.
                Assert.True(Guid.TryParse((string)fields["machine_id"], out Guid unused));
                using (var zip = ZipFile.OpenRead(Path.Combine(server.Store, result.Reference, "diagnostics.zip"))) {
                    string metadata = new StreamReader(zip.GetEntry("metadata.json").Open()).ReadToEnd();
                    Assert.Contains("\"stage\":\"downloading\"", metadata);
                    // In the fields the error code is the string "22", while the metadata in the
                    // archive holds it as the number 22.
                    Assert.Contains("\"error_code\":22", metadata);
                }
            }
        }

        [Fact]
        public void SubmitRefusesBadInputBeforeSending() {
            var service = new InstallerFeedbackService(Arguments(FeedbackServerRun.UnusedUrl()));
            // Nothing listens on this URL, so getting Validation rather than Network shows the
            // input was refused before any request. Both whitespace-only content and a malformed
            // email fail this way.
            Assert.Equal(InstallerFeedbackFailureKind.Validation, Assert.Throws<InstallerFeedbackException>(() => service.Submit(" \n ", "")).Kind);
            Assert.Equal(InstallerFeedbackFailureKind.Validation, Assert.Throws<InstallerFeedbackException>(() => service.Submit("text", "not an email")).Kind);
        }

        [Fact]
        public void SubmitToAnUnreachableServiceIsANetworkFailure() {
            var service = new InstallerFeedbackService(Arguments(FeedbackServerRun.UnusedUrl()));
            // Valid input against the same unused port fails with kind Network.
            Assert.Equal(InstallerFeedbackFailureKind.Network, Assert.Throws<InstallerFeedbackException>(() => service.Submit("text", "")).Kind);
        }

        /// <summary>
        /// The expected kind is passed as an int and cast to the enum. A 422 with an error body
        /// gives 0, an empty 503 gives 2, and a 201 whose reference contains a space also gives 2.
        /// </summary>
        [Theory]
        [InlineData(422, "{\"error\":\"content_required\"}", 0)]
        [InlineData(503, "", 2)]
        [InlineData(201, "{\"reference\":\"bad reference\"}", 2)]
        public void SubmitRefusedByTheServiceFailsByItsAnswer(int status, string body, int kind) {
            var listener = new HttpListener();
            string url = FeedbackServerRun.UnusedUrl();
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves only the first request: it reads the request body to the end, sets the
            // status, writes the body and closes the response.
            listener.GetContextAsync().ContinueWith(task => {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                task.Result.Request.InputStream.CopyTo(Stream.Null);
                task.Result.Response.StatusCode = status;
                task.Result.Response.OutputStream.Write(bytes, 0, bytes.Length);
                task.Result.Response.Close();
            });
            try {
                var service = new InstallerFeedbackService(Arguments(url));
                Assert.Equal((InstallerFeedbackFailureKind)kind, Assert.Throws<InstallerFeedbackException>(() => service.Submit("text", "")).Kind);
            } finally {
                // Closing the listener in finally frees the port even when the assertion fails.
                listener.Close();
            }
        }

        [Theory]
        [InlineData("--feedback --base-url ftp://example/ --version 1.4.0 --stage s")]
        [InlineData("--feedback --base-url https://example/ --version 1.4.0 --stage s --stage t")]
        [InlineData("--report --base-url https://example/ --version 1.4.0 --stage s")]
        public void BadArgumentsExit64WithoutAWindow(string arguments) {
            var run = ProgramRun.Start("GalrinorInstallProgressHelper.exe", arguments.Split(' '));
            Assert.Equal(64, run.ExitCode);
        }
    }
}
