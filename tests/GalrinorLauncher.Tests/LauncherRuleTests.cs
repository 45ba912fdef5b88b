/*
 * Checks the launcher library's rules in process. KeyValueFile parses, reads and writes flat
 * key=value files; LauncherState refuses to overwrite a file that someone else has changed;
 * WindowsCommandLine quotes arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Galrinor.Space.WindowsLauncher;
using Xunit;

namespace Galrinor.Tests {
    public class LauncherRuleTests {
        [Fact]
        public void KeyValueFileReadsFlatKeysAndSkipsWhatIsNotAValue() {
            // The input mixes a byte-order mark, comment, section and note lines, all three line
            // endings, an empty value, a line without '=', an empty key, and a repeated key in
            // other case. Only status and url survive. The later STATUS line wins, and url keeps
            // everything after its first '=', including U+2028, which does not count as a line
            // break.
            var values = KeyValueFile.Parse("\uFEFF# comment\r\n[section]\r; note\rstatus = applying \nempty=\nno separator\n=value\nSTATUS=healthy\nurl=a=b\u2028c\n");
            Assert.Equal(2, values.Count);
            Assert.Equal("healthy", values["status"]);
            Assert.Equal("a=b\u2028c", values["url"]);
        }

        [Fact]
        public void KeyValueFileReadFailsOnlyWhenAFileCannotBeRead() {
            string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            bool failed;
            Exception error;
            // A missing file is simply empty and not a failure.
            Assert.Empty(KeyValueFile.Read(Path.Combine(directory, "state.ini"), out failed, out error));
            Assert.False(failed);
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "state.ini");
            // Bytes that do not decode as UTF-8 give an empty result, with failed set and the
            // exception returned.
            File.WriteAllBytes(path, new byte[] { (byte)'a', (byte)'=', 0xC3, 0x28 });
            Assert.Empty(KeyValueFile.Read(path, out failed, out error));
            Assert.True(failed);
            Assert.NotNull(error);
        }

        [Fact]
        public void KeyValueFileWritesOnlySingleLineValuesAndRefusesBadKeys() {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "state.ini");
            // The folder does not exist yet. The second write replaces the first file whole, and
            // afterwards only state.ini is left in the folder, with no temporary file.
            KeyValueFile.WriteAtomically(path, new Dictionary<string, string> { { " status ", " healthy " }, { "targetVersion", null }, { "note", "a\nb" } });
            KeyValueFile.WriteAtomically(path, new Dictionary<string, string> { { "status", "applying" } });
            Assert.Equal("status=applying\r\n", File.ReadAllText(path, Encoding.UTF8));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
            // A key starting with '#' would read back as a comment, so it is refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => KeyValueFile.WriteAtomically(path, new Dictionary<string, string> { { "#status", "x" } }));
        }

        [Fact]
        public void LauncherStateWritesAgainAfterItsOwnWrite() {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "state.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "installDir=" + Path.GetTempPath() + "\nappExecutable=app.exe\nstatus=starting-candidate\n");
            LauncherState recovered = LauncherState.Read(path).RecoverCurrentApplication("recovered");
            // A state may write again over the file it last wrote, and so may a state derived from
            // it.
            recovered.Write(path);
            recovered.MarkRepairRequired().Write(path);
            Assert.Equal("repair-required", LauncherState.Read(path).Status);
            // After an outside append, the same state's write throws IOException instead of
            // replacing the changed file.
            File.AppendAllText(path, "status=healthy\n");
            Assert.Throws<IOException>(() => recovered.Write(path));
        }

        [Fact]
        public void CommandLineQuotesAsCommandLineToArgvWReads() {
            // These follow CommandLineToArgvW rules. Null becomes "". Arguments with spaces or
            // quotes are wrapped in quotes, and inner quotes get a backslash. Backslashes are
            // doubled only before a quote, including the closing one, so C:\dir\ stays bare and
            // C:\my dir\ ends in two backslashes.
            Assert.Equal("plain \"a b\" \"\" \"say \\\"hi\\\"\" C:\\dir\\ \"C:\\my dir\\\\\" \"a\\\\\\\"b\"",
                WindowsCommandLine.Join(new[] { "plain", "a b", null, "say \"hi\"", "C:\\dir\\", "C:\\my dir\\", "a\\\"b" }));
            Assert.Equal("", WindowsCommandLine.Join(null));
        }
    }
}
