namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// What happened when the server tried to start a workflow item's construct, or why it could not.
    /// One member per outcome; the other spellings the server uses are aliases of it.
    /// </summary>
    public enum ConstructExecutionResult
    {
        #region Outcomes
        /// <summary>Not started: the reasons are in the item instance's potential errors.</summary>
        Undefined = 0,
        Success,
        Started,
        Disabled,
        ItemUnbuilt,
        Empty,
        Excluded,
        Restricted,
        AgentNotFound,
        AgentNotConnected,
        AgentDisabled,
        AgentExcluded,
        AgentFailed,
        AgentIncorrectType,
        AgentIncorrectTypeForProcess,
        #endregion

        #region Aliases
        Unknown = Undefined,
        NotFound = ItemUnbuilt,
        NoItems = Empty,
        AgentStagingProblem = Restricted,
        AgentDoesNotExist = AgentNotFound,
        AgentOffline = AgentNotConnected,
        AgentNoLongerConnected = AgentNotConnected,
        ProcessAgentCannotRunTask = AgentIncorrectType,
        ProcessAgentCannotRunCondition = AgentIncorrectType,
        TaskCannotRunOnProcessAgent = AgentIncorrectTypeForProcess
        #endregion
    }
}
