/*
 * Defines the operations that the agents call on the TCP, HTTP and REST endpoints, matching
 * IBPAExecutionServer one for one but without a session parameter, since the session is found from
 * the ConnectionID of each message. None of the operations sets IsOneWay, so every one is
 * request-reply, including those returning void: the agent's call only ends once the server has
 * finished handling it. Request and response types are separate classes per operation, except for
 * the two queue queries, which share one request type.
 */
using System.ServiceModel;

using BelveNex.Messages.WCF;

namespace BelveNex.Communications.Server
{
    /// <summary>
    /// The WCF contract that agents call (TCP, HTTP and REST endpoints of
    /// BPAExecutionServerWCFServerHost). Every request but OpenSessionRequest carries the caller's
    /// session ID in ConnectionID; a call with an unknown session ID is refused with a fault.
    /// </summary>
    [ServiceContract(Namespace = "http://www.contracts.example")]
    public interface IBPAExecutionServerWCFService
    {
        #region Session
        /// <summary>
        /// The only operation with no session yet; its response is where the agent learns the ID to
        /// put in ConnectionID on later calls.
        /// </summary>
        [OperationContract]
        OpenSessionResponseMessage OpenSessionRequest(OpenSessionRequestMessage Request);
        [OperationContract]
        AuthenticateResponseMessage AuthenticateRequest(AuthenticateRequestMessage Request);
        /// <summary>
        /// Typed as the base MessageBase rather than a message of its own, so it uses only the
        /// fields that every message has.
        /// </summary>
        [OperationContract]
        void CloseSessionRequest(MessageBase Request);
        #endregion

        #region Agent Requests
        [OperationContract]
        NotifyOfTriggerFiringResponseMessage NotifyOfTriggerFiringRequest(NotifyOfTriggerFiringRequestMessage Request);
        [OperationContract]
        NotifyOfTaskRunCompletedResponseMessage NotifyOfTaskRunCompletedRequest(NotifyOfTaskRunCompletedRequestMessage Request);
        [OperationContract]
        NotifyOfProcessRunCompletedResponseMessage NotifyOfProcessRunCompletedRequest(NotifyOfProcessRunCompletedRequestMessage Request);
        [OperationContract]
        UpdateInstanceStatusResponseMessage UpdateInstanceStatusRequest(UpdateInstanceStatusRequestMessage Request);
        [OperationContract]
        QueryAgentMessageQueueResponseMessage QueryAgentMessageQueueRequest(QueryAgentMessageQueueRequestMessage Request);
        /// <summary>
        /// Shares its request type with QueryAgentMessageQueueRequest; the two operations differ
        /// only in the response they return.
        /// </summary>
        [OperationContract]
        QueryAgentMessagesResponseMessage QueryAgentMessagesRequest(QueryAgentMessageQueueRequestMessage Request);
        [OperationContract]
        NotifyOfStepLoggingEventResponseMessage NotifyOfStepLoggingEventRequest(NotifyOfStepLoggingEventRequestMessage Request);
        [OperationContract]
        GetTriggersForAgentResponseMessage GetTriggersForAgentRequest(GetTriggersForAgentRequestMessage Request);
        /// <summary>
        /// Metrics is declared as ExecutionServerMetrics, yet an AgentMetrics can be sent because
        /// the KnownType attribute on ExecutionServerMetrics registers it with the data contract
        /// serializer.
        /// </summary>
        [OperationContract]
        NotifyOfMetricsReportedResponseMessage NotifyOfMetricsReportedRequest(NotifyOfMetricsReportedRequestMessage Request);
        #endregion

        #region Agent Responses
        /// <summary>
        /// Returns void yet is not one-way, so the agent waits until the server has processed its
        /// answer.
        /// </summary>
        [OperationContract]
        void UpdateTriggerOnAgentResponse(UpdateTriggerOnAgentResponseMessage Response);
        [OperationContract]
        void UpdateAgentPropertiesOnAgentResponse(UpdateAgentPropertiesOnAgentResponseMessage Response);
        [OperationContract]
        void RunTaskOnAgentResponse(RunTaskOnAgentResponseMessage Response);
        [OperationContract]
        void StopTaskOnAgentResponse(StopTaskOnAgentResponseMessage Response);
        [OperationContract]
        void PauseTaskOnAgentResponse(PauseTaskOnAgentResponseMessage Response);
        [OperationContract]
        void ResumeTaskOnAgentResponse(ResumeTaskOnAgentResponseMessage Response);
        [OperationContract]
        void RunProcessOnAgentResponse(RunProcessOnAgentResponseMessage Response);
        [OperationContract]
        void StopProcessOnAgentResponse(StopProcessOnAgentResponseMessage Response);
        [OperationContract]
        void PauseProcessOnAgentResponse(PauseProcessOnAgentResponseMessage Response);
        [OperationContract]
        void ResumeProcessOnAgentResponse(ResumeProcessOnAgentResponseMessage Response);
        [OperationContract]
        void RenameAgentResponse(RenameAgentResponseMessage Response);
        [OperationContract]
        void UpgradeAgentResponse(UpgradeAgentResponseMessage Response);
        #endregion
    }
}
