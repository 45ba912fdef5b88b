/*
 * Runs the IDE installer and presents the migration and replacement dialogs for the Galrinor
 * installer. InnoInstallerRunner starts the installer in one of three ways, waits for it to exit,
 * and turns exit codes and Win32 errors into InstallerFailureException values. MigrationForm runs
 * a caller-supplied operation on a BackgroundWorker. That operation reports back through
 * MigrationCallbacks, whose calls are marshalled onto the UI thread, and its
 * MigrationOperationResult decides whether the window closes or shows a retry state. MigrationUi
 * and ReplacementUi are static entry points that wrap the forms and message boxes.
 * InstallerFeedbackLauncher starts a helper executable only when that executable and its
 * environment settings are present and valid.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Galrinor.Space.WindowsInstaller {
/// <summary>
/// Starts the installer, blocks until it exits, and either returns normally or throws an
/// InstallerFailureException that carries an exit code and a message key.
/// </summary>
internal sealed class InnoInstallerRunner {
    /// <summary>
    /// The launch path depends on scope and elevation. System scope always requests elevation. A
    /// user-scope install from an already elevated process runs under the interactive shell's
    /// token. Any other install starts with the current token.
    /// </summary>
    public void Run(string installerPath, IdeInstallScope scope) {
        try {
            int exitCode;
            if (scope == IdeInstallScope.System) {
                exitCode = RunElevated(installerPath);
            } else if (WindowsProcessSecurity.IsCurrentProcessElevated()) {
                exitCode = RunAsInteractiveUser(installerPath);
            } else {
                exitCode = RunNormally(installerPath);
            }
            // Exit codes 2 and 5 are reported as cancellation, any other non-zero code as an
            // installer failure, and 0 returns normally.
            if (exitCode == 2 || exitCode == 5) {
                throw new InstallerFailureException(InstallerExitCodes.Cancelled, "cancelled");
            }
            if (exitCode != 0) {
                throw new InstallerFailureException(InstallerExitCodes.IdeInstallerFailed, "ideInstallerFailed");
            }
        } catch (InstallerFailureException) {
            // Failures that are already classified, including the PermissionDenied cases in
            // RunAsInteractiveUser, are rethrown as they are so the general Exception catch below
            // does not turn them into IdeInstallerFailed.
            throw;
        } catch (System.ComponentModel.Win32Exception exception) {
            // A Win32Exception with native error 1223 is mapped to PermissionDenied; every other
            // Win32 error from the launch or token calls becomes IdeInstallerFailed, with the
            // cause kept as the inner exception.
            if (exception.NativeErrorCode == 1223) {
                throw new InstallerFailureException(
                    InstallerExitCodes.PermissionDenied,
                    "permissionDenied",
                    exception
                );
            }
            throw new InstallerFailureException(
                InstallerExitCodes.IdeInstallerFailed,
                "ideInstallerFailed",
                exception
            );
        } catch (Exception exception) {
            // Any other exception, such as the InvalidOperationException thrown when Process.Start
            // returns null, becomes IdeInstallerFailed.
            throw new InstallerFailureException(
                InstallerExitCodes.IdeInstallerFailed,
                "ideInstallerFailed",
                exception
            );
        }
    }

    /// <summary>
    /// Shell-executes the installer with the installer's folder as the working directory, so the
    /// child inherits the current token, then waits for the installer's exit code.
    /// </summary>
    private static int RunNormally(string installerPath) {
        var startInfo = new ProcessStartInfo(installerPath) {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(installerPath)
        };
        using (Process process = Process.Start(startInfo)) {
            // With UseShellExecute, Process.Start can return null when no new process is started;
            // the code treats that as a launch failure.
            if (process == null) {
                throw new InvalidOperationException("无法启动 Galrinor IDE 安装器。");
            }
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Same as RunNormally except for the runas verb, which makes the shell request elevation.
    /// Errors the shell raises for that request arrive as a Win32Exception, which Run classifies by
    /// its native code.
    /// </summary>
    private static int RunElevated(string installerPath) {
        var startInfo = new ProcessStartInfo(installerPath) {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(installerPath)
        };
        using (Process process = Process.Start(startInfo)) {
            if (process == null) {
                throw new InvalidOperationException("无法启动 Galrinor IDE System 安装器。");
            }
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Launches the installer with a primary token duplicated from the interactive shell process,
    /// so an elevated host starts the installer as the desktop user. The steps depend on each other
    /// and run in this order: open the shell's token, check its owner, duplicate it as a primary
    /// token, build that user's environment, create the process, then wait for it.
    /// </summary>
    private static int RunAsInteractiveUser(string installerPath) {
        Process shellProcess = WindowsProcessSecurity.FindInteractiveShellProcess();
        // With no shell process there is no user token to use; this is reported as
        // PermissionDenied, and the code does not fall back to the elevated token.
        if (shellProcess == null) {
            throw new InstallerFailureException(InstallerExitCodes.PermissionDenied, "permissionDenied");
        }

        // Every handle starts as zero so the finally block releases only what was actually
        // acquired before any step failed.
        IntPtr shellToken = IntPtr.Zero;
        IntPtr primaryToken = IntPtr.Zero;
        IntPtr environment = IntPtr.Zero;
        var processInformation = new ProcessInformation();
        try {
            // The same access mask is used both to open the shell token and to duplicate it.
            uint tokenAccess = 395u;
            if (!NativeMethods.OpenProcessToken(shellProcess.Handle, tokenAccess, out shellToken)) {
                throw new System.ComponentModel.Win32Exception(
                    Marshal.GetLastWin32Error()
                );
            }
            // A shell token that does not pass the current-user check stops the launch with
            // PermissionDenied instead of starting the installer under it.
            if (!WindowsProcessSecurity.TokenBelongsToCurrentUser(shellToken)) {
                throw new InstallerFailureException(InstallerExitCodes.PermissionDenied, "permissionDenied");
            }
            // CreateProcessWithTokenW needs a primary token, so the shell's token is duplicated as
            // TokenType.Primary before use.
            if (!NativeMethods.DuplicateTokenEx(
                    shellToken,
                    tokenAccess,
                    IntPtr.Zero,
                    SecurityImpersonationLevel.Impersonation,
                    TokenType.Primary,
                    out primaryToken)) {
                throw new System.ComponentModel.Win32Exception(
                    Marshal.GetLastWin32Error()
                );
            }
            // The environment block is built from the user's token with inheritance off, so the
            // child gets that user's variables rather than this process's.
            if (!NativeMethods.CreateEnvironmentBlock(out environment, primaryToken, false)) {
                throw new System.ComponentModel.Win32Exception(
                    Marshal.GetLastWin32Error()
                );
            }

            // StartupInfo must carry its own size; the desktop field places the installer's window
            // on the interactive default desktop.
            var startupInfo = new StartupInfo {
                Size = Marshal.SizeOf(typeof(StartupInfo)),
                Desktop = "winsta0\\default"
            };
            // The application name is passed as null, so the executable comes from this quoted
            // command line. For example, C:\Temp\ide setup.exe becomes "C:\Temp\ide setup.exe". A
            // StringBuilder is used because the API may write into the command-line buffer.
            var commandLine = new System.Text.StringBuilder(QuoteArgument(installerPath));
            if (!NativeMethods.CreateProcessWithTokenW(
                    primaryToken,
                    1u,
                    null,
                    commandLine,
                    1024u,
                    environment,
                    Path.GetDirectoryName(installerPath),
                    ref startupInfo,
                    out processInformation)) {
                throw new System.ComponentModel.Win32Exception(
                    Marshal.GetLastWin32Error()
                );
            }
            // Blocks until the installer process ends, so its exit code is final when read below.
            NativeMethods.WaitForSingleObject(processInformation.Process, uint.MaxValue);
            uint exitCode;
            if (!NativeMethods.GetExitCodeProcess(processInformation.Process, out exitCode)) {
                throw new System.ComponentModel.Win32Exception(
                    Marshal.GetLastWin32Error()
                );
            }
            // unchecked lets a large unsigned exit code wrap instead of throwing; 0xFFFFFFFF
            // becomes -1, which Run then treats as a failure because it is non-zero.
            return unchecked((int)exitCode);
        } finally {
            // Cleanup runs in reverse order of acquisition, and each handle is checked against
            // zero so a failure at any step releases only what exists; shellProcess is disposed on
            // every path, including throws.
            if (processInformation.Thread != IntPtr.Zero) {
                NativeMethods.CloseHandle(processInformation.Thread);
            }
            if (processInformation.Process != IntPtr.Zero) {
                NativeMethods.CloseHandle(processInformation.Process);
            }
            if (environment != IntPtr.Zero) {
                NativeMethods.DestroyEnvironmentBlock(environment);
            }
            if (primaryToken != IntPtr.Zero) {
                NativeMethods.CloseHandle(primaryToken);
            }
            if (shellToken != IntPtr.Zero) {
                NativeMethods.CloseHandle(shellToken);
            }
            shellProcess.Dispose();
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes any embedded quotes; a path without
    /// quotes is only wrapped.
    /// </summary>
    private static string QuoteArgument(string value) {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }
}

/// <summary>
/// Adapter handed to the operation on the worker thread. The Set methods forward to form methods
/// that marshal onto the UI thread, and the cancellation query reads the form's flag directly.
/// </summary>
internal sealed class MigrationCallbacks {
    private readonly MigrationForm form;

    public MigrationCallbacks(MigrationForm migrationForm) {
        form = migrationForm;
    }

    /// <summary>
    /// Cancellation is cooperative: the flag changes nothing unless the operation polls it here and
    /// stops.
    /// </summary>
    public bool IsCancellationRequested() {
        return form.IsCancellationRequested;
    }

    public void SetStatus(string key) {
        form.UpdateStatus(key);
    }

    public void SetDownloadProgress(long received, long total) {
        form.UpdateDownloadProgress(received, total);
    }

    public void SetInstallerRunning() {
        form.UpdateInstallerRunning();
    }
}

/// <summary>
/// Outcome of one operation run: ExitCode becomes the value MigrationUi.Run returns, and MessageKey
/// is shown as the description when the code is not a success or a cancellation.
/// </summary>
internal sealed class MigrationOperationResult {
    public MigrationOperationResult(int exitCode, string messageKey) {
        ExitCode = exitCode;
        MessageKey = messageKey;
    }

    public int ExitCode { get; private set; }
    public string MessageKey { get; private set; }
}

/// <summary>
/// Window that starts the operation once it is shown and reflects its progress. On success,
/// migration completion or cancellation it closes. On any other result it switches to a failure
/// state with Retry and a close button labelled to install Galrinor instead.
/// </summary>
internal sealed class MigrationForm : System.Windows.Forms.Form {
    private readonly InstallerLocalization localization;
    private readonly Func<MigrationCallbacks, MigrationOperationResult> operation;
    private readonly System.Windows.Forms.Label titleLabel;
    private readonly System.Windows.Forms.Label descriptionLabel;
    private readonly System.Windows.Forms.Label statusLabel;
    private readonly System.Windows.Forms.ProgressBar progressBar;
    private readonly System.Windows.Forms.Button cancelButton;
    private readonly System.Windows.Forms.Button retryButton;
    private readonly System.Windows.Forms.Button closeButton;
    private readonly System.Windows.Forms.ComboBox languageSelector;
    private readonly System.Windows.Forms.LinkLabel feedbackLink;
    /// <summary>
    /// A new worker is created on every StartOperation, so each retry runs on a fresh
    /// BackgroundWorker.
    /// </summary>
    private System.ComponentModel.BackgroundWorker worker;
    /// <summary>
    /// True from StartOperation until HandleOperationCompleted; while it is set, HandleFormClosing
    /// refuses to close the window.
    /// </summary>
    private bool operationRunning;
    /// <summary>
    /// Set once the installer is running; from then on Cancel is disabled and close requests no
    /// longer ask for cancellation.
    /// </summary>
    private bool installerRunning;
    private bool cancellationRequested;
    /// <summary>
    /// Set only in the failure state, so ApplyLocalization keeps the close button labelled
    /// installGalrinorInstead after a language switch.
    /// </summary>
    private bool replacementAvailable;
    private int exitCode;
    /// <summary>
    /// Keys are stored instead of texts so ApplyLocalization can re-render the current state in a
    /// newly chosen language.
    /// </summary>
    private string currentDescriptionKey;
    private string currentStatusKey;
    public MigrationForm(
        InstallerLocalization installerLocalization,
        Func<MigrationCallbacks, MigrationOperationResult> migrationOperation
    ) {
        localization = installerLocalization;
        operation = migrationOperation;
        // Run returns Cancelled unless a completed operation replaces this value.
        exitCode = InstallerExitCodes.Cancelled;
        currentDescriptionKey = "description";
        currentStatusKey = "preparing";
        Font = System.Drawing.SystemFonts.MessageBoxFont;
        // Framework auto-scaling is off because ScaleLayoutForCurrentDpi scales the layout by hand
        // once all controls are added.
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
        ClientSize = new System.Drawing.Size(520, 264);
        MinimumSize = new System.Drawing.Size(520, 264);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = true;

        titleLabel = new System.Windows.Forms.Label();
        titleLabel.AutoSize = false;
        titleLabel.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        titleLabel.Location = new System.Drawing.Point(24, 24);
        titleLabel.Size = new System.Drawing.Size(472, 28);

        descriptionLabel = new System.Windows.Forms.Label();
        descriptionLabel.AutoSize = false;
        descriptionLabel.Location = new System.Drawing.Point(24, 60);
        descriptionLabel.Size = new System.Drawing.Size(472, 40);

        statusLabel = new System.Windows.Forms.Label();
        statusLabel.AutoSize = false;
        statusLabel.Location = new System.Drawing.Point(24, 112);
        statusLabel.Size = new System.Drawing.Size(472, 24);

        progressBar = new System.Windows.Forms.ProgressBar();
        progressBar.Location = new System.Drawing.Point(24, 144);
        progressBar.Size = new System.Drawing.Size(472, 18);
        progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
        progressBar.MarqueeAnimationSpeed = 24;

        languageSelector = new System.Windows.Forms.ComboBox();
        languageSelector.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        languageSelector.Location = new System.Drawing.Point(24, 208);
        languageSelector.Size = new System.Drawing.Size(112, 24);
        languageSelector.Items.Add(localization.Text("languageZh"));
        languageSelector.Items.Add(localization.Text("languageEn"));
        // Index 0 means zh-CN and any other language maps to index 1; HandleLanguageChanged uses
        // the same mapping in reverse.
        languageSelector.SelectedIndex = localization.Language == "zh-CN" ? 0 : 1;
        languageSelector.SelectedIndexChanged += HandleLanguageChanged;

        feedbackLink = new System.Windows.Forms.LinkLabel();
        feedbackLink.AutoSize = false;
        feedbackLink.Location = new System.Drawing.Point(152, 208);
        feedbackLink.Size = new System.Drawing.Size(104, 24);
        feedbackLink.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // Visibility is decided once, at construction, from whether the feedback helper and its
        // settings resolve.
        feedbackLink.Visible = InstallerFeedbackLauncher.IsAvailable();
        feedbackLink.LinkClicked += HandleFeedback;

        cancelButton = new System.Windows.Forms.Button();
        cancelButton.Location = new System.Drawing.Point(384, 204);
        cancelButton.Size = new System.Drawing.Size(112, 32);
        cancelButton.Click += HandleCancel;

        retryButton = new System.Windows.Forms.Button();
        retryButton.Location = new System.Drawing.Point(264, 204);
        retryButton.Size = new System.Drawing.Size(112, 32);
        retryButton.Visible = false;
        retryButton.Click += HandleRetry;

        closeButton = new System.Windows.Forms.Button();
        // The close button sits exactly where Cancel is; StartOperation and
        // HandleOperationCompleted keep only one of the two visible.
        closeButton.Location = new System.Drawing.Point(384, 204);
        closeButton.Size = new System.Drawing.Size(112, 32);
        closeButton.Visible = false;
        closeButton.Click += HandleClose;

        Controls.Add(titleLabel);
        Controls.Add(descriptionLabel);
        Controls.Add(statusLabel);
        Controls.Add(progressBar);
        Controls.Add(languageSelector);
        Controls.Add(feedbackLink);
        Controls.Add(cancelButton);
        Controls.Add(retryButton);
        Controls.Add(closeButton);
        // Must follow all Controls.Add calls because scaling only touches controls already in
        // Controls; ApplyLocalization afterwards changes texts, not bounds.
        ScaleLayoutForCurrentDpi();
        FormClosing += HandleFormClosing;
        Shown += HandleShown;
        ApplyLocalization();
    }

    public bool IsCancellationRequested {
        get { return cancellationRequested; }
    }

    /// <summary>
    /// Application.Run blocks until the form closes, so the return value is the exitCode last set
    /// by HandleOperationCompleted, or Cancelled.
    /// </summary>
    public int Run() {
        System.Windows.Forms.Application.Run(this);
        return exitCode;
    }

    /// <summary>
    /// Callable from the worker thread through InvokeUi; it switches the bar back to marquee
    /// because status steps have no measurable progress.
    /// </summary>
    public void UpdateStatus(string key) {
        InvokeUi(delegate {
            currentStatusKey = key;
            statusLabel.Text = localization.Text(key);
            progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
        });
    }

    public void UpdateDownloadProgress(long received, long total) {
        InvokeUi(delegate {
            currentStatusKey = "downloading";
            statusLabel.Text = localization.Text(currentStatusKey);
            progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // With an unknown or zero total the bar shows 0. Otherwise it shows
            // received*100/total, capped at 100; for example, 1,500 of 4,000 gives 150,000/4,000 =
            // 37.
            int percentage = total <= 0
                ? 0
                : (int)Math.Min(100, received * 100L / total);
            progressBar.Value = percentage;
        });
    }

    /// <summary>
    /// After this, HandleCancel and HandleFormClosing stop requesting cancellation, and the
    /// disabled Cancel button reflects that.
    /// </summary>
    public void UpdateInstallerRunning() {
        InvokeUi(delegate {
            installerRunning = true;
            cancelButton.Enabled = false;
            currentStatusKey = "waitingForIdeInstaller";
            statusLabel.Text = localization.Text(currentStatusKey);
            progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
        });
    }

    private void HandleShown(object sender, EventArgs eventArgs) {
        StartOperation();
    }

    /// <summary>
    /// Resets every flag and button so a retry repeats the same path as the first run. Every
    /// exception from the operation is converted into a result, so completion always receives a
    /// MigrationOperationResult.
    /// </summary>
    private void StartOperation() {
        cancellationRequested = false;
        installerRunning = false;
        replacementAvailable = false;
        operationRunning = true;
        retryButton.Visible = false;
        closeButton.Visible = false;
        cancelButton.Visible = true;
        cancelButton.Enabled = true;
        currentDescriptionKey = "description";
        descriptionLabel.Text = localization.Text(currentDescriptionKey);
        UpdateStatus("preparing");
        worker = new System.ComponentModel.BackgroundWorker();
        worker.DoWork += delegate(
            object sender,
            System.ComponentModel.DoWorkEventArgs eventArgs
        ) {
            try {
                eventArgs.Result = operation(new MigrationCallbacks(this));
            } catch (InstallerFailureException exception) {
                eventArgs.Result = new MigrationOperationResult(
                    exception.ExitCode,
                    exception.MessageKey
                );
            } catch (Exception) {
                eventArgs.Result = new MigrationOperationResult(
                    InstallerExitCodes.HealthCheckFailed,
                    "unexpectedFailure"
                );
            }
        };
        worker.RunWorkerCompleted += HandleOperationCompleted;
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Runs on the UI thread because the worker was started from it, so controls are updated
    /// directly without InvokeUi.
    /// </summary>
    private void HandleOperationCompleted(
        object sender,
        System.ComponentModel.RunWorkerCompletedEventArgs eventArgs
    ) {
        operationRunning = false;
        var result = eventArgs.Result as MigrationOperationResult;
        // Fallback for a result of some other type, mapped to the same failure as an unexpected
        // exception.
        if (result == null) {
            result = new MigrationOperationResult(
                InstallerExitCodes.HealthCheckFailed,
                "unexpectedFailure"
            );
        }
        exitCode = result.ExitCode;
        // These three codes close the window at once; operationRunning is already false, so
        // HandleFormClosing lets the close go through.
        if (exitCode == InstallerExitCodes.Success || exitCode == InstallerExitCodes.MigrationCompleted
            || exitCode == InstallerExitCodes.Cancelled) {
            Close();
            return;
        }
        currentDescriptionKey = result.MessageKey;
        currentStatusKey = "oldIdePreserved";
        descriptionLabel.Text = localization.Text(currentDescriptionKey);
        statusLabel.Text = localization.Text(currentStatusKey);
        progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
        progressBar.Value = 0;
        progressBar.Visible = false;
        cancelButton.Visible = false;
        retryButton.Visible = true;
        closeButton.Visible = true;
        replacementAvailable = true;
        closeButton.Text = localization.Text("installGalrinorInstead");
        // Enter retries and Esc triggers the close button, which closes the form, so Run returns
        // this failure exit code to the caller.
        AcceptButton = retryButton;
        CancelButton = closeButton;
    }

    private void HandleCancel(object sender, EventArgs eventArgs) {
        // Only acts while the operation runs and before the installer starts; it records a request
        // for the operation to poll and disables the button so the request is not repeated.
        if (operationRunning && !installerRunning) {
            cancellationRequested = true;
            cancelButton.Enabled = false;
            currentStatusKey = "cancelling";
            statusLabel.Text = localization.Text(currentStatusKey);
        }
    }

    private void HandleRetry(object sender, EventArgs eventArgs) {
        // The bar was hidden by the failure state, so it is shown again before restarting.
        progressBar.Visible = true;
        StartOperation();
    }

    private void HandleClose(object sender, EventArgs eventArgs) {
        Close();
    }

    private void HandleLanguageChanged(object sender, EventArgs eventArgs) {
        localization.SetLanguage(
            languageSelector.SelectedIndex == 0 ? "zh-CN" : "en-US"
        );
        ApplyLocalization();
    }

    private void HandleFeedback(
        object sender,
        System.Windows.Forms.LinkLabelLinkClickedEventArgs eventArgs
    ) {
        // The current status key is sent as the feedback stage; Open drops the request if the key
        // does not match TokenPattern.
        InstallerFeedbackLauncher.Open(localization.Language, currentStatusKey);
    }

    /// <summary>
    /// Re-renders every text from the stored keys; it runs at construction and again on every
    /// language change.
    /// </summary>
    private void ApplyLocalization() {
        Text = localization.Text("windowTitle");
        AccessibleName = Text;
        titleLabel.Text = localization.Text("title");
        descriptionLabel.Text = localization.Text(currentDescriptionKey);
        statusLabel.Text = localization.Text(currentStatusKey);
        cancelButton.Text = localization.Text("cancelInstallation");
        retryButton.Text = localization.Text("retry");
        closeButton.Text = localization.Text(
            replacementAvailable ? "installGalrinorInstead" : "close"
        );
        languageSelector.AccessibleName = localization.Text("language");
        feedbackLink.Text = localization.Text("feedbackLink");
        feedbackLink.AccessibleName = feedbackLink.Text;
        progressBar.AccessibleName = localization.Text("progress");
        InstallerLanguageSelector.Apply(
            languageSelector,
            localization,
            HandleLanguageChanged
        );
    }

    /// <summary>
    /// While the operation runs, every close attempt is cancelled. Before the installer starts, the
    /// attempt becomes a cancel request; during the installer it is ignored; after completion the
    /// window closes normally.
    /// </summary>
    private void HandleFormClosing(
        object sender,
        System.Windows.Forms.FormClosingEventArgs eventArgs
    ) {
        if (!operationRunning) {
            return;
        }
        eventArgs.Cancel = true;
        // An already-running IDE installer owns its cancellation semantics.
        if (!installerRunning) {
            HandleCancel(sender, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The scale is horizontal DPI divided by 96. At 144 DPI the scale is 1.5, the 520x264 client
    /// area becomes 780x396, and Cancel at (384,204) with size 112x32 becomes (576,306) with size
    /// 168x48. Fonts are not changed here.
    /// </summary>
    private void ScaleLayoutForCurrentDpi() {
        float scale;
        using (System.Drawing.Graphics graphics = CreateGraphics()) {
            scale = graphics.DpiX / 96f;
        }
        // Within 0.01 of 1 the layout is left as designed.
        if (Math.Abs(scale - 1f) < 0.01f) {
            return;
        }
        SuspendLayout();
        ClientSize = ScaleSize(ClientSize, scale);
        MinimumSize = ScaleSize(MinimumSize, scale);
        foreach (System.Windows.Forms.Control control in Controls) {
            System.Drawing.Rectangle bounds = control.Bounds;
            control.Bounds = new System.Drawing.Rectangle(
                ScaleValue(bounds.X, scale),
                ScaleValue(bounds.Y, scale),
                ScaleValue(bounds.Width, scale),
                ScaleValue(bounds.Height, scale)
            );
        }
        // Passing false resumes layout without forcing an immediate layout pass.
        ResumeLayout(false);
    }

    private static System.Drawing.Size ScaleSize(
        System.Drawing.Size size,
        float scale
    ) {
        return new System.Drawing.Size(
            ScaleValue(size.Width, scale),
            ScaleValue(size.Height, scale)
        );
    }

    private static int ScaleValue(int value, float scale) {
        // Rounds half away from zero: at a scale of 1.25, 18 becomes 22.5 and then 23.
        return (int)Math.Round(value * scale, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Does nothing once the form is disposed, so late worker updates after closing are dropped.
    /// From other threads the action is posted with BeginInvoke so the worker does not wait; on the
    /// UI thread it runs inline.
    /// </summary>
    private void InvokeUi(System.Windows.Forms.MethodInvoker action) {
        if (IsDisposed) {
            return;
        }
        if (InvokeRequired) {
            BeginInvoke(action);
            return;
        }
        action();
    }
}

internal static class MigrationUi {
    public static int Run(
        InstallerLocalization localization,
        Func<MigrationCallbacks, MigrationOperationResult> operation
    ) {
        // The form is disposed after its message loop ends, and its exit code is returned.
        using (var form = new MigrationForm(localization, operation)) {
            return form.Run();
        }
    }

    public static void ShowBlocked(InstallerLocalization localization, string messageKey) {
        // Modal error box with no owner form; DefaultDesktopOnly shows it on the active desktop.
        System.Windows.Forms.MessageBox.Show(
            localization.Text(messageKey),
            localization.Text("windowTitle"),
            System.Windows.Forms.MessageBoxButtons.OK,
            System.Windows.Forms.MessageBoxIcon.Hand,
            System.Windows.Forms.MessageBoxDefaultButton.Button1,
            System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly
        );
    }
}

/// <summary>
/// Modal confirmation that shows the reason and the target directory. Its two buttons close it
/// through DialogResult, and ReplacementUi.Confirm treats OK as consent.
/// </summary>
internal sealed class ReplacementForm : System.Windows.Forms.Form {
    private readonly InstallerLocalization localization;
    private readonly string reasonKey;
    private readonly System.Windows.Forms.Label titleLabel;
    private readonly System.Windows.Forms.Label descriptionLabel;
    private readonly System.Windows.Forms.Label reasonLabel;
    private readonly System.Windows.Forms.Label pathLabel;
    private readonly System.Windows.Forms.Button replaceButton;
    private readonly System.Windows.Forms.Button cancelButton;
    private readonly System.Windows.Forms.ComboBox languageSelector;
    private readonly System.Windows.Forms.LinkLabel downloadIdeLink;

    public ReplacementForm(
        InstallerLocalization installerLocalization,
        string replacementReasonKey,
        string installDirectory
    ) {
        localization = installerLocalization;
        reasonKey = replacementReasonKey;
        Font = System.Drawing.SystemFonts.MessageBoxFont;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
        ClientSize = new System.Drawing.Size(640, 300);
        MinimumSize = new System.Drawing.Size(640, 300);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = true;

        titleLabel = new System.Windows.Forms.Label();
        titleLabel.AutoSize = false;
        titleLabel.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        titleLabel.Location = new System.Drawing.Point(24, 24);
        titleLabel.Size = new System.Drawing.Size(592, 28);

        descriptionLabel = new System.Windows.Forms.Label();
        descriptionLabel.AutoSize = false;
        descriptionLabel.Location = new System.Drawing.Point(24, 60);
        descriptionLabel.Size = new System.Drawing.Size(592, 56);

        reasonLabel = new System.Windows.Forms.Label();
        reasonLabel.AutoSize = false;
        reasonLabel.Location = new System.Drawing.Point(24, 124);
        reasonLabel.Size = new System.Drawing.Size(592, 40);

        pathLabel = new System.Windows.Forms.Label();
        pathLabel.AutoSize = false;
        // Long paths are cut off visually with an ellipsis, while the full path stays available
        // through AccessibleDescription.
        pathLabel.AutoEllipsis = true;
        pathLabel.Font = new System.Drawing.Font(
            Font.FontFamily,
            Font.Size,
            System.Drawing.FontStyle.Regular
        );
        pathLabel.Location = new System.Drawing.Point(24, 170);
        pathLabel.Size = new System.Drawing.Size(592, 24);
        pathLabel.Text = installDirectory;
        pathLabel.AccessibleDescription = installDirectory;

        languageSelector = new System.Windows.Forms.ComboBox();
        languageSelector.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        languageSelector.Location = new System.Drawing.Point(24, 244);
        languageSelector.Size = new System.Drawing.Size(112, 24);
        languageSelector.Items.Add(localization.Text("languageZh"));
        languageSelector.Items.Add(localization.Text("languageEn"));
        languageSelector.SelectedIndex = localization.Language == "zh-CN" ? 0 : 1;
        languageSelector.SelectedIndexChanged += HandleLanguageChanged;

        downloadIdeLink = new System.Windows.Forms.LinkLabel();
        downloadIdeLink.AutoSize = false;
        downloadIdeLink.Location = new System.Drawing.Point(152, 244);
        downloadIdeLink.Size = new System.Drawing.Size(192, 24);
        downloadIdeLink.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        downloadIdeLink.LinkClicked += HandleDownloadIde;

        replaceButton = new System.Windows.Forms.Button();
        // Setting DialogResult on the buttons closes the modal dialog without click handlers.
        replaceButton.DialogResult = System.Windows.Forms.DialogResult.OK;
        replaceButton.Location = new System.Drawing.Point(352, 238);
        replaceButton.Size = new System.Drawing.Size(168, 32);

        cancelButton = new System.Windows.Forms.Button();
        cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        cancelButton.Location = new System.Drawing.Point(528, 238);
        cancelButton.Size = new System.Drawing.Size(88, 32);

        Controls.Add(titleLabel);
        Controls.Add(descriptionLabel);
        Controls.Add(reasonLabel);
        Controls.Add(pathLabel);
        Controls.Add(languageSelector);
        Controls.Add(downloadIdeLink);
        Controls.Add(replaceButton);
        Controls.Add(cancelButton);
        // Esc triggers cancelButton, giving DialogResult.Cancel, so Confirm returns false.
        CancelButton = cancelButton;
        ScaleLayoutForCurrentDpi();
        ApplyLocalization();
    }

    private void HandleLanguageChanged(object sender, EventArgs eventArgs) {
        localization.SetLanguage(
            languageSelector.SelectedIndex == 0 ? "zh-CN" : "en-US"
        );
        ApplyLocalization();
    }

    private static void HandleDownloadIde(
        object sender,
        System.Windows.Forms.LinkLabelLinkClickedEventArgs eventArgs
    ) {
        try {
            // Opens the download page with the default shell handler; launch errors are ignored so
            // the dialog stays usable.
            Process.Start(
                new ProcessStartInfo("https://ide-download.example/download#ide") {
                    UseShellExecute = true
                }
            );
        } catch (Exception) {
            // The user can still choose Cancel without installing this IDE.
        }
    }

    private void ApplyLocalization() {
        Text = localization.Text("windowTitle");
        AccessibleName = Text;
        titleLabel.Text = localization.Text("replacementTitle");
        descriptionLabel.Text = localization.Text("replacementDescription");
        // The reason is looked up by key again on every language switch, so it follows the chosen
        // language.
        reasonLabel.Text = localization.Text(reasonKey);
        replaceButton.Text = localization.Text("replaceAndInstall");
        cancelButton.Text = localization.Text("cancel");
        downloadIdeLink.Text = localization.Text("downloadLatestIde");
        downloadIdeLink.AccessibleName = downloadIdeLink.Text;
        pathLabel.AccessibleName = localization.Text("replacementPath");
        languageSelector.AccessibleName = localization.Text("language");
        InstallerLanguageSelector.Apply(
            languageSelector,
            localization,
            HandleLanguageChanged
        );
    }

    /// <summary>
    /// Uses the same scaling as MigrationForm; at 120 DPI the scale is 1.25 and the 640x300 client
    /// area becomes 800x375.
    /// </summary>
    private void ScaleLayoutForCurrentDpi() {
        float scale;
        using (System.Drawing.Graphics graphics = CreateGraphics()) {
            scale = graphics.DpiX / 96f;
        }
        if (Math.Abs(scale - 1f) < 0.01f) {
            return;
        }
        SuspendLayout();
        ClientSize = ScaleSize(ClientSize, scale);
        MinimumSize = ScaleSize(MinimumSize, scale);
        foreach (System.Windows.Forms.Control control in Controls) {
            System.Drawing.Rectangle bounds = control.Bounds;
            control.Bounds = new System.Drawing.Rectangle(
                ScaleValue(bounds.X, scale),
                ScaleValue(bounds.Y, scale),
                ScaleValue(bounds.Width, scale),
                ScaleValue(bounds.Height, scale)
            );
        }
        ResumeLayout(false);
    }

    private static System.Drawing.Size ScaleSize(
        System.Drawing.Size size,
        float scale
    ) {
        return new System.Drawing.Size(
            ScaleValue(size.Width, scale),
            ScaleValue(size.Height, scale)
        );
    }

    private static int ScaleValue(int value, float scale) {
        return (int)Math.Round(value * scale, MidpointRounding.AwayFromZero);
    }
}

internal static class ReplacementUi {
    public static bool Confirm(
        InstallerLocalization localization,
        string reasonKey,
        string installDirectory
    ) {
        using (var form = new ReplacementForm(
            localization,
            reasonKey,
            installDirectory
        )) {
            // Only the replace button yields OK; Esc, Cancel and the title-bar close all yield
            // Cancel and return false.
            return form.ShowDialog() == System.Windows.Forms.DialogResult.OK;
        }
    }

    public static void ShowFailure(
        InstallerLocalization localization,
        string messageKey
    ) {
        // Shows the same unowned error box as MigrationUi.ShowBlocked.
        System.Windows.Forms.MessageBox.Show(
            localization.Text(messageKey),
            localization.Text("windowTitle"),
            System.Windows.Forms.MessageBoxButtons.OK,
            System.Windows.Forms.MessageBoxIcon.Hand,
            System.Windows.Forms.MessageBoxDefaultButton.Button1,
            System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly
        );
    }
}

/// <summary>
/// Feedback is offered only when GalrinorInstallProgressHelper.exe sits in the application base
/// directory and two environment variables hold an absolute https URL without user info and a
/// version matching VersionPattern.
/// </summary>
internal static class InstallerFeedbackLauncher {
    private const string BaseUrlEnvironment = "GALRINOR_INSTALLER_FEEDBACK_BASE_URL";
    private const string VersionEnvironment = "GALRINOR_INSTALLER_FEEDBACK_VERSION";
    /// <summary>
    /// Three dot-separated numbers with an optional suffix after - or +: "1.2.3" and "1.2.3-beta.1"
    /// match, but "1.2" does not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex VersionPattern =
        new System.Text.RegularExpressions.Regex(
            "^\\d+\\.\\d+\\.\\d+(?:[-+][0-9A-Za-z.-]+)?$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant
        );
    /// <summary>
    /// One to 128 letters, digits, dots, underscores or hyphens; "waitingForIdeInstaller" matches,
    /// while an empty or null stage does not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TokenPattern =
        new System.Text.RegularExpressions.Regex(
            "^[A-Za-z0-9._-]{1,128}$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant
        );

    public static bool IsAvailable() {
        string helperPath;
        string baseUrl;
        string version;
        return TryResolve(out helperPath, out baseUrl, out version);
    }

    /// <summary>
    /// Resolves the helper and settings again on every call rather than reusing the result from
    /// IsAvailable, and returns silently when they fail or the stage is rejected.
    /// </summary>
    public static void Open(string language, string stage) {
        string helperPath;
        string baseUrl;
        string version;
        if (!TryResolve(out helperPath, out baseUrl, out version)
            || !TokenPattern.IsMatch(stage ?? string.Empty)) {
            return;
        }
        // Any language other than zh-CN is sent as en-US.
        string normalizedLanguage = language == "zh-CN" ? "zh-CN" : "en-US";
        try {
            // The Process object is disposed at once without waiting; the helper keeps running on
            // its own.
            using (Process.Start(new ProcessStartInfo {
                FileName = helperPath,
                UseShellExecute = false,
                CreateNoWindow = false,
                Arguments = string.Join(" ", new string[] {
                    "--feedback",
                    "--base-url", Quote(baseUrl),
                    "--version", Quote(version),
                    "--language", Quote(normalizedLanguage),
                    "--stage", Quote(stage)
                })
            })) {
            }
        } catch (Exception) {
            // Feedback is only a convenience path and must not alter installation outcome.
        }
    }

    private static bool TryResolve(
        out string helperPath,
        out string baseUrl,
        out string version
    ) {
        // The helper path comes from the application's base directory, not from the working
        // directory.
        helperPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "GalrinorInstallProgressHelper.exe"
        );
        baseUrl = Environment.GetEnvironmentVariable(BaseUrlEnvironment);
        version = Environment.GetEnvironmentVariable(VersionEnvironment);
        Uri parsedUrl;
        return File.Exists(helperPath)
            && Uri.TryCreate(
                baseUrl,
                UriKind.Absolute,
                out parsedUrl
            )
            && parsedUrl.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(parsedUrl.UserInfo)
            && VersionPattern.IsMatch(version ?? string.Empty);
    }

    private static string Quote(string value) {
        // Backslashes are doubled before quotes are escaped, so the backslash added in front of
        // each quote is not doubled again; a"b\ becomes "a\"b\\".
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}

}
