/*
 * Runs a built program as a child process with all three standard streams redirected, then
 * collects its exit code, its stdout as raw bytes and as UTF-8 text, and its stderr. Begin starts
 * the process, starts readers on both output pipes, writes the optional input and closes stdin.
 * Finish waits for the exit and then collects the reader results. Start does both steps at once,
 * while Begin alone lets a test act while the program is still running before it calls Finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Galrinor.Tests {
    // Starts a built program the way its users do: `mono <exe> <args>` (the exe itself on Windows).
    internal sealed class ProgramRun {
        public Process Process;
        public int ExitCode;
        public byte[] OutputBytes;
        public string Output;
        public string Error;
        /// <summary>
        /// Reader tasks are started in Begin and are only waited on in Finish.
        /// </summary>
        private Task<byte[]> output;
        private Task<string> error;

        public static ProgramRun Start(string exe, string[] arguments, IDictionary<string, string> environment = null, byte[] input = null) {
            return Begin(exe, arguments, environment, input).Finish();
        }

        public static ProgramRun Begin(string exe, string[] arguments, IDictionary<string, string> environment = null, byte[] input = null) {
            exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            // The Mono.Runtime type exists only under Mono; then "mono" is started with the exe
            // path as its first argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : exe) {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Arguments = string.Join(" ", (mono ? new[] { exe } : new string[0]).Concat(arguments).Select(Quote)),
            };
            if (environment != null) foreach (var item in environment) start.EnvironmentVariables[item.Key] = item.Value;
            var run = new ProgramRun { Process = Process.Start(start) };
            // Both pipes are drained from the start, so the child cannot stall on a full pipe
            // while input is written or while Finish waits.
            run.error = run.Process.StandardError.ReadToEndAsync();
            // stdout is copied byte for byte through BaseStream so tests can check exact bytes;
            // Finish decodes it.
            run.output = Task.Run(() => { var buffer = new MemoryStream(); run.Process.StandardOutput.BaseStream.CopyTo(buffer); return buffer.ToArray(); });
            if (input != null) run.Process.StandardInput.BaseStream.Write(input, 0, input.Length);
            // Closed even without input, so a child that reads to the end of stdin sees EOF
            // instead of waiting.
            run.Process.StandardInput.Close();
            return run;
        }

        public ProgramRun Finish(int milliseconds = 60000) {
            // After the timeout the process is killed and awaited without a limit; no error is
            // raised, and the test sees the killed process's exit code.
            if (!Process.WaitForExit(milliseconds)) { Process.Kill(); Process.WaitForExit(); }
            ExitCode = Process.ExitCode;
            OutputBytes = output.Result;
            Output = Encoding.UTF8.GetString(OutputBytes);
            Error = error.Result;
            return this;
        }

        /// <summary>
        /// Wraps each argument in quotes, doubling backslashes and escaping quotes: a"b\c becomes
        /// "a\"b\\c".
        /// </summary>
        private static string Quote(string value) { return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
    }
}
