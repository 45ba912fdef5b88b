/*
 * Drives the real feedback window through WindowDriver, filling its text boxes and pressing its
 * buttons in steps, then checks what reaches the feedback server and the events log. The static
 * constructor points XDG_DATA_HOME at one folder for the whole process, which is where the events
 * log is found. Controls are located by type and position: the first text box holds the content
 * and the second the email, the first button cancels and the second sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Galrinor.Space.WindowsInstaller;
using Xunit;

namespace Galrinor.Tests {
    /// <summary>
    /// Shares this collection with the service tests, since both depend on the process-wide
    /// XDG_DATA_HOME.
    /// </summary>
    [Collection("feedback data folder")]
    public class FeedbackWindowTests {
        private static readonly string DataHome = Path.Combine(Path.GetTempPath(), "galrinor-feedback-data-" + Guid.NewGuid().ToString("N"));
        private static string EventsLog { get { return Path.Combine(DataHome, "Galrinor CN", "Installer Feedback", "feedback-events.log"); } }

        static FeedbackWindowTests() {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        [Fact]
        public void SendStoresTheFeedbackShowsItsReferenceAndCloses() {
            using (var server = new FeedbackServerRun()) {
                bool messageShown = false;
                Drive(() => InstallerFeedbackUi.Run(Arguments(server.BaseUrl, "en-US")),
                    form => {
                        // Send stays disabled until content is entered.
                        Assert.False(Button(form, 1).Enabled);
                        Inputs(form)[0].Text = "The download stopped";
                        Inputs(form)[1].Text = "user@example.com";
                        Assert.True(Button(form, 1).Enabled);
                        Button(form, 1).PerformClick();
                        return true;
                    },
                    form => {
                        // The message shown after sending is any open form other than the feedback
                        // form; this step returns false while no such form is open yet.
                        Form message = Application.OpenForms.Cast<Form>().FirstOrDefault(open => !(open is InstallerFeedbackForm));
                        if (message == null) return false;
                        messageShown = true;
                        message.Close();
                        return true;
                    });
                Assert.True(messageShown);
                // Exactly one submission reaches the store, and its diagnostics archive carries
                // both the metadata and the events log.
                string reference = server.Submissions().Single();
                Assert.Equal("The download stopped", server.Fields(reference)["content"]);
                using (var zip = ZipFile.OpenRead(Path.Combine(server.Store, reference, "diagnostics.zip"))) {
                    Assert.NotNull(zip.GetEntry("metadata.json"));
                    Assert.NotNull(zip.GetEntry("feedback-events.log"));
                }
                // Only the last three events are checked, because earlier tests may have added
                // lines to the same log.
                Assert.Equal(new[] { "feedback_opened", "feedback_submit_started", "feedback_submitted" }, Events().Skip(Events().Length - 3));
            }
        }

        [Fact]
        public void UnreachableServiceShowsTheNetworkErrorUntilCancel() {
            // Expected texts come from the zh-CN localization, so the test does not hard-code
            // them.
            var localization = new InstallerLocalization();
            localization.SetLanguage("zh-CN");
            Drive(() => Show(Arguments(FeedbackServerRun.UnusedUrl(), "zh-CN")),
                form => {
                    Assert.Equal(localization.Text("feedbackWindowTitle"), form.Text);
                    Inputs(form)[0].Text = "无法安装";
                    Button(form, 1).PerformClick();
                    return true;
                },
                form => {
                    // The network error label is found by its text and exists before it is shown.
                    // The step returns false until the label becomes visible, then presses cancel.
                    Label error = form.Controls.OfType<Label>().Single(label => label.Text == localization.Text("feedbackNetwork"));
                    if (!error.Visible) return false;
                    Button(form, 0).PerformClick();
                    return true;
                });
            Assert.Equal("feedback_cancelled", Events().Last());
        }

        [Fact]
        public void HelperStartedForFeedbackOpensTheWindow() {
            // Starts the progress helper with --feedback as a separate process, passing the same
            // data folder, and waits for the feedback window title.
            var run = ProgramRun.Begin("GalrinorInstallProgressHelper.exe",
                new[] { "--feedback", "--base-url", FeedbackServerRun.UnusedUrl(), "--version", "1.4.0", "--language", "en-US", "--stage", "verifying" },
                new Dictionary<string, string> { { "XDG_DATA_HOME", DataHome } });
            Assert.True(X11Windows.WaitFor("Galrinor CN Setup feedback"));
            run.Finish(0);
        }

        [Fact]
        public void EnglishWindowShowsEnglishTexts() {
            Drive(() => Show(Arguments(FeedbackServerRun.UnusedUrl(), "en-US")), form => {
                Assert.Equal("Galrinor CN Setup feedback", form.Text);
                Assert.Equal("Send", Button(form, 1).Text);
                form.Close();
                return true;
            });
        }

        private static InstallerFeedbackArguments Arguments(string baseUrl, string language) {
            return InstallerFeedbackArguments.Parse(new[] { "--feedback", "--base-url", baseUrl, "--version", "1.4.0", "--language", language, "--stage", "downloading" });
        }

        /// <summary>
        /// Runs the form's message loop until the form closes; the 0 only satisfies the
        /// Func&lt;int&gt; that Drive expects.
        /// </summary>
        private static int Show(InstallerFeedbackArguments arguments) {
            using (var form = new InstallerFeedbackForm(arguments)) Application.Run(form);
            return 0;
        }

        private static TextBox[] Inputs(Form form) { return form.Controls.OfType<TextBox>().ToArray(); }
        private static Button Button(Form form, int index) { return form.Controls.OfType<Button>().ElementAt(index); }
        /// <summary>
        /// Each log line is tab-separated, and its second field is event=&lt;name&gt;. For example,
        /// a second field of event=feedback_opened yields feedback_opened.
        /// </summary>
        private static string[] Events() { return File.ReadAllLines(EventsLog).Select(line => line.Split('\t')[1].Substring("event=".Length)).ToArray(); }

        private static void Drive(Func<int> run, params Func<InstallerFeedbackForm, bool>[] steps) {
            Assert.Equal(0, WindowDriver.Drive(run, steps));
        }
    }

    /// <summary>
    /// DisableParallelization keeps this collection from running alongside any other collection.
    /// </summary>
    [CollectionDefinition("feedback data folder", DisableParallelization = true)]
    public class FeedbackDataFolder { }
}
