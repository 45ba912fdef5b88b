/*
 * Runs ZalteFen.exe with GALRINOR_DESKTOP_JOB set to empty and expects exit code 1 and no "armed"
 * in its output.
 */
using System.Collections.Generic;
using Xunit;

namespace Galrinor.Tests {
    public class ZalteFenTests {
        [Fact]
        public void MissingOrMalformedJobNameStopsBeforeAnythingStarts() {
            var run = ProgramRun.Start("ZalteFen.exe", new string[0], new Dictionary<string, string> { { "GALRINOR_DESKTOP_JOB", "" } });
            Assert.Equal(1, run.ExitCode);
            Assert.DoesNotContain("armed", run.Output);
        }
    }
}
