using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Galrinor.Tests {
    // Starts a built program the way its users do: `mono <exe> <args>`.
    internal sealed class ProgramRun {
        public int ExitCode;
        public string Output;
        public string Error;

        public static ProgramRun Start(string exe, string[] arguments, IDictionary<string, string> environment = null, string input = null) {
            var start = new ProcessStartInfo(Type.GetType("Mono.Runtime") != null ? "mono" : exe) {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            var all = new List<string>();
            if (Type.GetType("Mono.Runtime") != null) all.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe));
            all.AddRange(arguments);
            start.Arguments = string.Join(" ", all.ConvertAll(Quote));
            if (environment != null) foreach (var item in environment) start.EnvironmentVariables[item.Key] = item.Value;
            using (var process = Process.Start(start)) {
                var error = process.StandardError.ReadToEndAsync();
                if (input != null) process.StandardInput.Write(input);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException(exe); }
                return new ProgramRun { ExitCode = process.ExitCode, Output = output, Error = error.Result };
            }
        }

        private static string Quote(string value) { return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
    }
}
