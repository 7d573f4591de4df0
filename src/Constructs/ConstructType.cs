namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The kind of a construct or workflow item. One member per kind; the other spellings the server
    /// uses for the same kind are aliases of it. A condition run on an agent is a trigger construct,
    /// so CONDITION and ConditionImplementation are Trigger; Condition is the inline expression the
    /// server evaluates itself. The wait (join) item is also spelled WaitFor, WaitConstruct and ENDTASK.
    /// </summary>
    public enum ConstructType
    {
        #region Kinds
        UNDEFINED = 0,
        Agent,
        AgentGroup,
        Task,
        Process,
        Trigger,
        Workflow,
        Condition,
        Wait,
        Start,
        Group,
        BEGINLOOP,
        LogoutBelvenexSession,
        FolderConstruct,
        User,
        UserGroup,
        UserGroupsList,
        ConstructExecutionEvent,
        ConstructNewInstance,
        ConstructCompositeTrigger,
        WorkflowProperties,
        WorkflowItemProperties,
        AgentPropertiesConstruct,
        TaskPropertiesConstruct,
        #endregion

        #region Aliases
        AgentConstruct = Agent,
        ConstructAgent = Agent,
        ConstructAgentGroup = AgentGroup,
        TASK = Task,
        TaskConstruct = Task,
        ConstructTask = Task,
        ProcessConstruct = Process,
        TRIGGER = Trigger,
        TriggerConstruct = Trigger,
        ConstructTrigger = Trigger,
        CONDITION = Trigger,
        ConditionImplementation = Trigger,
        WorkFlow = Workflow,
        WORKFLOW = Workflow,
        WorkflowConstruct = Workflow,
        ConstructWorkFlow = Workflow,
        /// <summary>The engine's name for an embedded workflow item.</summary>
        Action = Workflow,
        WaitFor = Wait,
        WaitConstruct = Wait,
        ENDTASK = Wait,
        BEGIN = Start,
        ConstructFolder = FolderConstruct,
        ConstructUser = User,
        ConstructUserGroup = UserGroup,
        WorkflowPropertiesConstruct = WorkflowProperties,
        WorkflowItemPropertiesConstruct = WorkflowItemProperties
        #endregion
    }
}
