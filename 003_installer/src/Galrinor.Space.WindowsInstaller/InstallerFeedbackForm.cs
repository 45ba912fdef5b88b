/*
 * Shows the installer feedback dialog and gathers what is sent with it. InstallerFeedbackUi.Run
 * allows one dialog per session through a named mutex. The form enables sending once the user has
 * typed content, then runs InstallerFeedbackService.Submit on a BackgroundWorker so the window
 * stays responsive. While that worker exists, every path that could close or resubmit is blocked.
 * InstallerFeedbackDiagnostics keeps a persistent machine id and an append-only event log under
 * the local feedback directory, and can zip metadata plus the capped tails of installer logs.
 * InstallerFeedbackMultipart assembles a multipart/form-data request body.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Galrinor.Space.WindowsInstaller {
    /// <summary>
    /// Every file this class writes lives in FeedbackDirectory, so each public method creates that
    /// directory on demand and refuses one that is a reparse point.
    /// </summary>
    internal static class InstallerFeedbackDiagnostics {
        /// <summary>
        /// Cap on bytes copied from any one log into the archive: 524,288. Larger logs contribute
        /// only their newest 512 KiB.
        /// </summary>
        private const int MaximumLogBytes = 512 * 1024;

        /// <summary>
        /// Returns a stable lowercase "D"-format GUID for this user profile. Exceptions from the
        /// directory check or the file write propagate to the caller, unlike in Record.
        /// </summary>
        public static string GetMachineId() {
            string directory = FeedbackDirectory();
            string path = Path.Combine(directory, "machine-id");
            Guid id;
            // Trimming tolerates a trailing newline added by hand editing. Any content that is not
            // a GUID is treated as absent and replaced.
            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path, Encoding.UTF8).Trim(), out id)) {
                return id.ToString("D").ToLowerInvariant();
            }
            // A new id is written without a BOM, so the next read parses it back unchanged.
            string value = Guid.NewGuid().ToString("D").ToLowerInvariant();
            File.WriteAllText(path, value, new UTF8Encoding(false));
            return value;
        }

        /// <summary>
        /// Appends one tab-separated line per event. All exceptions are swallowed so that logging
        /// can never break the dialog.
        /// </summary>
        public static void Record(InstallerFeedbackArguments arguments, string eventName) {
            try {
                // Each value passes through SanitizeToken, so a tab or newline in a stage or
                // version cannot split or forge log fields. For example, stage "copy files" is
                // logged as "copyfiles" and a null version as "none".
                string line = DateTime.UtcNow.ToString("O") + "\tevent="
                    + SanitizeToken(eventName) + "\tstage=" + SanitizeToken(arguments.Stage)
                    + "\tversion=" + SanitizeToken(arguments.Version) + Environment.NewLine;
                File.AppendAllText(
                    Path.Combine(FeedbackDirectory(), "feedback-events.log"),
                    line,
                    new UTF8Encoding(false)
                );
            } catch (Exception) { }
        }

        /// <summary>
        /// Builds an in-memory zip holding metadata.json and every log that exists. Missing logs
        /// are silently left out, so the archive can contain only metadata.
        /// </summary>
        public static byte[] CreateArchive(InstallerFeedbackArguments arguments) {
            var metadata = new System.Collections.Generic.Dictionary<string, object>();
            metadata["schema_version"] = 1;
            metadata["captured_at"] = DateTime.UtcNow.ToString("O");
            metadata["installer_version"] = arguments.Version;
            metadata["platform"] = "win32";
            // Both architecture fields are derived from bitness alone, so each is either "x64" or
            // "x86".
            metadata["architecture"] = Environment.Is64BitProcess ? "x64" : "x86";
            metadata["operating_system_architecture"] = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            metadata["stage"] = arguments.Stage;
            metadata["error_code"] = arguments.ErrorCode;
            metadata["operating_system"] = Environment.OSVersion.VersionString;
            string json = new JavaScriptSerializer().Serialize(metadata);
            using (MemoryStream stream = new MemoryStream()) {
                // leaveOpen keeps the MemoryStream usable. The archive must be disposed, which
                // writes the zip central directory, before ToArray is called, or the bytes would
                // not form a readable zip.
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true)) {
                    AddText(archive, "metadata.json", json + Environment.NewLine);
                    AddOptionalFile(archive, "feedback-events.log", Path.Combine(FeedbackDirectory(), "feedback-events.log"));
                    // The installer log is read from the directory of the running executable and
                    // stored under the entry name "nsis-installer.log".
                    AddOptionalFile(archive, "nsis-installer.log", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "galrinor-installer.log"));
                    AddOptionalFile(archive, "migration-user.log", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallerIdentity.InstallerDataRootFolderName, InstallerIdentity.InstallerScratchFolderName, "installer.log"));
                    AddInstallerPerformanceFiles(archive, "user", Environment.SpecialFolder.LocalApplicationData);
                    AddOptionalFile(archive, "migration-system.log", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), InstallerIdentity.InstallerDataRootFolderName, InstallerIdentity.InstallerScratchFolderName, "installer.log"));
                    AddInstallerPerformanceFiles(archive, "system", Environment.SpecialFolder.CommonApplicationData);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Adds up to three performance files for one scope, with the scope in each entry name,
        /// such as "installer-performance-user.log" and "installer-performance-state-system.json".
        /// </summary>
        private static void AddInstallerPerformanceFiles(
            ZipArchive archive,
            string scope,
            Environment.SpecialFolder applicationDataFolder
        ) {
            // The machine-wide files sit in "<ProgramData>\<scratch folder> Diagnostics" directly,
            // while the per-user files sit under the data root and scratch folder in
            // LocalApplicationData. The two scopes do not share a directory layout.
            string directory = applicationDataFolder == Environment.SpecialFolder.CommonApplicationData
                ? Path.Combine(
                    Environment.GetFolderPath(applicationDataFolder),
                    InstallerIdentity.InstallerScratchFolderName
                    + " Diagnostics"
                )
                : Path.Combine(
                    Environment.GetFolderPath(applicationDataFolder),
                    InstallerIdentity.InstallerDataRootFolderName,
                    InstallerIdentity.InstallerScratchFolderName
                );
            AddOptionalFile(
                archive,
                "installer-performance-" + scope + ".log",
                Path.Combine(directory, "installer-performance.log")
            );
            AddOptionalFile(
                archive,
                "installer-performance-" + scope + "-previous.log",
                Path.Combine(directory, "installer-performance.previous.log")
            );
            AddOptionalFile(
                archive,
                "installer-performance-state-" + scope + ".json",
                Path.Combine(directory, "installer-performance-state.json")
            );
        }

        /// <summary>
        /// Creates the directory if needed and returns it, but throws IOException when it is a
        /// reparse point. This keeps feedback files from being redirected elsewhere through a
        /// junction or symbolic link.
        /// </summary>
        private static string FeedbackDirectory() {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                InstallerIdentity.InstallerDataRootFolderName,
                "Installer Feedback"
            );
            Directory.CreateDirectory(directory);
            FileAttributes attributes = File.GetAttributes(directory);
            if ((attributes & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("安装器反馈目录不能是重解析点。");
            }
            return directory;
        }

        /// <summary>
        /// Skips files that are missing or are reparse points, so the archive only includes regular
        /// files. Refresh reloads the attributes from disk before they are tested.
        /// </summary>
        private static void AddOptionalFile(ZipArchive archive, string name, string path) {
            if (!File.Exists(path)) {
                return;
            }
            FileInfo info = new FileInfo(path);
            info.Refresh();
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) {
                return;
            }
            // Only the tail is copied, capped at MaximumLogBytes, because the newest lines are the
            // ones relevant to the failure.
            byte[] bytes = ReadTail(path, MaximumLogBytes);
            var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            using (Stream stream = entry.Open()) {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// FileShare.ReadWrite lets it read logs that another process still has open for writing.
        /// Example: for a 2,000,000-byte file with a 524,288 cap, count is 524,288 and the read
        /// starts at byte 1,475,712; a 1,000-byte file is read whole from offset 0.
        /// </summary>
        private static byte[] ReadTail(string path, int maximumBytes) {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                int count = (int)Math.Min(maximumBytes, stream.Length);
                stream.Seek(-count, SeekOrigin.End);
                byte[] bytes = new byte[count];
                int offset = 0;
                // Read may return fewer bytes than requested, so it loops until the buffer is full
                // or the stream ends.
                while (offset < bytes.Length) {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0) {
                        break;
                    }
                    offset += read;
                }
                // If the file shrank during the read, the result is trimmed to the bytes actually
                // read, so the caller never gets trailing zeros.
                if (offset == bytes.Length) {
                    return bytes;
                }
                byte[] copy = new byte[offset];
                Buffer.BlockCopy(bytes, 0, copy, 0, offset);
                return copy;
            }
        }

        /// <summary>
        /// Writes text as UTF-8 without a BOM. Disposing the writer flushes it into the entry
        /// stream before the entry is closed.
        /// </summary>
        private static void AddText(ZipArchive archive, string name, string value) {
            var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            using (Stream stream = entry.Open())
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) {
                writer.Write(value);
            }
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '.', '_' and '-'. Null or empty input becomes "none",
        /// but input made only of other characters, such as "/ /", becomes an empty string.
        /// </summary>
        private static string SanitizeToken(string value) {
            if (string.IsNullOrEmpty(value)) {
                return "none";
            }
            return Regex.Replace(value, @"[^A-Za-z0-9._-]", string.Empty);
        }
    }

    /// <summary>
    /// Immutable result of InstallerFeedbackMultipart.Finish: the full request body and the
    /// Content-Type header value that carries its boundary.
    /// </summary>
    internal sealed class InstallerFeedbackMultipartBody {
        public InstallerFeedbackMultipartBody(byte[] bytes, string contentType) {
            Bytes = bytes;
            ContentType = contentType;
        }

        public byte[] Bytes { get; private set; }
        public string ContentType { get; private set; }
    }

    /// <summary>
    /// Accumulates a multipart/form-data body in memory. Fields and files are written in the order
    /// they are added, and Finish must come last because it writes the closing delimiter. Parts
    /// added after Finish would fall outside the body.
    /// </summary>
    internal sealed class InstallerFeedbackMultipart {
        /// <summary>
        /// A boundary made random for each instance is very unlikely to appear inside field values
        /// or the attached binary data.
        /// </summary>
        private readonly string boundary = "----GalrinorInstallerFeedback" + Guid.NewGuid().ToString("N");
        private readonly MemoryStream stream = new MemoryStream();

        /// <summary>
        /// Writes one text part: the delimiter line, the Content-Disposition header, a blank line,
        /// then the value in UTF-8.
        /// </summary>
        public void AddField(string name, string value) {
            WriteUtf8("--" + boundary + "\r\n");
            WriteUtf8(
                "Content-Disposition: form-data; name=\"" + name + "\"\r\n\r\n"
            );
            WriteUtf8(value);
            WriteUtf8("\r\n");
        }

        /// <summary>
        /// Writes a file part with its own Content-Type. The raw bytes are copied unencoded,
        /// followed by CRLF, which ends the part before the next delimiter.
        /// </summary>
        public void AddFile(string name, string fileName, string contentType, byte[] data) {
            WriteUtf8("--" + boundary + "\r\n");
            WriteUtf8(
                "Content-Disposition: form-data; name=\"" + name
                + "\"; filename=\"" + fileName + "\"\r\n"
            );
            WriteUtf8("Content-Type: " + contentType + "\r\n\r\n");
            stream.Write(data, 0, data.Length);
            WriteUtf8("\r\n");
        }

        /// <summary>
        /// The closing delimiter is the boundary with a trailing "--". The returned Content-Type
        /// repeats the same boundary so the receiver can split the parts.
        /// </summary>
        public InstallerFeedbackMultipartBody Finish() {
            WriteUtf8("--" + boundary + "--\r\n");
            return new InstallerFeedbackMultipartBody(
                stream.ToArray(),
                "multipart/form-data; boundary=" + boundary
            );
        }

        private void WriteUtf8(string value) {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Modal feedback dialog. The worker field is non-null exactly while a submission is in flight;
    /// Send, Cancel and window closing all check it, so there can be at most one request and the
    /// window cannot close mid-send.
    /// </summary>
    internal sealed class InstallerFeedbackForm : Form {
        private readonly InstallerFeedbackArguments arguments;
        private readonly InstallerLocalization localization;
        private readonly Label titleLabel;
        private readonly Label descriptionLabel;
        private readonly Label contentLabel;
        private readonly TextBox contentInput;
        private readonly Label emailLabel;
        private readonly TextBox emailInput;
        private readonly Label diagnosticsLabel;
        private readonly Label errorLabel;
        private readonly Button cancelButton;
        private readonly Button sendButton;
        private BackgroundWorker worker;
        /// <summary>
        /// Set only after a successful submission; it tells HandleFormClosed not to log a
        /// cancellation.
        /// </summary>
        private bool submitted;

        /// <summary>
        /// Controls are laid out in fixed pixel coordinates for 96 DPI with automatic scaling
        /// turned off, then scaled once by ScaleLayoutForCurrentDpi. Send starts disabled until the
        /// content box holds non-whitespace text.
        /// </summary>
        public InstallerFeedbackForm(InstallerFeedbackArguments installerArguments) {
            arguments = installerArguments;
            localization = new InstallerLocalization();
            localization.SetLanguage(arguments.Language);
            Font = SystemFonts.MessageBoxFont;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(420, 360);
            MinimumSize = new Size(420, 360);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = true;

            titleLabel = new Label();
            titleLabel.AutoSize = false;
            titleLabel.Font = new Font(Font, FontStyle.Bold);
            titleLabel.Location = new Point(24, 20);
            titleLabel.Size = new Size(372, 24);
            descriptionLabel = new Label();
            descriptionLabel.AutoSize = false;
            descriptionLabel.Location = new Point(24, 48);
            descriptionLabel.Size = new Size(372, 32);
            contentLabel = new Label();
            contentLabel.AutoSize = false;
            contentLabel.Location = new Point(24, 88);
            contentLabel.Size = new Size(372, 18);
            contentInput = new TextBox();
            contentInput.Location = new Point(24, 108);
            contentInput.Size = new Size(372, 70);
            contentInput.Multiline = true;
            contentInput.AcceptsReturn = true;
            contentInput.ScrollBars = ScrollBars.Vertical;
            contentInput.MaxLength = 2000;
            contentInput.TextChanged += HandleContentChanged;
            emailLabel = new Label();
            emailLabel.AutoSize = false;
            emailLabel.Location = new Point(24, 186);
            emailLabel.Size = new Size(372, 18);
            emailInput = new TextBox();
            emailInput.Location = new Point(24, 206);
            emailInput.Size = new Size(372, 24);
            emailInput.MaxLength = 320;
            emailInput.TextChanged += HandleContentChanged;
            diagnosticsLabel = new Label();
            diagnosticsLabel.AutoSize = false;
            diagnosticsLabel.Location = new Point(24, 238);
            diagnosticsLabel.Size = new Size(372, 32);
            diagnosticsLabel.ForeColor = SystemColors.GrayText;
            errorLabel = new Label();
            errorLabel.AutoSize = false;
            errorLabel.Location = new Point(24, 272);
            errorLabel.Size = new Size(372, 28);
            errorLabel.ForeColor = Color.Firebrick;
            errorLabel.Visible = false;
            cancelButton = new Button();
            cancelButton.Location = new Point(160, 308);
            cancelButton.Size = new Size(112, 32);
            cancelButton.Click += HandleCancel;
            sendButton = new Button();
            sendButton.Location = new Point(280, 308);
            sendButton.Size = new Size(116, 32);
            sendButton.Click += HandleSend;
            sendButton.Enabled = false;

            Controls.Add(titleLabel);
            Controls.Add(descriptionLabel);
            Controls.Add(contentLabel);
            Controls.Add(contentInput);
            Controls.Add(emailLabel);
            Controls.Add(emailInput);
            Controls.Add(diagnosticsLabel);
            Controls.Add(errorLabel);
            Controls.Add(cancelButton);
            Controls.Add(sendButton);
            AcceptButton = sendButton;
            CancelButton = cancelButton;
            // Scaling runs after all controls are added, because it only resizes controls already
            // in the Controls collection.
            ScaleLayoutForCurrentDpi();
            Shown += new EventHandler(HandleShown);
            FormClosed += HandleFormClosed;
            FormClosing += HandleFormClosing;
            ApplyLocalization();
        }

        private void HandleShown(object sender, EventArgs eventArgs) {
            contentInput.Focus();
        }

        /// <summary>
        /// Any edit hides a stale error and enables Send only when no submission is running and the
        /// trimmed content is non-empty; an email alone is not enough.
        /// </summary>
        private void HandleContentChanged(object sender, EventArgs eventArgs) {
            errorLabel.Visible = false;
            sendButton.Enabled = worker == null && contentInput.Text.Trim().Length > 0;
        }

        /// <summary>
        /// Ignored during submission. This also covers the Escape key, since cancelButton is the
        /// form's CancelButton.
        /// </summary>
        private void HandleCancel(object sender, EventArgs eventArgs) {
            if (worker != null) {
                return;
            }
            Close();
        }

        /// <summary>
        /// Any close without a successful submission, whether from Cancel, Escape or the title-bar
        /// button, is logged as "feedback_cancelled".
        /// </summary>
        private void HandleFormClosed(object sender, FormClosedEventArgs eventArgs) {
            if (!submitted) {
                InstallerFeedbackDiagnostics.Record(arguments, "feedback_cancelled");
            }
        }

        /// <summary>
        /// Vetoes every close while the worker exists, including Alt+F4, so the window stays open
        /// for the completion handler.
        /// </summary>
        private void HandleFormClosing(object sender, FormClosingEventArgs eventArgs) {
            if (worker != null) {
                eventArgs.Cancel = true;
            }
        }

        /// <summary>
        /// The same guard as HandleContentChanged is repeated here, because the AcceptButton path
        /// can trigger Send without the button being enabled.
        /// </summary>
        private void HandleSend(object sender, EventArgs eventArgs) {
            if (worker != null || contentInput.Text.Trim().Length == 0) {
                return;
            }
            SetSubmitting(true);
            InstallerFeedbackDiagnostics.Record(arguments, "feedback_submit_started");
            // The text is captured on the UI thread, because the worker thread must not read
            // WinForms controls.
            string content = contentInput.Text;
            string email = emailInput.Text;
            worker = new BackgroundWorker();
            // Runs on a thread-pool thread. An InstallerFeedbackException becomes the Result so
            // the UI thread can choose a message from its Kind; other exception types are not
            // converted here.
            worker.DoWork += delegate(object workerSender, DoWorkEventArgs workerArguments) {
                try {
                    workerArguments.Result = new InstallerFeedbackService(arguments).Submit(content, email);
                } catch (InstallerFeedbackException exception) {
                    workerArguments.Result = exception;
                }
            };
            worker.RunWorkerCompleted += HandleSubmitCompleted;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs back on the UI thread. worker is cleared before anything else, so the Close call
        /// below is not vetoed by HandleFormClosing and the inputs can be enabled again.
        /// </summary>
        private void HandleSubmitCompleted(object sender, RunWorkerCompletedEventArgs eventArgs) {
            BackgroundWorker completedWorker = worker;
            worker = null;
            if (completedWorker != null) {
                completedWorker.Dispose();
            }
            InstallerFeedbackResult result = eventArgs.Result as InstallerFeedbackResult;
            if (result != null) {
                // submitted is set before Close, so HandleFormClosed does not also record a
                // cancellation.
                submitted = true;
                InstallerFeedbackDiagnostics.Record(arguments, "feedback_submitted");
                // The localized "feedbackSent" template receives result.Reference as its first
                // format argument.
                MessageBox.Show(
                    string.Format(localization.Text("feedbackSent"), result.Reference),
                    localization.Text("feedbackWindowTitle"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                Close();
                return;
            }
            InstallerFeedbackException exception
                = eventArgs.Result as InstallerFeedbackException;
            InstallerFeedbackDiagnostics.Record(arguments, "feedback_submit_failed");
            // Validation maps to "feedbackValidation" and Network to "feedbackNetwork". Both a
            // Server kind and a result that is not an InstallerFeedbackException fall back to
            // "feedbackServer".
            string errorKey = exception != null
                && exception.Kind == InstallerFeedbackFailureKind.Validation
                ? "feedbackValidation"
                : exception != null
                ? exception.Kind == InstallerFeedbackFailureKind.Network
                ? "feedbackNetwork" : "feedbackServer"
                : "feedbackServer";
            errorLabel.Text = localization.Text(errorKey);
            errorLabel.Visible = true;
            SetSubmitting(false);
        }

        /// <summary>
        /// Locks or unlocks the whole form. Hiding the ControlBox removes the title-bar close
        /// button while sending, and HandleFormClosing blocks the other close paths.
        /// </summary>
        private void SetSubmitting(bool value) {
            contentInput.Enabled = !value;
            emailInput.Enabled = !value;
            cancelButton.Enabled = !value;
            // When re-enabled after a failure, Send is active again only if content is still
            // present.
            sendButton.Enabled = !value && contentInput.Text.Trim().Length > 0;
            sendButton.Text = localization.Text(value ? "feedbackSending" : "feedbackSend");
            ControlBox = !value;
        }

        private void ApplyLocalization() {
            Text = localization.Text("feedbackWindowTitle");
            AccessibleName = Text;
            titleLabel.Text = localization.Text("feedbackTitle");
            descriptionLabel.Text = localization.Text("feedbackDescription");
            contentLabel.Text = localization.Text("feedbackContentLabel");
            contentInput.AccessibleName = contentLabel.Text;
            emailLabel.Text = localization.Text("feedbackEmailLabel");
            emailInput.AccessibleName = emailLabel.Text;
            diagnosticsLabel.Text = localization.Text("feedbackDiagnosticsNotice");
            cancelButton.Text = localization.Text("feedbackCancel");
            sendButton.Text = localization.Text("feedbackSend");
        }

        /// <summary>
        /// Scales the form and every direct child by the current horizontal DPI divided by 96. At
        /// 144 DPI the scale is 1.5: the 420×360 client area becomes 630×540, and the Send button
        /// at (280, 308) becomes (420, 462).
        /// </summary>
        private void ScaleLayoutForCurrentDpi() {
            float scale;
            using (Graphics graphics = CreateGraphics()) {
                scale = graphics.DpiX / 96f;
            }
            // At 96 DPI, or within 1% of it, nothing is changed, which avoids rounding drift at
            // the base size.
            if (Math.Abs(scale - 1f) < 0.01f) {
                return;
            }
            SuspendLayout();
            ClientSize = ScaleSize(ClientSize, scale);
            MinimumSize = ScaleSize(MinimumSize, scale);
            foreach (Control control in Controls) {
                Rectangle bounds = control.Bounds;
                control.Bounds = new Rectangle(
                    ScaleValue(bounds.X, scale),
                    ScaleValue(bounds.Y, scale),
                    ScaleValue(bounds.Width, scale),
                    ScaleValue(bounds.Height, scale)
                );
            }
            ResumeLayout(false);
        }

        private static Size ScaleSize(Size size, float scale) {
            return new Size(
                ScaleValue(size.Width, scale),
                ScaleValue(size.Height, scale)
            );
        }

        /// <summary>
        /// Rounds half away from zero. At scale 1.25, for example, the 18-pixel label height
        /// becomes 22.5 and then 23, while 25 becomes 31.25 and then 31.
        /// </summary>
        private static int ScaleValue(int value, float scale) {
            return (int)Math.Round(value * scale, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Entry point for the feedback dialog, allowing one instance per session.
    /// </summary>
    internal static class InstallerFeedbackUi {
        private const string FeedbackMutexName = "Local\\GalrinorInstallerFeedback";

        /// <summary>
        /// Always returns Success, whether the dialog ran or was skipped because another instance
        /// already owns the mutex.
        /// </summary>
        public static int Run(InstallerFeedbackArguments arguments) {
            bool owner;
            // The "Local\" prefix scopes the mutex to the current logon session. Requesting
            // initial ownership means only the first process gets owner true. The mutex stays held
            // until the form closes and the using block disposes it.
            using (var mutex = new System.Threading.Mutex(true, FeedbackMutexName, out owner)) {
                if (!owner) {
                    return InstallerExitCodes.Success;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                InstallerFeedbackDiagnostics.Record(arguments, "feedback_opened");
                using (InstallerFeedbackForm form = new InstallerFeedbackForm(arguments)) {
                    Application.Run(form);
                }
                return InstallerExitCodes.Success;
            }
        }
    }
}
