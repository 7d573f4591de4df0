namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The state of a running workflow or workflow item. One member per state; the other spellings
    /// the server uses for the same state are aliases of it.
    /// </summary>
    public enum WorkFlowItemExecutionStatus
    {
        #region States
        Unknown = 0,
        NotStarted,
        NotRun,
        Queued,
        WaitingForAgent,
        Initializing,
        Initialized,
        Running,
        Paused,
        PausedOnBreakpoint,
        Resuming,
        Halted,
        Blocked,
        BlockedWaitingForOpening,
        Acknowledged,
        Waiting,
        WaitingOnTrigger,
        Ending,
        /// <summary>Finished successfully.</summary>
        Completed,
        Completed_NoExecution,
        CompletedWorkflow,
        /// <summary>Finished with a failure.</summary>
        Failure,
        Error,
        Failed,
        FailedRunning,
        EndFailedToRun,
        Stopped,
        Aborted,
        Cancelled,
        TimedOut,
        Disabled,
        Skipped,
        Manual,
        Retry,
        Idle,
        NotSupported,
        OrphanRunning,
        AgentUnavailable,
        Assistance,
        InfoButtonContinue,
        MaxIterationsReached,
        Warning,
        Brittle,
        Minor,
        Trivial,
        #endregion

        #region Aliases
        Success = Completed,
        EndSuccess = Completed,
        CompletedWithSuccess = Completed,
        Finished = Completed,
        EndFailed = Failure,
        CompletedWithFailure = Failure,
        PAUSED = Paused,
        TIMING_OUT = TimedOut,
        Retrying = Retry
        #endregion
    }
}
