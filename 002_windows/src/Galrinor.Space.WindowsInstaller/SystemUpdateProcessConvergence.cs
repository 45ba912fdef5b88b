/*
 * Drives the owned processes to exit within 30 seconds by re-enumerating on every 250 ms round.
 * Each process gets a graceful request, and a forced one once 10 seconds have passed; connector
 * hosts are forced at once. Unidentifiable processes or ones in another session end the run early
 * with their own codes. All codes come from a final check after the deadline. Every enumerated
 * process is disposed in the same round.
 */
using System;
using System.Collections.Generic;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class SystemUpdateProcessConvergence
    {
        internal const int Closed = 0;
        internal const int TimedOut = 1;
        internal const int IdentityUnknown = 2;
        internal const int ConnectorRestarting = 3;
        internal const int OtherSession = 4;
        internal const int DeadlineMilliseconds = 30000;
        private const int GracefulMilliseconds = 10000;
        private const int PollMilliseconds = 250;

        public static int Run(ISystemUpdateProcessEnvironment environment)
        {
            long start = environment.ElapsedMilliseconds;
            // Keyed by Identity, so each process gets at most one graceful and one forced request
            // across all rounds.
            HashSet<string> attemptedNormal = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> attemptedForce = new HashSet<string>(StringComparer.Ordinal);
            while (environment.ElapsedMilliseconds - start < DeadlineMilliseconds)
            {
                bool unknown;
                ISystemUpdateProcess[] processes = environment.Enumerate(out unknown);
                try
                {
                    if (unknown) { return IdentityUnknown; }
                    foreach (ISystemUpdateProcess process in processes)
                    {
                        if (!process.IsCurrentSession) { return OtherSession; }
                    }
                    if (processes.Length == 0) { return Closed; }
                    foreach (ISystemUpdateProcess process in processes)
                    {
                        // Example: at 12000 ms, an application already asked to close gracefully
                        // is now terminated, once.
                        bool force = process.IsConnector ||
                            environment.ElapsedMilliseconds - start >= GracefulMilliseconds;
                        HashSet<string> attempted = force ? attemptedForce : attemptedNormal;
                        if (attempted.Add(process.Identity)) { process.RequestExit(force); }
                        int remainingMilliseconds = DeadlineMilliseconds -
                            (int)(environment.ElapsedMilliseconds - start);
                        // The per-process waits also respect the deadline, so a round cannot
                        // overrun it.
                        if (remainingMilliseconds <= 0) { break; }
                        process.WaitForExit(Math.Min(PollMilliseconds, remainingMilliseconds));
                    }
                }
                finally
                {
                    foreach (ISystemUpdateProcess process in processes) { process.Dispose(); }
                }
                int sleepMilliseconds = DeadlineMilliseconds - (int)(environment.ElapsedMilliseconds - start);
                if (sleepMilliseconds > 0)
                {
                    environment.Sleep(Math.Min(PollMilliseconds, sleepMilliseconds));
                }
            }
            // After the deadline, ConnectorRestarting means every process still present is a
            // connector host; any remaining application yields TimedOut.
            bool finalUnknown;
            ISystemUpdateProcess[] finalProcesses = environment.Enumerate(out finalUnknown);
            try
            {
                if (finalUnknown) { return IdentityUnknown; }
                foreach (ISystemUpdateProcess process in finalProcesses)
                {
                    if (!process.IsCurrentSession) { return OtherSession; }
                }
                if (finalProcesses.Length == 0) { return Closed; }
                bool connectorRemaining = true;
                foreach (ISystemUpdateProcess process in finalProcesses)
                {
                    connectorRemaining &= process.IsConnector;
                }
                return connectorRemaining ? ConnectorRestarting : TimedOut;
            }
            finally
            {
                foreach (ISystemUpdateProcess process in finalProcesses) { process.Dispose(); }
            }
        }
    }
}
