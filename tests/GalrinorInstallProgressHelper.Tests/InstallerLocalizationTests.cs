/*
 * Collects every key that the two helpers' sources can pass to the localization, then checks that
 * both private tables, English and Chinese, hold each one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Galrinor.Space.WindowsInstaller;
using Xunit;

namespace Galrinor.Tests {
    public class InstallerLocalizationTests {
        // Every key the sources of the installer helper (002) and the progress helper (003) can pass to Text.
        [Fact]
        public void EveryKeyTheInstallersShowHasBothLanguages() {
            // Walks up from the test output folder until a parent holds 002_windows, so the
            // sources are found wherever the tests run.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "002_windows"))) root = Path.GetDirectoryName(root);
            var keys = new SortedSet<string>();
            // Captures the argument text after any of these call names, or the right side of a
            // ...Key = assignment. Only string literals inside it that start with a lowercase
            // letter and have two or more letters count as keys, so "feedbackSent" counts but
            // "Send" does not.
            var call = new Regex(@"\b(?:Text|UpdateStatus|SetStatus|FinishBlocked|ShowBlocked|ShowFailure|OfferReplacement|MigrationOperationResult|InstallerFailureException|Failure)\(([^;{]*)|\w*Key\s*=([^;,]*)");
            var keyLiteral = new Regex("\"([a-z][A-Za-z]+)\"");
            foreach (string file in new[] { "002_windows", "003_installer" }.SelectMany(part => Directory.GetFiles(Path.Combine(root, part), "*.cs", SearchOption.AllDirectories))) {
                string source = File.ReadAllText(file);
                foreach (Match match in call.Matches(source)) foreach (Match key in keyLiteral.Matches(match.Value)) keys.Add(key.Groups[1].Value);
            }
            // Guards the scan itself: if the pattern stopped matching, the set would be empty and
            // the missing-key check would pass with nothing to check.
            Assert.Contains("feedbackSent", keys);
            Assert.Contains("userUpdateNotInstalled", keys);
            foreach (string table in new[] { "English", "Chinese" }) {
                var values = (Dictionary<string, string>)typeof(InstallerLocalization).GetField(table, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.Equal(new string[0], keys.Where(key => !values.ContainsKey(key)));
                // Exactly one value per table may contain a brace, and feedbackSent must contain
                // {0}, so that one value is the feedbackSent text.
                Assert.Single(values.Values, value => value.Contains("{") || value.Contains("}"));
                Assert.Contains("{0}", values["feedbackSent"]);
            }
        }
    }
}
