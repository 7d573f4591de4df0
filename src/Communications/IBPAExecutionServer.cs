/*
 * Declares the server-side handlers behind the agents' WCF calls, one for each operation of
 * IBPAExecutionServerWCFService, each taking the message together with the caller's session
 * instead of the bare message. The session and agent request handlers return a response message
 * built by the implementor, which is sent back to the agent. The handlers under Agent Responses
 * return void, so nothing but the end of the call goes back to the agent on those operations.
 * OpenSessionRequest is the only method that receives its session by ref.
 */
using BelveNex.Messages.WCF;

namespace BelveNex.Communications.Server
{
    /// <summary>
    /// What the server does for its agents. BPAExecutionServerWCFServer takes each agent call,
    /// finds the caller's session and hands both to its ServerImplementor (ExecutionServer).
    /// </summary>
    public interface IBPAExecutionServer
    {
        #region Session
        /// <summary>
        /// The session is passed by ref, so the implementor may assign a new or different session
        /// object and the caller sees that assignment after the call returns.
        /// </summary>
        OpenSessionResponseMessage OpenSessionRequest(OpenSessionRequestMessage Request, ref BPAExecutionServerSession theSession);
        /// <summary>
        /// Receives the session found from the ConnectionID of the request, so authentication is
        /// handled against the session that the agent opened earlier.
        /// </summary>
        AuthenticateResponseMessage AuthenticateRequest(AuthenticateRequestMessage Request, BPAExecutionServerSession theSession);
        /// <summary>
        /// Gets only the session, with no message and no result, since closing needs no data beyond
        /// which session it is.
        /// </summary>
        void CloseSessionRequest(BPAExecutionServerSession theSession);
        #endregion

        #region Agent Requests
        NotifyOfTriggerFiringResponseMessage NotifyOfTriggerFiringRequest(NotifyOfTriggerFiringRequestMessage Request, BPAExecutionServerSession theSession);
        NotifyOfTaskRunCompletedResponseMessage NotifyOfTaskRunCompletedRequest(NotifyOfTaskRunCompletedRequestMessage Request, BPAExecutionServerSession theSession);
        NotifyOfProcessRunCompletedResponseMessage NotifyOfProcessRunCompletedRequest(NotifyOfProcessRunCompletedRequestMessage Request, BPAExecutionServerSession theSession);
        UpdateInstanceStatusResponseMessage UpdateInstanceStatusRequest(UpdateInstanceStatusRequestMessage Request, BPAExecutionServerSession theSession);
        QueryAgentMessageQueueResponseMessage QueryAgentMessageQueueRequest(QueryAgentMessageQueueRequestMessage Request, BPAExecutionServerSession theSession);
        /// <summary>
        /// Takes the same request type as QueryAgentMessageQueueRequest but returns a different
        /// response type, so a change to QueryAgentMessageQueueRequestMessage affects both calls.
        /// </summary>
        QueryAgentMessagesResponseMessage QueryAgentMessagesRequest(QueryAgentMessageQueueRequestMessage Request, BPAExecutionServerSession theSession);
        NotifyOfStepLoggingEventResponseMessage NotifyOfStepLoggingEventRequest(NotifyOfStepLoggingEventRequestMessage Request, BPAExecutionServerSession theSession);
        GetTriggersForAgentResponseMessage GetTriggersForAgentRequest(GetTriggersForAgentRequestMessage Request, BPAExecutionServerSession theSession);
        /// <summary>
        /// The message carries a MetricsSource and an ExecutionServerMetrics, which may be an
        /// AgentMetrics; the session tells the implementor which connection the metrics came from.
        /// </summary>
        NotifyOfMetricsReportedResponseMessage NotifyOfMetricsReportedRequest(NotifyOfMetricsReportedRequestMessage Request, BPAExecutionServerSession theSession);
        #endregion

        #region Agent Responses
        /// <summary>
        /// Like every handler in this group it returns void, and it is handed the session of the
        /// agent that sent the response.
        /// </summary>
        void UpdateTriggerOnAgentResponse(UpdateTriggerOnAgentResponseMessage Response, BPAExecutionServerSession theSession);
        void UpdateAgentPropertiesOnAgentResponse(UpdateAgentPropertiesOnAgentResponseMessage Response, BPAExecutionServerSession theSession);
        void RunTaskOnAgentResponse(RunTaskOnAgentResponseMessage Response, BPAExecutionServerSession theSession);
        void StopTaskOnAgentResponse(StopTaskOnAgentResponseMessage Response, BPAExecutionServerSession theSession);
        void PauseTaskOnAgentResponse(PauseTaskOnAgentResponseMessage Response, BPAExecutionServerSession theSession);
        void ResumeTaskOnAgentResponse(ResumeTaskOnAgentResponseMessage Response, BPAExecutionServerSession theSession);
        void RunProcessOnAgentResponse(RunProcessOnAgentResponseMessage Response, BPAExecutionServerSession theSession);
        void StopProcessOnAgentResponse(StopProcessOnAgentResponseMessage Response, BPAExecutionServerSession theSession);
        void PauseProcessOnAgentResponse(PauseProcessOnAgentResponseMessage Response, BPAExecutionServerSession theSession);
        void ResumeProcessOnAgentResponse(ResumeProcessOnAgentResponseMessage Response, BPAExecutionServerSession theSession);
        void RenameAgentResponse(RenameAgentResponseMessage Response, BPAExecutionServerSession theSession);
        void UpgradeAgentResponse(UpgradeAgentResponseMessage Response, BPAExecutionServerSession theSession);
        #endregion
    }
}
