namespace Galrinor.Space.WindowsLauncher {
    // Waiting, NoChange and NoCandidate are one value: the window keeps polling on it and the
    // diagnostics record no result for it.
    internal enum UpdatePollResult {
        NoChange = 0,
        Waiting = NoChange,
        NoCandidate = NoChange,
        /// <summary>
        /// CandidateStarted keeps the window polling, just like NoChange.
        /// </summary>
        CandidateStarted,
        Completed,
        Cancelled,
        RolledBack,
        Failed
    }

    internal enum PersistedCandidateProcessStatus {
        Missing = 0,
        AliveVerified,
        AliveUnverified,
        IdentityUnknown
    }

    internal enum PersistedCandidateTerminationResult {
        Failed = 0,
        Stopped,
        StillRunning,
        StateChanged
    }
}
