/*
 * Serves the inter-server WCF endpoint by passing every IExecutionServer operation straight to the
 * ExecutionServer of the bridge it was built with, and the three session operations to that
 * bridge's OpenSession, CloseSession and TakeMessages. It keeps no state beyond the bridge
 * reference. The ExecutionServer is read from the bridge on every call, so it has to be set before
 * the endpoint takes traffic. The ServiceBehavior makes one instance serve every call, with calls
 * running in parallel and off any synchronization context, so whatever the forwarded calls reach
 * must cope with concurrent callers. Arguments and results pass through unchanged in both
 * directions.
 */
using System.Collections.Generic;
using System.ServiceModel;

using BelveNex.Constructs.v11;
using BelveNex.Constructs.v11.Licensing;
using BelveNex.Communications.Server;
using BelveNex.Messages.WCF;

namespace BelveNex.CommunicationBridge
{
    /// <summary>
    /// The service object behind WCFCommunicationBridge's endpoint: hands each IExecutionServer
    /// call to the bridge's ExecutionServer and the session operations to the bridge.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, AddressFilterMode = AddressFilterMode.Any, UseSynchronizationContext = false)]
    public class CommunicationBridgeService : ICommunicationBridgeService
    {
        #region Private Fields
        /// <summary>
        /// The only reference this object holds; it is readonly, so every call for the service's
        /// lifetime reaches the same bridge.
        /// </summary>
        private readonly WCFCommunicationBridge m_Bridge;
        #endregion

        #region Public Constructor
        /// <summary>
        /// WCF's default instancing needs a parameterless constructor, so this type has to be
        /// handed to its host as an already built singleton instance.
        /// </summary>
        public CommunicationBridgeService(WCFCommunicationBridge theBridge)
        {
            // There is no null check here, so a null bridge is only noticed when the first
            // operation arrives and dereferences it.
            m_Bridge = theBridge;
        }
        #endregion

        /// <summary>
        /// Read on each access rather than cached, so replacing the bridge's ExecutionServer
        /// affects the next call. While it is null, every forwarding method below throws
        /// NullReferenceException, which WCF turns into a fault for the caller.
        /// </summary>
        private IExecutionServer Server
        {
            get { return m_Bridge.ExecutionServer; }
        }

        #region Management Server Session
        /// <summary>
        /// The returned ID is what the management server must pass to CloseBridgeSessionRequest and
        /// QueryBridgeMessagesRequest.
        /// </summary>
        public string OpenBridgeSessionRequest()
        {
            return m_Bridge.OpenSession();
        }
        public void CloseBridgeSessionRequest(string SessionID)
        {
            m_Bridge.CloseSession(SessionID);
        }
        /// <summary>
        /// Whatever list TakeMessages returns, including an empty one, goes back to the caller as
        /// is.
        /// </summary>
        public List<BridgeMessage> QueryBridgeMessagesRequest(string SessionID)
        {
            return m_Bridge.TakeMessages(SessionID);
        }
        #endregion

        #region IExecutionServer - Agents
        public RenameConstructResponseMessage RenameAgentRequested(AgentConstruct theAgent, string CurrentUserID, string SenderConnectionID)
        {
            return Server.RenameAgentRequested(theAgent, CurrentUserID, SenderConnectionID);
        }
        public void UpgradeAgentRequested(string AgentID, UserConstruct theUser)
        {
            Server.UpgradeAgentRequested(AgentID, theUser);
        }
        #endregion

        #region IExecutionServer - Workflow Control
        /// <summary>
        /// All eight arguments are handed on in the same order. The = null default on Variables
        /// only helps C# code calling this method directly, and the list of strings the server
        /// returns goes back unchanged.
        /// </summary>
        public List<string> StartWorkflowFromGUIRequested(WorkFlowConstruct WorkFlow, Dictionary<string, List<WorkflowBreakpoint>> Breakpoints, List<string> StartingItemIDs, string ReportingConnectionID, bool ResumeFromFailure, string TransactionID, UserConstruct User, Dictionary<string, string> Variables = null)
        {
            return Server.StartWorkflowFromGUIRequested(WorkFlow, Breakpoints, StartingItemIDs, ReportingConnectionID, ResumeFromFailure, TransactionID, User, Variables);
        }
        /// <summary>
        /// None of the control operations below is marked one-way, so the management server waits
        /// until the forwarded call returns even though nothing comes back.
        /// </summary>
        public void StopTaskInstanceRequested(string TaskInstanceID)
        {
            Server.StopTaskInstanceRequested(TaskInstanceID);
        }
        public void StopWorkflowItemInstanceRequested(string WorkflowInstanceID, string WorkflowItemInstanceID)
        {
            Server.StopWorkflowItemInstanceRequested(WorkflowInstanceID, WorkflowItemInstanceID);
        }
        public void StopWorkflowInstanceRequested(string WorkflowInstanceID)
        {
            Server.StopWorkflowInstanceRequested(WorkflowInstanceID);
        }
        public void StopAllWorkflowInstancesRequested()
        {
            Server.StopAllWorkflowInstancesRequested();
        }
        public void PauseWorkflowInstanceRequested(string WorkflowInstanceID)
        {
            Server.PauseWorkflowInstanceRequested(WorkflowInstanceID);
        }
        public void PauseWorkflowItemInstanceRequested(string WorkflowInstanceID, string WorkflowItemInstanceID)
        {
            Server.PauseWorkflowItemInstanceRequested(WorkflowInstanceID, WorkflowItemInstanceID);
        }
        public void ResumeWorkflowInstanceRequested(string WorkflowInstanceID)
        {
            Server.ResumeWorkflowInstanceRequested(WorkflowInstanceID);
        }
        public void ResumeWorkflowItemInstanceRequested(string WorkflowInstanceID, string WorkflowItemInstanceID)
        {
            Server.ResumeWorkflowItemInstanceRequested(WorkflowInstanceID, WorkflowItemInstanceID);
        }
        public void ResumeFailedWorkflowRequested(string WorkflowID)
        {
            Server.ResumeFailedWorkflowRequested(WorkflowID);
        }
        /// <summary>
        /// Step and breakpoint calls use WorkflowItemID, while the stop, pause and resume item
        /// calls use WorkflowItemInstanceID; the IDs are passed on exactly as received.
        /// </summary>
        public void StepWorkflowItemRequested(string WorkflowInstanceID, string WorkflowItemID)
        {
            Server.StepWorkflowItemRequested(WorkflowInstanceID, WorkflowItemID);
        }
        public void AddWorkflowBreakpointRequested(string WorkflowInstanceID, string WorkflowItemID, BreakpointType Type)
        {
            Server.AddWorkflowBreakpointRequested(WorkflowInstanceID, WorkflowItemID, Type);
        }
        public void RemoveWorkflowBreakpointRequested(string WorkflowInstanceID, string WorkflowItemID)
        {
            Server.RemoveWorkflowBreakpointRequested(WorkflowInstanceID, WorkflowItemID);
        }
        #endregion

        #region IExecutionServer - Data Store Administration
        /// <summary>
        /// Both flags are ref, so WCF sends the caller's values in and returns whatever the
        /// execution server leaves in them. The caller reads the two results from its own variables
        /// after the call.
        /// </summary>
        public void QueryDoTablesExist(DataStoreType CurrentDataStoreType, string CurrentConnectionString, ref bool CouldConnectToDatastore, ref bool DoTablesExist)
        {
            Server.QueryDoTablesExist(CurrentDataStoreType, CurrentConnectionString, ref CouldConnectToDatastore, ref DoTablesExist);
        }
        /// <summary>
        /// The current type and connection string come first and the previous pair second. Both
        /// pairs share the same types, so swapping them here would compile and still hand the
        /// server reversed arguments.
        /// </summary>
        public void MigrateFromPreviousToCurrentDataStoreRequested(DataStoreType CurrentDataStoreType, string CurrentConnectionString, DataStoreType PreviousDataStoreType, string PreviousConnectionString)
        {
            Server.MigrateFromPreviousToCurrentDataStoreRequested(CurrentDataStoreType, CurrentConnectionString, PreviousDataStoreType, PreviousConnectionString);
        }
        public bool TestDataStoreConnectionRequested(DataStoreType CurrentDataStoreType, string CurrentConnectionString)
        {
            return Server.TestDataStoreConnectionRequested(CurrentDataStoreType, CurrentConnectionString);
        }
        public void CreateDatabaseTablesRequested(DataStoreType CurrentDataStoreType, string CurrentConnectionString)
        {
            Server.CreateDatabaseTablesRequested(CurrentDataStoreType, CurrentConnectionString);
        }
        #endregion

        #region IExecutionServer - Messages and Licences
        /// <summary>
        /// Goes to the ExecutionServer's method, not the bridge's
        /// SendMessageToSpecificClientRequested of the same name; the ID is passed on under the
        /// parameter name SessionID.
        /// </summary>
        public void SendMessageToSpecificClientRequested(MessageBase Message, string SessionID)
        {
            Server.SendMessageToSpecificClientRequested(Message, SessionID);
        }
        /// <summary>
        /// The licence operations hand request and response message objects through without looking
        /// at them.
        /// </summary>
        public ApplyLicenseKeyResponseMessage ApplyLicenseKeyRequested(ApplyLicenseKeyRequestMessage Request)
        {
            return Server.ApplyLicenseKeyRequested(Request);
        }
        public GetLicenseKeyInfoResponseMessage GetLicenseKeyInfoRequested(GetLicenseKeyInfoRequestMessage Request)
        {
            return Server.GetLicenseKeyInfoRequested(Request);
        }
        public GetTrialLicenseKeyResponseMessage GetTrialLicenseKeyRequested(GetTrialLicenseKeyRequestMessage Request)
        {
            return Server.GetTrialLicenseKeyRequested(Request);
        }
        #endregion

        #region IExecutionServer - Configuration Changes
        /// <summary>
        /// The configuration change notifications return nothing, so the caller only learns that
        /// the server's call finished.
        /// </summary>
        public void WorkflowsModified(List<WorkFlowConstruct> theWorkflows)
        {
            Server.WorkflowsModified(theWorkflows);
        }
        public void AgentPropertiesModified(AgentPropertiesConstruct AgentProperties)
        {
            Server.AgentPropertiesModified(AgentProperties);
        }
        public void ExecutionServerPropertiesModified(ExecutionServerPropertiesConstruct theExecutionServerProperties, ServerPropertiesConstruct theServerProperties)
        {
            Server.ExecutionServerPropertiesModified(theExecutionServerProperties, theServerProperties);
        }
        public void SetSystemTriggersForAllWorkFlowsRequested()
        {
            Server.SetSystemTriggersForAllWorkFlowsRequested();
        }
        public void SendAgentsTriggerAssignmentsRequested()
        {
            Server.SendAgentsTriggerAssignmentsRequested();
        }
        #endregion

        #region IExecutionServer - Queries
        public ExecutionServerPropertiesConstruct GetExecutionServerPropertiesRequested()
        {
            return Server.GetExecutionServerPropertiesRequested();
        }
        public bool RetrieveExecutionServerStatusRequested()
        {
            return Server.RetrieveExecutionServerStatusRequested();
        }
        /// <summary>
        /// Calls the ExecutionServer directly, so an override of
        /// CommunicationBridgeBase.GetConnectedAgentInfoListRequested on the bridge is not used for
        /// calls arriving here.
        /// </summary>
        public List<ConnectionInformation> GetConnectedAgentInfoListRequested()
        {
            return Server.GetConnectedAgentInfoListRequested();
        }
        public ExecutionServerMetrics GetExecutionServerMetricsRequested()
        {
            return Server.GetExecutionServerMetricsRequested();
        }
        public List<AgentMetrics> GetAllAgentMetricsRequested()
        {
            return Server.GetAllAgentMetricsRequested();
        }
        public List<TriggerConstruct> GetTriggersAssignedToAgentRequested(string AgentID)
        {
            return Server.GetTriggersAssignedToAgentRequested(AgentID);
        }
        public List<InstanceConstruct> GetInstancesRunningOnAgentRequested(string AgentID)
        {
            return Server.GetInstancesRunningOnAgentRequested(AgentID);
        }
        /// <summary>
        /// The three running-instance queries share the return type RunningWorkflowItemInstanceInfo
        /// and differ only in which server method they reach.
        /// </summary>
        public List<RunningWorkflowItemInstanceInfo> RunningProcessInstancesRequested()
        {
            return Server.RunningProcessInstancesRequested();
        }
        public List<RunningWorkflowItemInstanceInfo> RunningTaskInstancesRequested()
        {
            return Server.RunningTaskInstancesRequested();
        }
        public List<RunningWorkflowItemInstanceInfo> RunningWorkflowInstancesRequested()
        {
            return Server.RunningWorkflowInstancesRequested();
        }
        #endregion
    }
}
