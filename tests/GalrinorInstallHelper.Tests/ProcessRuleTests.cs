/*
 * Tests the stop and convergence rules with fake processes and a fake environment, so each outcome
 * depends only on what the fakes report. Local stop closes the application and kills the
 * connector. System convergence first asks and then forces while a virtual clock advances. An NSIS
 * update state must match its own attempt before it is completed. Every fake records what was
 * requested of it, so the order of requests can be asserted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Galrinor.Space.WindowsInstaller;
using Galrinor.Space.WindowsLauncher;
using Xunit;

namespace Galrinor.Tests {
    public class ProcessRuleTests {
        /// <summary>
        /// Fake process for the local stop. Kill always marks it exited, but CloseMainWindow marks
        /// it exited only when ExitsOnClose is set. WaitForExit returns true in that case and
        /// otherwise throws a Win32Exception, so a process that ignores the close request also
        /// fails the wait.
        /// </summary>
        private sealed class StopTarget : IApplicationStopProcess {
            public int Id { get; set; }
            /// <summary>
            /// No start time is reported for any of these fakes.
            /// </summary>
            public long? StartedAtUtcTicks { get { return null; } }
            public bool IsConnector { get; set; }
            public bool HasExited { get; set; }
            public bool ExitsOnClose;
            public List<string> Requests = new List<string>();
            public void Kill() { Requests.Add("kill"); HasExited = true; }
            public bool CloseMainWindow() { Requests.Add("close"); HasExited = ExitsOnClose; return true; }
            public bool WaitForExit(int milliseconds) { if (ExitsOnClose) return true; throw new Win32Exception(5); }
        }

        [Fact]
        public void StopClosesTheApplicationKillsTheConnectorAndReportsWhatIsLeft() {
            var application = new StopTarget { Id = 1, ExitsOnClose = true };
            var connector = new StopTarget { Id = 2, IsConnector = true };
            // The application is only asked to close and the connector is only killed; neither one
            // gets the other request.
            Assert.Equal(0, ApplicationProcessStop.Run(new IApplicationStopProcess[] { application, connector }, false, () => 0));
            Assert.Equal(new[] { "close" }, application.Requests);
            Assert.Equal(new[] { "kill" }, connector.Requests);
            // A plain process that ignores the close request, and whose wait throws, makes the
            // stop return Incomplete rather than an exception.
            var stubborn = new StopTarget { Id = 3 };
            Assert.Equal(ApplicationProcessStop.Incomplete, ApplicationProcessStop.Run(new IApplicationStopProcess[] { stubborn }, false, () => 0));
        }

        /// <summary>
        /// Each request adds its force flag to a list shared by the test, so the list false, true
        /// means one polite request followed by one forced request.
        /// </summary>
        private sealed class SystemTarget : ISystemUpdateProcess {
            public string Identity { get; set; }
            public bool IsCurrentSession { get; set; }
            public bool IsConnector { get; set; }
            public List<bool> Requests;
            public void RequestExit(bool force) { Requests.Add(force); }
            public void WaitForExit(int milliseconds) { }
            public void Dispose() { }
        }

        /// <summary>
        /// Virtual clock: Sleep only adds to ElapsedMilliseconds, and the process list is computed
        /// from that elapsed time. This lets tests decide when processes vanish without real
        /// waiting. The unknown flag is always false.
        /// </summary>
        private sealed class SystemEnvironment : ISystemUpdateProcessEnvironment {
            public Func<long, ISystemUpdateProcess[]> Processes;
            public long ElapsedMilliseconds { get; private set; }
            public ISystemUpdateProcess[] Enumerate(out bool unknown) { unknown = false; return Processes(ElapsedMilliseconds); }
            public void Sleep(int milliseconds) { ElapsedMilliseconds += milliseconds; }
        }

        [Fact]
        public void SystemConvergenceAsksFirstThenForcesAndNamesWhatRemains() {
            var requests = new List<bool>();
            // The app stays listed until 12000 simulated milliseconds have passed. Within that
            // time the convergence sends one polite exit request and then one forced request,
            // before it sees an empty list and reports Closed.
            var closing = new SystemEnvironment { Processes = now => now < 12000
                ? new ISystemUpdateProcess[] { new SystemTarget { Identity = "app", IsCurrentSession = true, Requests = requests } }
                : new ISystemUpdateProcess[0] };
            Assert.Equal(SystemUpdateProcessConvergence.Closed, SystemUpdateProcessConvergence.Run(closing));
            Assert.Equal(new[] { false, true }, requests);
            // A connector in this session that never leaves ends as ConnectorRestarting. A process
            // outside the current session ends as OtherSession.
            var connector = new SystemEnvironment { Processes = now => new ISystemUpdateProcess[] { new SystemTarget { Identity = "c", IsCurrentSession = true, IsConnector = true, Requests = requests } } };
            Assert.Equal(SystemUpdateProcessConvergence.ConnectorRestarting, SystemUpdateProcessConvergence.Run(connector));
            var otherSession = new SystemEnvironment { Processes = now => new ISystemUpdateProcess[] { new SystemTarget { Identity = "o", Requests = requests } } };
            Assert.Equal(SystemUpdateProcessConvergence.OtherSession, SystemUpdateProcessConvergence.Run(otherSession));
        }

        [Fact]
        public void SystemNsisResultMatchesOnlyItsOwnAttempt() {
            // The state of one NSIS update attempt is compared with itself, and adding a single
            // releaseId key is enough for Matches to reject it.
            var state = new Dictionary<string, string> { { "applyMode", "nsis" }, { "installDir", "/opt/galrinor" }, { "targetVersion", "1.4.0" },
                { "applyStartedAt", "2026-12-01T08:00:00.0000000Z" }, { "systemNsisUpdate", "1" }, { "status", "applying" } };
            Assert.True(WindowsSystemNsisUpdate.Matches(state, state));
            var later = new Dictionary<string, string>(state) { { "releaseId", "r2" } };
            Assert.False(WindowsSystemNsisUpdate.Matches(state, later));
            // Complete maps the result: repair-required keeps that status and points appExecutable
            // at RepairExecutable, and cancelled returns to idle. An unknown result such as done
            // throws InvalidDataException.
            var failed = WindowsSystemNsisUpdate.Complete(state, "repair-required");
            Assert.Equal("repair-required", failed["status"]);
            Assert.Equal(WindowsSystemNsisUpdate.RepairExecutable, failed["appExecutable"]);
            Assert.Equal("idle", WindowsSystemNsisUpdate.Complete(state, "cancelled")["status"]);
            Assert.Throws<InvalidDataException>(() => WindowsSystemNsisUpdate.Complete(state, "done"));
        }
    }
}
