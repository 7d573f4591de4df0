namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// What happens to a workflow or task that cannot start because of its priority settings.
    /// </summary>
    public enum PriorityAction
    {
        Abort = 0,
        HoldAndRetry,
        Enqueue,
        HoldAndStopRunningInstancesThenStart,
        StopAllRunningInstancesThenStart,
        StopInstanceThenStart,
        WaitForever,
        AbortTask,
        AbortTaskAfterTimeOut
    }

    /// <summary>
    /// How many instances of a workflow may run; the valid settings are 1 to 3.
    /// </summary>
    public enum CountLimitationType
    {
        None = 0,
        Unlimited = 1,
        AnyActiveInstance = 2,
        SameActiveInstance = 3
    }

    public enum WorkflowFailureAction
    {
        Continue = 0,
        Stop = 1
    }

    public enum TaskFailureAction
    {
        Alert = 0,
        Ignore,
        Interrupt
    }

    /// <summary>
    /// What the engine does when a workflow item fails.
    /// </summary>
    public enum OnErrorActions
    {
        IGNORE_TASK = 0,
        BEFORERETRY_TASK,
        STOP_TASK,
        KILL_TASK,
        STOP_WORKFLOW
    }

    /// <summary>
    /// When an item run on a subset of an agent group counts as failed.
    /// </summary>
    public enum SubsetErrorCauses
    {
        SubsetHasErrors = 0,
        SubsetErrorsCount,
        SubsetErrorsPercentage,
        SubsetAlwaysSucceeds
    }
}
