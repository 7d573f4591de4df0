namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The state of a task or process instance as an agent reports it.
    /// </summary>
    public enum InstanceStatus
    {
        NA = 0,
        Starting,
        Queued,
        Running,
        Paused,
        StepPaused,
        Stopping,
        Failed
    }

    public enum TaskInstanceState
    {
        Ready = 0,
        Queued,
        Running
    }

    public enum ProcessInstanceState
    {
        Ready = 0,
        Running
    }

    /// <summary>
    /// How a task or process run on an agent ended. ABORTED, STOPPED are the process spellings of
    /// Aborted, Stopped; COMPLETED is a finished process, OK an accepted or finished task.
    /// </summary>
    public enum RunTaskResult_t
    {
        Unknown = 0,
        OK,
        COMPLETED,
        Failed,
        Aborted,
        Stopped,
        CommFailure,

        ABORTED = Aborted,
        STOPPED = Stopped
    }

    /// <summary>
    /// An agent's answer to a request to run a task or process. The task and process replies spell
    /// the same answers two ways; those are aliases.
    /// </summary>
    public enum RunTaskRequestResult_t
    {
        OK = 0,
        Queued,
        TaskEmpty,
        TaskFileNotFound,
        CannotVerifyProcessID,
        AgentIsRunningTheMaximumAllowedTasks,
        PriorityAborted,
        WorkstationLocked,
        WorkstationLoggedOff,
        CantUnlock,
        CantLogOn,
        NoAMEM,

        FileNotFound = TaskFileNotFound,
        ID_Error = CannotVerifyProcessID,
        PriorityAbort = PriorityAborted,
        Unlock_Error = CantUnlock,
        LogOn_Error = CantLogOn,
        AMEM_Offline = NoAMEM
    }
}
