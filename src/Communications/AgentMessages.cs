/*
 * Defines the message types that pass between agents, consoles and the execution server, each a
 * MessageBase subclass made only of public auto-properties with no behaviour. Requests and
 * responses come in named pairs, and the many empty response classes carry nothing beyond
 * MessageBase's own fields, so they act only as acknowledgements. The server-to-agent requests are
 * not sent directly: BPAExecutionServerWCFServer queues them in the agent's session until the
 * agent polls, and the agent's answers come back through separate response operations. List
 * properties start as empty lists, so a message built in code never begins with a null list.
 */
using System.Collections.Generic;

using BelveNex.Constructs.v11;
using BelveNex.Constructs.v11.Licensing;
using BelveNex.Messages.WCF;

namespace BelveNex.Communications.Server
{
    #region Session
    /// <summary>
    /// BPAExecutionServerWCFServer.OpenSessionRequest copies ClientType, ClientVersion and Username
    /// into the new session before the implementor sees the request. Password and the other fields
    /// are not copied there.
    /// </summary>
    public class OpenSessionRequestMessage : MessageBase
    {
        public ClientType ClientType { get; set; }
        public string ClientName { get; set; }
        public string ClientID { get; set; }
        public string ClientVersion { get; set; }
        public bool AttemptRegistration { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// ConnectionID is overwritten with the new session's ID only when AuthenticationResultCode is
    /// Succeeded. With any other code, no session is stored for the client.
    /// </summary>
    public class OpenSessionResponseMessage : MessageBase
    {
        public string AgentID { get; set; }
        public string AgentName { get; set; }
        public AuthenticationResult AuthenticationResultCode { get; set; }
        public AuthenticatingAuthority Authority { get; set; }
        public int Version { get; set; }
        public bool ResponseResult { get; set; }
        public string ResponseErrorText { get; set; }
    }

    /// <summary>
    /// Sent after a session is open. Its ConnectionID must be the ID from
    /// OpenSessionResponseMessage, or the WCF server faults before the implementor sees it.
    /// </summary>
    public class AuthenticateRequestMessage : MessageBase
    {
        public ClientType ClientType { get; set; }
        public string ClientName { get; set; }
        public string ClientID { get; set; }
        public string ClientVersion { get; set; }
        public bool AttemptRegistration { get; set; }
        public string OSUser { get; set; }
        /// <summary>
        /// The client's UTC offset is split into whole hours and minutes, so an offset of UTC+05:30
        /// is sent as 5 and 30, with DST as a separate flag.
        /// </summary>
        public int UTCHourOffset { get; set; }
        public int UTCMinuteOffset { get; set; }
        public bool DST { get; set; }
    }

    public class AuthenticateResponseMessage : MessageBase
    {
        public string AgentID { get; set; }
        public string AgentName { get; set; }
        public AgentPropertiesConstruct AgentProperties { get; set; }
        public LicenseKeyInfo LicenseKeyInfo { get; set; }
        public AuthenticationResult AuthenticationResultCode { get; set; }
        public AuthenticatingAuthority Authority { get; set; }
        public int Version { get; set; }
        public bool ResponseResult { get; set; }
        public string ResponseErrorText { get; set; }
    }
    #endregion

    #region Agent To Server
    public class NotifyOfTriggerFiringRequestMessage : MessageBase
    {
        public string AgentID { get; set; }
        public string TriggerID { get; set; }
        public string InstanceID { get; set; }
        public ConditionalObjectRunResult Result { get; set; }
        public string ResultText { get; set; }
        public string[] TriggerParameters { get; set; }
    }

    public class NotifyOfTriggerFiringResponseMessage : MessageBase
    {
    }

    /// <summary>
    /// Task and process completions share RunTaskResult_t. The process form returns its Output as
    /// one string, where the task form returns VariableData.
    /// </summary>
    public class NotifyOfTaskRunCompletedRequestMessage : MessageBase
    {
        public string InstanceID { get; set; }
        public RunTaskResult_t Result { get; set; }
        public string ErrorText { get; set; }
        public VariableListDataConstruct VariableData { get; set; }
    }

    public class NotifyOfTaskRunCompletedResponseMessage : MessageBase
    {
    }

    public class NotifyOfProcessRunCompletedRequestMessage : MessageBase
    {
        public string InstanceID { get; set; }
        public RunTaskResult_t Result { get; set; }
        public string ErrorText { get; set; }
        public string Output { get; set; }
    }

    public class NotifyOfProcessRunCompletedResponseMessage : MessageBase
    {
    }

    public class UpdateInstanceStatusRequestMessage : MessageBase
    {
        public string InstanceID { get; set; }
        public InstanceStatus Status { get; set; }
    }

    public class UpdateInstanceStatusResponseMessage : MessageBase
    {
    }

    public class NotifyOfStepLoggingEventRequestMessage : MessageBase
    {
        /// <summary>
        /// Starts as an empty list, so a sender can add step instances without creating it first.
        /// </summary>
        public List<InstanceConstruct> StepInstances { get; set; } = new List<InstanceConstruct>();
    }

    public class NotifyOfStepLoggingEventResponseMessage : MessageBase
    {
    }

    public class NotifyOfMetricsReportedResponseMessage : MessageBase
    {
    }

    /// <summary>
    /// Has no fields of its own: the server finds the polling agent's session from MessageBase's
    /// ConnectionID, and QueryAgentMessagesRequest takes this same type.
    /// </summary>
    public class QueryAgentMessageQueueRequestMessage : MessageBase
    {
    }

    /// <summary>
    /// Holds one typed list for each of five queued message kinds only. Other queued kinds, such as
    /// the task requests, have no list here, while QueryAgentMessagesResponseMessage carries any
    /// kind in its one MessageBase list.
    /// </summary>
    public class QueryAgentMessageQueueResponseMessage : MessageBase
    {
        public List<RunProcessOnAgentRequestMessage> RunProcessOnAgentRequestMessages { get; set; } = new List<RunProcessOnAgentRequestMessage>();
        public List<StopProcessOnAgentRequestMessage> StopProcessOnAgentRequestMessages { get; set; } = new List<StopProcessOnAgentRequestMessage>();
        public List<ActivateLicenseRequestMessage> ActivateLicenseRequestMessages { get; set; } = new List<ActivateLicenseRequestMessage>();
        public List<GetActivationDataRequestMessage> GetActivationDataRequestMessages { get; set; } = new List<GetActivationDataRequestMessage>();
        public List<NotifyOfLicenseChangedRequestMessage> NotifyOfLicenseChangedRequestMessages { get; set; } = new List<NotifyOfLicenseChangedRequestMessage>();
    }

    public class QueryAgentMessagesResponseMessage : MessageBase
    {
        public List<MessageBase> Messages { get; set; } = new List<MessageBase>();
    }
    #endregion

    #region Server To Agent (queued) and the agent's answers
    /// <summary>
    /// InstanceID identifies the run; the agent's RunTaskOnAgentResponseMessage and
    /// NotifyOfTaskRunCompletedRequestMessage carry an InstanceID field as well.
    /// </summary>
    public class RunTaskOnAgentRequestMessage : MessageBase
    {
        public string TaskID { get; set; }
        public string Name { get; set; }
        public string TaskAML { get; set; }
        public string InstanceID { get; set; }
        public VariableListDataConstruct VariableData { get; set; }
        public TaskPropertiesConstruct TaskProperties { get; set; }
        public AgentPropertiesConstruct AgentProperties { get; set; }
    }

    public class RunTaskOnAgentResponseMessage : MessageBase
    {
        public string InstanceID { get; set; }
        public RunTaskRequestResult_t Result { get; set; }
    }

    public class StopTaskOnAgentRequestMessage : MessageBase
    {
        public string InstanceID { get; set; }
    }

    /// <summary>
    /// Unlike the pause and resume answers for tasks, the stop answer carries no InstanceID.
    /// </summary>
    public class StopTaskOnAgentResponseMessage : MessageBase
    {
    }

    public class PauseTaskOnAgentRequestMessage : MessageBase
    {
        public string InstanceID { get; set; }
    }

    public class PauseTaskOnAgentResponseMessage : MessageBase
    {
        public string InstanceID { get; set; }
    }

    public class ResumeTaskOnAgentRequestMessage : MessageBase
    {
        public string InstanceID { get; set; }
    }

    public class ResumeTaskOnAgentResponseMessage : MessageBase
    {
        public string InstanceID { get; set; }
    }

    public class RunProcessOnAgentRequestMessage : MessageBase
    {
        public string InstanceID { get; set; }
        public ProcessConstruct Process { get; set; }
    }

    public class RunProcessOnAgentResponseMessage : MessageBase
    {
        public string InstanceID { get; set; }
        public RunTaskRequestResult_t Result { get; set; }
    }

    public class StopProcessOnAgentRequestMessage : MessageBase
    {
        public string InstanceID { get; set; }
    }

    public class StopProcessOnAgentResponseMessage : MessageBase
    {
    }

    public class PauseProcessOnAgentRequestMessage : MessageBase
    {
        public string InstanceID { get; set; }
    }

    /// <summary>
    /// None of the process stop, pause and resume answers carries an InstanceID, unlike the task
    /// pause and resume answers.
    /// </summary>
    public class PauseProcessOnAgentResponseMessage : MessageBase
    {
    }

    public class ResumeProcessOnAgentRequestMessage : MessageBase
    {
        public string InstanceID { get; set; }
    }

    public class ResumeProcessOnAgentResponseMessage : MessageBase
    {
    }

    public class UpdateAgentPropertiesOnAgentRequestMessage : MessageBase
    {
        public AgentPropertiesConstruct AgentProperties { get; set; }
    }

    public class UpdateAgentPropertiesOnAgentResponseMessage : MessageBase
    {
    }

    public class RenameAgentRequestMessage : MessageBase
    {
        public string AgentID { get; set; }
        public string NewName { get; set; }
    }

    public class RenameAgentResponseMessage : MessageBase
    {
        public string NewName { get; set; }
    }

    /// <summary>
    /// UpgradeAgentRequest queues this message object as is, so the Username and Password it holds
    /// are kept in the session's AgentMessageQueue along with it.
    /// </summary>
    public class UpgradeAgentRequestMessage : MessageBase
    {
        public string AgentID { get; set; }
        public string MSIToExecute { get; set; }
        public AgentUpgradePriority Priority { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class UpgradeAgentResponseMessage : MessageBase
    {
    }

    /// <summary>
    /// SendFileFragmentRequest copies every field here by hand into a new message when it queues
    /// one. A field added to this class must also be added there, or the queued copy goes without
    /// it. Bytes travel as Base64 text, FragmentID as int and TotalFragments as long.
    /// </summary>
    public class SendFileFragmentRequestMessage : MessageBase
    {
        public string FileID { get; set; }
        public string Filename { get; set; }
        public int FragmentID { get; set; }
        public long TotalFragments { get; set; }
        public string Base64Bytes { get; set; }
    }

    /// <summary>
    /// One of the five kinds with its own list in QueryAgentMessageQueueResponseMessage.
    /// </summary>
    public class NotifyOfLicenseChangedRequestMessage : MessageBase
    {
        public LicenseKeyInfo LicenseKeyInfo { get; set; }
    }

    /// <summary>
    /// Carries no data, so the type itself is the request; it has its own list in
    /// QueryAgentMessageQueueResponseMessage, as does GetActivationDataRequestMessage.
    /// </summary>
    public class ActivateLicenseRequestMessage : MessageBase
    {
    }

    public class GetActivationDataRequestMessage : MessageBase
    {
    }
    #endregion

    #region Server To Consoles
    public class NotifyOfAgentEventRequestMessage : MessageBase
    {
        public string AgentID { get; set; }
        public AgentEventType AgentEvent { get; set; }
        public string Message { get; set; }
    }

    public class NotifyOfVariablesChangedRequestMessage : MessageBase
    {
        /// <summary>
        /// The variable data travels as one Base64 string, so the receiver has to decode and
        /// deserialize it itself.
        /// </summary>
        public string VariableDataBase64Serialization { get; set; }
    }

    /// <summary>
    /// Returned by IExecutionServer.RenameAgentRequested; ResponseResult and ResponseErrorText
    /// report the outcome alongside ConstructInfo.
    /// </summary>
    public class RenameConstructResponseMessage : MessageBase
    {
        public AutomationObjectInfoConstruct ConstructInfo { get; set; }
        public bool ResponseResult { get; set; }
        public string ResponseErrorText { get; set; }
    }
    #endregion
}
