/*
 * Runs the trust program as a child process. Its two digest queries print fixed values, and
 * --verify-authenticode takes its reference path and newline-separated candidate paths from
 * environment variables.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Galrinor.Tests {
    public class TrustAnchorProgramTests {
        private const string Exe = "galrinor-fast-update-trust.exe";

        [Theory]
        [InlineData("--catalog-sha256", "c48e9404e7785c4ddf7656e17c5b77b8a448a8eb9dd712f0356ebfc783f9ae3c")]
        [InlineData("--manifest-sha256", "78fa1f81606e2672ecfc0dab8bc010da31d76b177b96ccf8fea40bfe4bf5b4de")]
        public void DigestQueriesPrintThePinnedDigest(string option, string digest) {
            var run = ProgramRun.Start(Exe, new[] { option });
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(digest, run.Output.Trim());
        }

        [Fact]
        public void VerifyRejectsBadUsage() {
            string file = Path.GetTempFileName();
            // No option, an unknown option, an empty candidate list and nine candidates are all
            // usage errors, 64.
            Assert.Equal(64, ProgramRun.Start(Exe, new string[0]).ExitCode);
            Assert.Equal(64, ProgramRun.Start(Exe, new[] { "--unknown" }).ExitCode);
            Assert.Equal(64, Verify(file, null).ExitCode);
            Assert.Equal(64, Verify(file, string.Join("\n", new string[9].Select(_ => file))).ExitCode);
        }

        [Fact]
        public void UntrustedReferenceGives65() {
            string file = Path.GetTempFileName();
            // An empty temporary file carries no signature, so it fails as the reference with 65
            // and a status of eight uppercase hex digits on standard error.
            var run = Verify(file, file + "\n" + file);
            Assert.Equal(65, run.ExitCode);
            Assert.Matches("^reference_untrusted:status=0x[0-9A-F]{8}$", run.Error.Trim());
        }

        private static ProgramRun Verify(string reference, string candidates) {
            // Null becomes an empty variable rather than leaving the variable unset.
            return ProgramRun.Start(Exe, new[] { "--verify-authenticode" }, new Dictionary<string, string> {
                { "GALRINOR_UPDATE_REFERENCE_PATH", reference ?? "" },
                { "GALRINOR_UPDATE_CANDIDATE_PATHS", candidates ?? "" },
            });
        }
    }
}
