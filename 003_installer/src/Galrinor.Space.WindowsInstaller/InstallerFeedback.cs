/*
 * Parses the feedback command line, then checks the user's text and optional email and posts them
 * as a multipart form. The form also carries installer metadata and, when it can be built, a
 * diagnostics archive, and the server replies with a reference. InstallerFeedbackArguments.Parse
 * runs first and throws ArgumentException on any bad input. The parsed arguments feed
 * InstallerFeedbackService, whose Submit builds the body, sends it and ends in either an
 * InstallerFeedbackResult or an InstallerFeedbackException that carries a failure kind. The
 * machine id and the archive are gathered through BestEffort, so a failure there never stops the
 * feedback from being sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Galrinor.Space.WindowsInstaller {
    internal sealed class InstallerFeedbackArguments {
        /// <summary>
        /// Accepts three dotted numbers with an optional suffix after a hyphen or plus, so "1.4.0"
        /// and "1.4.0-beta.2" pass and "1.4" fails.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex(@"^\d+\.\d+\.\d+(?:[-+][0-9A-Za-z.-]+)?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Allows 1 to 128 letters, digits, dots, underscores or hyphens, the same shape that
        /// ReferencePattern requires of server references.
        /// </summary>
        private static readonly Regex StagePattern = new Regex("^[A-Za-z0-9._-]{1,128}$", RegexOptions.CultureInvariant);

        public Uri BaseUrl { get; private set; }
        public string Version { get; private set; }
        public string Language { get; private set; }
        public string Stage { get; private set; }
        /// <summary>
        /// Null when --error-code was not given.
        /// </summary>
        public int? ErrorCode { get; private set; }

        // --feedback --base-url U --version V --stage S [--language L] [--error-code N]
        public static InstallerFeedbackArguments Parse(string[] arguments) {
            // After --feedback the arguments come in name/value pairs, so a valid array always has
            // an odd length: 5 entries give two pairs, while 4 would leave a name with no value.
            if (arguments.Length == 0 || arguments[0] != "--feedback" || arguments.Length % 2 == 0) {
                throw new ArgumentException("用法：--feedback --base-url <url> --version <v> --stage <s> [--language <l>] [--error-code <n>]");
            }
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int index = 1; index < arguments.Length; index += 2) {
                string name = arguments[index];
                // Only the five known names are accepted, each at most once. Values are never
                // compared with this list, so a value such as "--stage" is taken as plain text.
                if (Array.IndexOf(new[] { "--base-url", "--version", "--stage", "--language", "--error-code" }, name) < 0 || values.ContainsKey(name)) {
                    throw new ArgumentException("未知或重复的参数：" + name);
                }
                values[name] = arguments[index + 1];
            }
            Uri baseUrl;
            string url, version, stage, language, errorCode;
            int code;
            // Requires an absolute http or https base URL and a version and stage that match their
            // patterns. An error code, when present, must be plain digits that fit in an int, so
            // "12a", "-1" and "3000000000" are all rejected.
            if (!values.TryGetValue("--base-url", out url) || !Uri.TryCreate(url, UriKind.Absolute, out baseUrl)
                || (baseUrl.Scheme != Uri.UriSchemeHttps && baseUrl.Scheme != Uri.UriSchemeHttp)
                || !values.TryGetValue("--version", out version) || !VersionPattern.IsMatch(version)
                || !values.TryGetValue("--stage", out stage) || !StagePattern.IsMatch(stage)
                || values.TryGetValue("--error-code", out errorCode)
                    && (!Regex.IsMatch(errorCode, "^[0-9]+$") || !int.TryParse(errorCode, NumberStyles.None, CultureInfo.InvariantCulture, out code))) {
                throw new ArgumentException("反馈参数无效。");
            }
            values.TryGetValue("--language", out language);
            return new InstallerFeedbackArguments {
                BaseUrl = baseUrl,
                Version = version,
                Stage = stage,
                Language = language != null && language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en-US",
                ErrorCode = errorCode == null ? (int?)null : int.Parse(errorCode, CultureInfo.InvariantCulture),
            };
        }
    }

    internal sealed class InstallerFeedbackResult {
        public InstallerFeedbackResult(string reference) {
            Reference = reference;
        }

        public string Reference { get; private set; }
    }

    internal sealed class InstallerFeedbackException : Exception {
        public InstallerFeedbackException(InstallerFeedbackFailureKind kind, string message, Exception innerException = null)
            : base(message, innerException) {
            Kind = kind;
        }

        /// <summary>
        /// Tells validation, network and server failures apart without looking at the message text.
        /// </summary>
        public InstallerFeedbackFailureKind Kind { get; private set; }
    }

    internal sealed class InstallerFeedbackService {
        private const string EndpointPath = "api/v1/installer/feedback";
        /// <summary>
        /// A response body larger than 64 KiB (65536 bytes) is abandoned and treated as invalid.
        /// </summary>
        private const int MaximumResponseBytes = 64 * 1024;
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant);
        private static readonly Regex ReferencePattern = new Regex("^[A-Za-z0-9._-]{1,128}$", RegexOptions.CultureInvariant);
        private readonly InstallerFeedbackArguments arguments;

        public InstallerFeedbackService(InstallerFeedbackArguments arguments) {
            this.arguments = arguments;
        }

        // Runs on the form's worker thread: every failure leaves as an InstallerFeedbackException.
        public InstallerFeedbackResult Submit(string content, string email) {
            // Trimming happens before the checks, so content made only of spaces counts as empty.
            // Content must be 1 to 2000 characters. Email is optional, but when given it must be
            // at most 320 characters and match EmailPattern. This check sits outside the try, so
            // its Validation failure leaves directly.
            string trimmedContent = (content ?? string.Empty).Trim();
            string trimmedEmail = (email ?? string.Empty).Trim();
            if (trimmedContent.Length == 0 || trimmedContent.Length > 2000 || trimmedEmail.Length > 320
                || trimmedEmail.Length > 0 && !EmailPattern.IsMatch(trimmedEmail)) {
                throw new InstallerFeedbackException(InstallerFeedbackFailureKind.Validation, "反馈内容或邮箱无效。");
            }
            try {
                var multipart = new InstallerFeedbackMultipart();
                multipart.AddField("content", trimmedContent);
                if (trimmedEmail.Length > 0) {
                    multipart.AddField("email", trimmedEmail);
                }
                // If the machine id cannot be read, a new random GUID is sent instead. The field
                // is therefore never missing, but its value then differs on every submission.
                multipart.AddField("machine_id", BestEffort(InstallerFeedbackDiagnostics.GetMachineId) ?? Guid.NewGuid().ToString("D"));
                multipart.AddField("installer_version", arguments.Version);
                multipart.AddField("language", arguments.Language);
                multipart.AddField("stage", arguments.Stage);
                if (arguments.ErrorCode.HasValue) {
                    multipart.AddField("error_code", arguments.ErrorCode.Value.ToString(CultureInfo.InvariantCulture));
                }
                multipart.AddField("platform", "win32");
                // If building the archive fails, the attachment is simply left out.
                byte[] archive = BestEffort(() => InstallerFeedbackDiagnostics.CreateArchive(arguments));
                if (archive != null) {
                    multipart.AddFile("diagnostics", "installer-feedback.zip", "application/zip", archive);
                }
                InstallerFeedbackMultipartBody body = multipart.Finish();

                var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(arguments.BaseUrl.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/"), EndpointPath));
                request.Method = "POST";
                request.ContentType = body.ContentType;
                request.ContentLength = body.Bytes.Length;
                request.Accept = "application/json";
                request.Headers[HttpRequestHeader.AcceptLanguage] = arguments.Language;
                request.UserAgent = "GalrinorInstallProgressHelper/" + arguments.Version;
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                // Redirects are not followed. A 3xx reply falls outside 200 to 202 and ends as a
                // Server failure.
                request.AllowAutoRedirect = false;
                using (Stream stream = request.GetRequestStream()) {
                    stream.Write(body.Bytes, 0, body.Bytes.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    int status = (int)response.StatusCode;
                    // Only status 200, 201 or 202 gets its body read. Any other status, or a body
                    // without a valid reference, becomes a Server failure.
                    string reference = status >= 200 && status <= 202 ? ReadReference(response) : null;
                    if (reference == null) {
                        throw new InstallerFeedbackException(InstallerFeedbackFailureKind.Server, "反馈服务返回无效响应：" + status);
                    }
                    return new InstallerFeedbackResult(reference);
                }
            } catch (InstallerFeedbackException) {
                throw;
            } catch (WebException exception) {
                // A WebException that carries an HTTP response means the server answered with an
                // error status. Without a response, no reply arrived (for example a DNS,
                // connection or timeout failure), and that counts as Network.
                var response = exception.Response as HttpWebResponse;
                if (response == null) {
                    throw new InstallerFeedbackException(InstallerFeedbackFailureKind.Network, exception.Message, exception);
                }
                int status = (int)response.StatusCode;
                response.Close();
                // Status 400 or 422 means the server rejected the submitted input and is reported
                // as Validation. Every other status is reported as Server.
                throw new InstallerFeedbackException(
                    status == 400 || status == 422 ? InstallerFeedbackFailureKind.Validation : InstallerFeedbackFailureKind.Server,
                    "反馈服务拒绝了请求：" + status, exception);
            } catch (IOException exception) {
                throw new InstallerFeedbackException(InstallerFeedbackFailureKind.Network, exception.Message, exception);
            } catch (Exception exception) {
                // Anything else, such as invalid JSON reaching JavaScriptSerializer in
                // ReadReference, is reported as a Server failure.
                throw new InstallerFeedbackException(InstallerFeedbackFailureKind.Server, exception.Message, exception);
            }
        }

        private static string ReadReference(HttpWebResponse response) {
            // Reads the body in 8 KiB chunks and stops as soon as the total passes the limit, so
            // at most one chunk beyond 64 KiB is ever buffered.
            var buffer = new MemoryStream();
            using (Stream stream = response.GetResponseStream()) {
                byte[] chunk = new byte[8192];
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0) {
                    buffer.Write(chunk, 0, read);
                    if (buffer.Length > MaximumResponseBytes) {
                        return null;
                    }
                }
            }
            // The body must be a JSON object whose "reference" member is a string matching
            // ReferencePattern. An array, a value of another type or a missing member all give
            // null.
            var json = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(buffer.ToArray())) as Dictionary<string, object>;
            object reference = null;
            if (json != null) {
                json.TryGetValue("reference", out reference);
            }
            string value = reference as string;
            return value != null && ReferencePattern.IsMatch(value) ? value : null;
        }

        /// <summary>
        /// Catches any exception and returns null, which is why T is limited to reference types.
        /// </summary>
        private static T BestEffort<T>(Func<T> action) where T : class {
            try {
                return action();
            } catch (Exception) {
                return null;
            }
        }
    }
}
