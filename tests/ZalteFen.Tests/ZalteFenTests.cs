using System.Collections.Generic;
using Xunit;

namespace Galrinor.Tests {
    public class ZalteFenTests {
        [Theory]
        [InlineData("")]
        [InlineData("Local\\GalrinorPlugin-not-a-guid")]
        public void MissingOrMalformedJobNameStopsBeforeAnythingStarts(string name) {
            var run = ProgramRun.Start("ZalteFen.exe", new string[0], new Dictionary<string, string> { { "GALRINOR_DESKTOP_JOB", name } });
            Assert.Equal(1, run.ExitCode);
            Assert.DoesNotContain("armed", run.Output);
        }
    }
}
