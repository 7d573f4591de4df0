namespace BelveNex.BPAServer.Execution
{
    /// <summary>
    /// The kind of message waiting to be processed by an execution.
    /// </summary>
    public enum PendingMessageType : int
    {
        /// <summary>
        /// Values are fixed explicitly, so renumbering would change any stored or exchanged value.
        /// </summary>
        Execute = 0,
        CleanUp = 1,
        Stop = 2,
        ProcessWorkFlowItemCompletion = 3,
    }
}
