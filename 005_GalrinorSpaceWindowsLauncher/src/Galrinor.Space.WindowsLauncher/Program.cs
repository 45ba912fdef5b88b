/*
 * Routes the launcher's command line to a maintenance task or a normal launch, and returns an exit
 * code. A few switches are answered before diagnostics start. Any other call goes through Run,
 * with diagnostic events recorded around it. Run first checks a second set of switches, then takes
 * a session-wide named mutex so only one launcher proceeds. A second instance only forwards an
 * install receipt and answers any handoff token with "busy". The first instance either shows the
 * updating window or starts the application.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Galrinor.Space.BrowserConnector;

namespace Galrinor.Space.WindowsLauncher
{
    internal static class Program
    {
        /// <summary>
        /// The Local\ prefix puts the mutex in the current logon session's namespace, so launchers
        /// in other sessions do not collide.
        /// </summary>
        private const string LauncherMutexName = @"Local\GalrinorSpaceWindowsLauncher";
        internal const string ProtocolMarker = "GALRINOR_LAUNCHER_PROTOCOL=5";

        [STAThread]
        private static int Main(string[] arguments)
        {
            // Switches handled here return before process_started is recorded, so they leave no
            // diagnostic trail.
            if (arguments.Length == 1 && arguments[0] == "--query-local-application-data")
            {
                string localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // An unrooted result gives exit code 64 and writes nothing to standard output.
                if (!Path.IsPathRooted(localAppDataPath))
                {
                    return 64;
                }

                // UTF8Encoding(false) omits the byte-order mark, so the output holds only the path
                // bytes; disposing the writer flushes it.
                using (StreamWriter writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)))
                {
                    writer.Write(localAppDataPath);
                }
                return 0;
            }
            if (arguments.Length > 0 && arguments[0] == "--query-data-directory-processes")
            {
                return WindowsDataDirectoryProcesses.Run(arguments);
            }
            if (WindowsBrowserConnectorFiles.IsHost(arguments))
            {
                return WindowsBrowserConnectorHost.Run();
            }
            if (arguments.Length == 1 && arguments[0] == "--prepare-browser-connector-host")
            {
                return WindowsBrowserConnectorFiles.Prepare();
            }
            // Normal exit records the code, and a failure records its HResult and rethrows.
            // Flush(100) runs in the finally block, so it runs on both paths.
            LauncherDiagnostics.Record("process_started");
            try
            {
                int code = Run(arguments);
                LauncherDiagnostics.Record("process_exited", code);
                return code;
            }
            catch (Exception exception)
            {
                LauncherDiagnostics.Record("process_failed", exception.HResult);
                throw;
            }
            finally
            {
                LauncherDiagnostics.Flush(100);
            }
        }

        private static int Run(string[] arguments)
        {
            if (arguments.Length > 0 && string.Equals(
                arguments[0],
                "--sync-system-application-icon",
                StringComparison.Ordinal))
            {
                return WindowsPublicApplicationIcon.Run(arguments);
            }
            if (arguments.Length > 0 && string.Equals(
                arguments[0],
                "--sync-installed-version",
                StringComparison.Ordinal))
            {
                return WindowsInstalledApplicationMetadata.Run(arguments);
            }
            if (arguments.Length > 0 && string.Equals(
                arguments[0],
                "--query-state-lock-owner",
                StringComparison.Ordinal))
            {
                return LauncherState.QueryLockOwner(arguments);
            }
            if (arguments.Length > 0 && string.Equals(
                arguments[0],
                "--refresh-application-icon-cache",
                StringComparison.Ordinal))
            {
                return WindowsApplicationIconCache.Refresh(arguments);
            }
            if (arguments.Length == 1 && string.Equals(
                arguments[0],
                "--protocol-version",
                StringComparison.Ordinal))
            {
                // With the marker as declared, which ends in "=5", this returns 42. Any other
                // suffix would return 1.
                return ProtocolMarker.EndsWith("=5", StringComparison.Ordinal) ? 42 : 1;
            }

            // The token is read before the mutex check, so even a second instance can answer the
            // handoff.
            string handoffToken = LauncherHandoffAcknowledgement.ExtractApplyToken(arguments);
            LauncherContext context = LauncherContext.Load(arguments);
            LauncherDiagnostics.Record("context_loaded");
            bool createdNew;
            // With initiallyOwned true, the first instance holds the mutex for the rest of Run,
            // including the form's message loop.
            using (Mutex mutex = new Mutex(true, LauncherMutexName, out createdNew))
            {
                LauncherDiagnostics.Record("mutex_checked", createdNew ? 0 : 1);
                if (!createdNew)
                {
                    // Exit 0 means the receipt was forwarded, and 2 means it was not; "busy" is
                    // written for any token either way.
                    bool forwarded = context.TryForwardNsisInstallReceipt();
                    if (!string.IsNullOrWhiteSpace(handoffToken))
                    {
                        LauncherHandoffAcknowledgement.TryWrite(handoffToken, "busy");
                    }
                    return forwarded ? 0 : 2;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // A token that cannot be supervised gets the rejection reason written and exit 3,
                // before any window is created.
                if (!string.IsNullOrWhiteSpace(handoffToken) && !context.CanSuperviseFastHandoff)
                {
                    LauncherHandoffAcknowledgement.TryWrite(handoffToken, context.FastHandoffRejectionReason);
                    return 3;
                }
                if (context.IsApplying)
                {
                    LauncherDiagnostics.Record("window_creating");
                    // With no token the callback is null; otherwise it writes "ready" for the
                    // token.
                    UpdatingForm form = new UpdatingForm(
                        context,
                        string.IsNullOrWhiteSpace(handoffToken)
                            ? (Func<bool>)null
                            : delegate { return LauncherHandoffAcknowledgement.TryWrite(handoffToken, "ready"); });
                    LauncherDiagnostics.Record("window_created");
                    Application.Run(form);
                    // Exit code: 0 if acknowledged or no token was given, 4 if a token was given
                    // but never acknowledged.
                    return form.HandoffAcknowledged ? 0 : string.IsNullOrWhiteSpace(handoffToken) ? 0 : 4;
                }
                // When not applying an update, the launch result maps to 0 for success and 1 for
                // failure.
                return context.TryLaunchApplication() ? 0 : 1;
            }
        }
    }
}
