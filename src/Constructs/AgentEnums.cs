namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The kind of an agent. Agents the server registers are Normal (also spelled TaskAgent and
    /// BPA_Agent); a process agent is also spelled CompositeAgent.
    /// </summary>
    public enum AgentType
    {
        Normal = 0,
        ProcessAgent,
        Service,
        Device,
        VDI,

        TaskAgent = Normal,
        BPA_Agent = Normal,
        CompositeAgent = ProcessAgent
    }

    public enum AgentCreationResult
    {
        Unknown = 0,
        Success,
        NameInUse,
        IDInUse,
        InsufficientPermissions,

        AgentIDExists = IDInUse,
        AccessDenied = InsufficientPermissions
    }

    public enum AgentEventType
    {
        Connected = 0,
        Disconnected,
        Licensed,
        SoftwareUpdate,
        UpgradeRequest,
        UpgradeTimeout
    }

    public enum AgentUpgradePriority
    {
        Normal = 0,
        Immediate
    }

    /// <summary>
    /// Where an agent stands in a software upgrade.
    /// </summary>
    public enum AgentUpgradeStep
    {
        None = 0,
        WaitingToFinishReinstall,
        ReinstallTimedOut,
        Upgraded
    }

    /// <summary>
    /// How a workflow item assigned to an agent group picks its agents. The engine spells the same
    /// choices two ways: AllAgents/All, RandomAgent/Random, FirstAvailableAgent/Subset (one agent
    /// after another until one succeeds), CompositeAgent/PolicySubset (the agents whose condition
    /// succeeds) and AgentThatIsMostAvailable/Automatic.
    /// </summary>
    public enum AgentDistributionTypes
    {
        AllAgents = 0,
        FirstAvailableAgent,
        RoundRobin,
        RandomAgent,
        CompositeAgent,
        AgentThatIsMostAvailable,

        All = AllAgents,
        Subset = FirstAvailableAgent,
        Random = RandomAgent,
        PolicySubset = CompositeAgent,
        Automatic = AgentThatIsMostAvailable
    }
}
