/*
 * Declares, as a WCF service contract, every operation the management side can invoke on the
 * execution server, grouped into agents, workflow control, data store administration, messages and
 * licences, configuration changes and queries. CommunicationBridgeService implements it through
 * ICommunicationBridgeService by forwarding each call to the execution server. No operation sets
 * IsOneWay, so every call, void ones included, is request-reply and holds the caller until the
 * implementation returns. The contract namespace and each method name form the wire actions, so
 * renaming either breaks callers built against the old contract.
 */
using System.Collections.Generic;
using System.ServiceModel;

using BelveNex.Constructs.v11;
using BelveNex.Constructs.v11.Licensing;
using BelveNex.Messages.WCF;

namespace BelveNex.Communications.Server
{
    /// <summary>
    /// What the management server asks of the execution server through the communication bridge
    /// (ExecutionServer's "CommBridge Callbacks" and "Events CommBridge from Management Server").
    /// WCFCommunicationBridge serves it on the inter-server port and hands each call to the
    /// bridge's ExecutionServer.
    /// </summary>
    [ServiceContract(Namespace = "http://www.contracts.example")]
    public interface IExecutionServer
    {
        #region Agents
        /// <summary>
        /// WCF needs every operation name in a contract to be unique, so none of these methods can
        /// be overloaded unless the overload is given its own Name.
        /// </summary>
        [OperationContract]
        RenameConstructResponseMessage RenameAgentRequested(AgentConstruct theAgent, string CurrentUserID, string SenderConnectionID);
        [OperationContract]
        void UpgradeAgentRequested(string AgentID, UserConstruct theUser);
        #endregion

        #region Workflow Control
        /// <summary>
        /// The = null default on Variables is not part of the wire contract; only C# callers
        /// compiled against this interface see it.
        /// </summary>
        [OperationContract]
        List<string> StartWorkflowFromGUIRequested(WorkFlowConstruct WorkFlow, Dictionary<string, List<WorkflowBreakpoint>> Breakpoints, List<string> StartingItemIDs, string ReportingConnectionID, bool ResumeFromFailure, string TransactionID, UserConstruct User, Dictionary<string, string> Variables = null);
        [OperationContract]
        void StopTaskInstanceRequested(string TaskInstanceID);
        [OperationContract]
        void StopWorkflowItemInstanceRequested(string WorkflowInstanceID, string WorkflowItemInstanceID);
        [OperationContract]
        void StopWorkflowInstanceRequested(string WorkflowInstanceID);
        [OperationContract]
        void StopAllWorkflowInstancesRequested();
        [OperationContract]
        void PauseWorkflowInstanceRequested(string WorkflowInstanceID);
        [OperationContract]
        void PauseWorkflowItemInstanceRequested(string WorkflowInstanceID, string WorkflowItemInstanceID);
        [OperationContract]
        void ResumeWorkflowInstanceRequested(string WorkflowInstanceID);
        [OperationContract]
        void ResumeWorkflowItemInstanceRequested(string WorkflowInstanceID, string WorkflowItemInstanceID);
        [OperationContract]
        void ResumeFailedWorkflowRequested(string WorkflowID);
        [OperationContract]
        void StepWorkflowItemRequested(string WorkflowInstanceID, string WorkflowItemID);
        [OperationContract]
        void AddWorkflowBreakpointRequested(string WorkflowInstanceID, string WorkflowItemID, BreakpointType Type);
        [OperationContract]
        void RemoveWorkflowBreakpointRequested(string WorkflowInstanceID, string WorkflowItemID);
        #endregion

        #region Data Store Administration
        /// <summary>
        /// The two ref booleans travel both ways in the message, so the implementation reports its
        /// results by setting them rather than by a return value.
        /// </summary>
        [OperationContract]
        void QueryDoTablesExist(DataStoreType CurrentDataStoreType, string CurrentConnectionString, ref bool CouldConnectToDatastore, ref bool DoTablesExist);
        [OperationContract]
        void MigrateFromPreviousToCurrentDataStoreRequested(DataStoreType CurrentDataStoreType, string CurrentConnectionString, DataStoreType PreviousDataStoreType, string PreviousConnectionString);
        [OperationContract]
        bool TestDataStoreConnectionRequested(DataStoreType CurrentDataStoreType, string CurrentConnectionString);
        [OperationContract]
        void CreateDatabaseTablesRequested(DataStoreType CurrentDataStoreType, string CurrentConnectionString);
        #endregion

        #region Messages and Licences
        /// <summary>
        /// The target is named by a string called SessionID here, while CommunicationBridgeBase's
        /// method of the same name calls its parameter ConnectionID.
        /// </summary>
        [OperationContract]
        void SendMessageToSpecificClientRequested(MessageBase Message, string SessionID);
        /// <summary>
        /// Each licence operation takes one request message and returns its own response type, so
        /// fields can be added to those messages without changing these signatures.
        /// </summary>
        [OperationContract]
        ApplyLicenseKeyResponseMessage ApplyLicenseKeyRequested(ApplyLicenseKeyRequestMessage Request);
        [OperationContract]
        GetLicenseKeyInfoResponseMessage GetLicenseKeyInfoRequested(GetLicenseKeyInfoRequestMessage Request);
        [OperationContract]
        GetTrialLicenseKeyResponseMessage GetTrialLicenseKeyRequested(GetTrialLicenseKeyRequestMessage Request);
        #endregion

        #region Configuration Changes
        /// <summary>
        /// Takes the whole list of workflows in a single call.
        /// </summary>
        [OperationContract]
        void WorkflowsModified(List<WorkFlowConstruct> theWorkflows);
        [OperationContract]
        void AgentPropertiesModified(AgentPropertiesConstruct AgentProperties);
        [OperationContract]
        void ExecutionServerPropertiesModified(ExecutionServerPropertiesConstruct theExecutionServerProperties, ServerPropertiesConstruct theServerProperties);
        [OperationContract]
        void SetSystemTriggersForAllWorkFlowsRequested();
        [OperationContract]
        void SendAgentsTriggerAssignmentsRequested();
        #endregion

        #region Queries
        /// <summary>
        /// The queries take no arguments except the agent ID of the two per-agent calls, and the
        /// caller receives their results as serialized copies.
        /// </summary>
        [OperationContract]
        ExecutionServerPropertiesConstruct GetExecutionServerPropertiesRequested();
        [OperationContract]
        bool RetrieveExecutionServerStatusRequested();
        [OperationContract]
        List<ConnectionInformation> GetConnectedAgentInfoListRequested();
        [OperationContract]
        ExecutionServerMetrics GetExecutionServerMetricsRequested();
        [OperationContract]
        List<AgentMetrics> GetAllAgentMetricsRequested();
        [OperationContract]
        List<TriggerConstruct> GetTriggersAssignedToAgentRequested(string AgentID);
        [OperationContract]
        List<InstanceConstruct> GetInstancesRunningOnAgentRequested(string AgentID);
        [OperationContract]
        List<RunningWorkflowItemInstanceInfo> RunningProcessInstancesRequested();
        [OperationContract]
        List<RunningWorkflowItemInstanceInfo> RunningTaskInstancesRequested();
        [OperationContract]
        List<RunningWorkflowItemInstanceInfo> RunningWorkflowInstancesRequested();
        #endregion
    }
}
