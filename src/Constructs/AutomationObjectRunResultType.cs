namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The result an automation object (task, process, condition, workflow or workflow item) finished
    /// or stopped with. One member per outcome; the other spellings the server uses for the same
    /// outcome are aliases of it.
    /// </summary>
    public enum AutomationObjectRunResultType
    {
        #region Outcomes
        None = 0,
        Success,
        Failure,
        Error,
        Stopped,
        TimedOut,
        Aborted,
        /// <summary>The object never ran: it failed to start, or could not be run at all.</summary>
        FAILED_TO_START,
        Unknown,
        /// <summary>No result reported yet (an agent group or wait-list slot still open).</summary>
        Undefined,
        Running,
        Queued,
        Queueing,
        Paused,
        Resuming,
        Stopping,
        Canceled,
        Continued,
        ConditionTrue,
        Breakpoint,
        AgentDisconnected,
        Warning,
        Brittle,
        Minor,
        Trivial,
        Skipped,
        NotDetermined,
        WaitingOnTrigger,
        WorkflowEnd,
        MaxIterationsReached,
        END_TASK,
        END_TASK_EARLY,
        END_TASK_INDICATE_FAILURE,
        ENDWORKFLOW_BREAKLOOP,
        ErrorCodeUnknown,
        ErrorCodeException,
        ErrorCodeNonProductionExpiredMessage,
        ErrorCodeTimeout,
        ErrorCodeStopped,
        ErrorCodeIdle,
        ErrorCodeShutDown,
        #endregion

        #region Aliases
        Successful = Success,
        Succeeded = Success,
        DONE = Success,
        Completed = Success,
        SuccessContinue = Success,
        FAILED = Failure,
        Exception = Failure,
        STOPPED = Stopped,
        Stop = Stopped,
        TIMEDOUT = TimedOut,
        Timeout = TimedOut,
        ABORTED = Aborted,
        Abort = Aborted,
        /// <summary>
        /// A start failure that TaskManager.ResolveDidNotRunStatus does not resolve to Success:
        /// the workflow takes it as a failure (failure links, retry, FailWorkflow).
        /// </summary>
        DidNotRun = Failure,
        NotRun = FAILED_TO_START,
        Unrunnable = FAILED_TO_START,
        UNKNOWN = Undefined,
        Ready = Undefined
        #endregion
    }
}
