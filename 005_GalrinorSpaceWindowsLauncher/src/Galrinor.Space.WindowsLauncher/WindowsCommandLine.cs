/*
 * Quotes and joins arguments into one Windows command line. A null array gives an empty string,
 * and a null entry becomes an empty argument.
 */
using System.Text;

namespace Galrinor.Space.WindowsLauncher {
    internal static class WindowsCommandLine {
        // The inverse of CommandLineToArgvW: each argument comes back unchanged.
        public static string Join(string[] arguments) {
            if (arguments == null) {
                return "";
            }
            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < arguments.Length; index++) {
                if (index > 0) {
                    builder.Append(' ');
                }
                string value = arguments[index] ?? "";
                // An argument without space, tab, newline, vertical tab or quote is written bare.
                // An empty argument still gets quoted as "" so it is not lost.
                if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) {
                    builder.Append(value);
                    continue;
                }
                builder.Append('"');
                int backslashes = 0;
                foreach (char character in value) {
                    if (character == '\\') {
                        backslashes++;
                        continue;
                    }
                    // Before a quote, the pending backslashes are doubled and one more is added to
                    // escape it, so a\"b becomes "a\\\"b". Before any other character they are
                    // copied unchanged.
                    builder.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
                    backslashes = 0;
                    builder.Append(character);
                }
                // Trailing backslashes are doubled so that the closing quote is read as a quote.
                builder.Append('\\', backslashes * 2);
                builder.Append('"');
            }
            return builder.ToString();
        }
    }
}
