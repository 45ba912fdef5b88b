/*
 * Entry point that exits with 64 when the feedback arguments do not parse, and otherwise returns
 * whatever the feedback window's run returns.
 */
using System;

namespace Galrinor.Space.WindowsInstaller {
    internal static class Program {
        [STAThread]
        private static int Main(string[] arguments) {
            InstallerFeedbackArguments feedback;
            try {
                feedback = InstallerFeedbackArguments.Parse(arguments);
            } catch (ArgumentException) {
                return 64;
            }
            return InstallerFeedbackUi.Run(feedback);
        }
    }
}
