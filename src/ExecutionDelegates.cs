/*
 * Declares the delegate signatures for agent queries, construct queries and workflow item instance
 * events in server execution. Each query delegate takes an ID, a type or no arguments, and returns
 * its answer directly.
 */
using BelveNex.Constructs.v11;
using System.Collections.Generic;

namespace BelveNex.BPAServer.Execution
{
    //Agent queries...
    public delegate string OnGetAgentSessionIDEvent(string VirtualAgentID);
    public delegate int OnGetAgentUtilizationEvent(string VirtualAgentID);
    public delegate bool OnIsAgentEnabledEvent(string VirtualAgentID);
    public delegate bool OnIsAgentOnlineEvent(string VirtualAgentID);
    public delegate bool OnIsAgentSystemDefinedEvent(string VirtualAgentID);
    public delegate List<string> OnMapAgentGroupIDToAgentIDsEvent(string AgentGroupID);

    //Construct queries...
    public delegate AutomationConstruct OnGetConstructEvent(string ConstructID, ConstructType ConstructType);
    /// <summary>
    /// Takes no arguments, unlike the other construct queries, which take an ID or a type.
    /// </summary>
    public delegate ServerPropertiesConstruct OnGetServerPropertiesConstructEvent();
    public delegate TriggerConstruct OnGetTriggerConstructEvent(string TriggerConstructID);
    public delegate bool OnIsTriggerTypeLicensedEvent(TriggerType theTriggerType);

    //Workflow item instance events...
    public delegate ConstructExecutionResult OnWorkflowItemInstanceStartedEvent(RunningWorkFlowInstance WorkflowInstance, RunningWorkFlowItemInstance WorkflowItemInstance, string PhysicalAgentID);
    public delegate void OnWorkflowItemInstanceStatusChangedEvent(RunningWorkFlowInstance Instance, RunningWorkFlowItemInstance WorkFlowItemInstance, WorkFlowItemExecutionStatus OldStatus);

    /// <summary>
    /// Takes an untyped object array, so callers and handlers must agree on the order and types of
    /// its elements.
    /// </summary>
    public delegate void PostWorkflowItemInstanceResultDelegate(object[] Parameters);
}
