/*
 * Handles the execution server's side of two channels: replies and notifications that agents send
 * over their sessions, and change events and queries from the management server. Agent-facing
 * handlers call WCFDebuggingFunnel, build a default response, and most of them check
 * IsValidLicense before passing instance IDs on to the task manager, process manager or workflow
 * manager. Start and stop timers keyed by instance ID are shared with other code, and a reply or
 * completion notice removes and disposes the matching timer. Management-server handlers push
 * recomposed agent properties to authenticated agent sessions and read trigger assignments under a
 * lock on the assignment map. Most exceptions are logged through ExceptionManager instead of
 * reaching the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Collections.Generic;
using System.Linq;
using BelveNex.Messages.WCF;
using BelveNex.Constructs.v11;
using BelveNex.Triggers;
using BelveNex.Triggers.Runtime;
using BelveNex.Communications.Server;
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.BPAServer.Migration.v11;
using BelveNex.Utilities.v11;

namespace BelveNex.BPAServer.Execution
{
    public partial class ExecutionServer : ServerBase, BelveNex.Communications.Server.IBPAExecutionServer, IExecutionServer
    {
        #region Execution Server - IBPAExecutionServer Interface

        /// <summary>
        /// Returns the requesting agent's assigned triggers, each passed through
        /// EvaluateTriggerExpressions. The response carries no triggers if the license check fails,
        /// the agent ID is blank, or the agent has no entry in m_AgentTriggerAssignments.
        /// </summary>
        public GetTriggersForAgentResponseMessage GetTriggersForAgentRequest(GetTriggersForAgentRequestMessage Request, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();
            GetTriggersForAgentResponseMessage Response = new GetTriggersForAgentResponseMessage();
            SetDefaultResponseMessage(Request, Response);

            try
            {
                if (!IsValidLicense())
                {
                    return Response;
                }

                // A null, empty or whitespace-only agent ID returns the default response before
                // the map is touched, so ToLower is never called on null.
                if (String.IsNullOrWhiteSpace(Request.AgentID)) return Response;
                // The map's keys are lowercased, so IDs such as "AGENT-7" and "agent-7" find the
                // same entry.
                var lcAgentID = Request.AgentID.ToLower();
                // The lock is held across the lookup, the enumeration and the expression
                // evaluation. Code that locks the same map, such as
                // GetTriggersAssignedToAgentRequested, cannot change the inner dictionary while
                // Values is being enumerated.
                lock (m_AgentTriggerAssignments)
                {
                    var theAgentTriggerAssignments = m_AgentTriggerAssignments;
                    if (theAgentTriggerAssignments.ContainsKey(lcAgentID))
                    {
                        var theTriggerAssignments = theAgentTriggerAssignments[lcAgentID];
                        foreach (var theTrigger in theTriggerAssignments.Values)
                        {
                            var lcTrigger = theTrigger;
                            // The response gets the object that EvaluateTriggerExpressions
                            // returns, not the stored assignment.
                            lcTrigger = this.EvaluateTriggerExpressions(theTrigger);
                            Response.Triggers.Add(lcTrigger);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Triggers added before the exception stay in the response, so a failure partway
                // through can return a partial list.
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }

            return Response;
        }

        /// <summary>
        /// Only the debugging funnel runs for this reply. It changes no trigger or instance state.
        /// </summary>
        public void UpdateTriggerOnAgentResponse(UpdateTriggerOnAgentResponseMessage Response, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();
        }

        public void UpdateAgentPropertiesOnAgentResponse(UpdateAgentPropertiesOnAgentResponseMessage Response, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();
        }

        /// <summary>
        /// Handles the agent's answer to a run-task request. It first cancels the pending start
        /// timer for that instance, then passes the result to the task manager.
        /// </summary>
        public void RunTaskOnAgentResponse(RunTaskOnAgentResponseMessage Response, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            try
            {
                // Under the map's lock, the timer is stopped, removed, unsubscribed from
                // theTaskStartTimer_Elapsed and disposed. A second reply for the same instance ID
                // finds no entry and skips this block.
                lock (m_InstanceIDToStartTimer)
                {
                    if (m_InstanceIDToStartTimer.ContainsKey(Response.InstanceID))
                    {
                        System.Timers.Timer theTimer = m_InstanceIDToStartTimer[Response.InstanceID];
                        theTimer.Stop();
                        m_InstanceIDToStartTimer.Remove(Response.InstanceID);

                        theTimer.Elapsed -= new ElapsedEventHandler(theTaskStartTimer_Elapsed);
                        theTimer.Dispose();
                    }
                }

                // The workflow status changes here only when StartTaskRequestReply returns false
                // and the agent reports that it is at its task limit. In that case the item
                // becomes BlockedWaitingForOpening. Any other false result leaves the workflow
                // status as it is.
                if (!m_TaskManager.StartTaskRequestReply(Response.InstanceID, Response.Result))
                {
                    if (Response.Result == RunTaskRequestResult_t.AgentIsRunningTheMaximumAllowedTasks)
                        m_WorkflowManager.UpdateRunningWorkFlowItemInstanceStatus(Response.InstanceID, WorkFlowItemExecutionStatus.BlockedWaitingForOpening);
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }
        }

        public void StopTaskOnAgentResponse(StopTaskOnAgentResponseMessage Response, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();
        }

        /// <summary>
        /// Handles the agent's notice that a task finished. It cancels the instance's stop timer
        /// and hands the outcome to the task manager. If the license check fails, it returns before
        /// either step.
        /// </summary>
        public NotifyOfTaskRunCompletedResponseMessage NotifyOfTaskRunCompletedRequest(NotifyOfTaskRunCompletedRequestMessage Request, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            NotifyOfTaskRunCompletedResponseMessage Response = new NotifyOfTaskRunCompletedResponseMessage();
            SetDefaultResponseMessage(Request, Response);

            try
            {
                if (!IsValidLicense())
                {
                    return Response;
                }

                // This is the same stop, remove, unsubscribe and dispose sequence used for start
                // timers, here on the stop-timer map with theTaskStopTimer_Elapsed.
                lock (m_InstanceIDToStopTimer)
                {
                    string sInstanceID = Request.InstanceID;
                    if (m_InstanceIDToStopTimer.ContainsKey(sInstanceID))
                    {
                        System.Timers.Timer theTimer = m_InstanceIDToStopTimer[sInstanceID];
                        theTimer.Stop();
                        m_InstanceIDToStopTimer.Remove(sInstanceID);

                        theTimer.Elapsed -= new ElapsedEventHandler(theTaskStopTimer_Elapsed);
                        theTimer.Dispose();
                    }
                }

                // The task manager receives the agent's result, error text and variable data
                // unchanged.
                m_TaskManager.TaskCompleted(Request.InstanceID, Request.Result, Request.ErrorText, Request.VariableData);
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }

            return Response;
        }

        /// <summary>
        /// Sets the workflow item to Paused without reading any field of the reply other than
        /// InstanceID.
        /// </summary>
        public void PauseTaskOnAgentResponse(PauseTaskOnAgentResponseMessage Response, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            try
            {
                m_WorkflowManager.UpdateRunningWorkFlowItemInstanceStatus(Response.InstanceID, WorkFlowItemExecutionStatus.Paused);
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }
        }

        /// <summary>
        /// Sets the workflow item back to Running, again using only InstanceID from the reply.
        /// </summary>
        public void ResumeTaskOnAgentResponse(ResumeTaskOnAgentResponseMessage Response, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            try
            {
                m_WorkflowManager.UpdateRunningWorkFlowItemInstanceStatus(Response.InstanceID, WorkFlowItemExecutionStatus.Running);
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }
        }

        /// <summary>
        /// This is the process counterpart of RunTaskOnAgentResponse. It touches no start timer and
        /// goes through the process manager, but it blocks the workflow item on the same at-limit
        /// result.
        /// </summary>
        public void RunProcessOnAgentResponse(RunProcessOnAgentResponseMessage Response, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            try
            {
                if (!m_ProcessManager.StartProcessRequestReply(Response.InstanceID, Response.Result))
                {
                    if (Response.Result == RunTaskRequestResult_t.AgentIsRunningTheMaximumAllowedTasks)
                        m_WorkflowManager.UpdateRunningWorkFlowItemInstanceStatus(Response.InstanceID, WorkFlowItemExecutionStatus.BlockedWaitingForOpening);
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }
        }

        public void StopProcessOnAgentResponse(StopProcessOnAgentResponseMessage Response, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();
        }

        /// <summary>
        /// Handles the agent's notice that a process finished. The stop timer is removed from
        /// m_InstanceIDToStopTimer and detached from theTaskStopTimer_Elapsed, so task and process
        /// instances share one stop-timer map and one handler.
        /// </summary>
        public NotifyOfProcessRunCompletedResponseMessage NotifyOfProcessRunCompletedRequest(NotifyOfProcessRunCompletedRequestMessage Request, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            NotifyOfProcessRunCompletedResponseMessage Response = new NotifyOfProcessRunCompletedResponseMessage();
            SetDefaultResponseMessage(Request, Response);

            try
            {
                if (!IsValidLicense())
                {
                    return Response;
                }

                lock (m_InstanceIDToStopTimer)
                {
                    string sInstanceID = Request.InstanceID;
                    if (m_InstanceIDToStopTimer.ContainsKey(sInstanceID))
                    {
                        System.Timers.Timer theTimer = m_InstanceIDToStopTimer[sInstanceID];
                        theTimer.Stop();
                        m_InstanceIDToStopTimer.Remove(sInstanceID);

                        theTimer.Elapsed -= new ElapsedEventHandler(theTaskStopTimer_Elapsed);
                        theTimer.Dispose();
                    }
                }

                // Unlike the task path, the fourth argument is null where TaskCompleted receives
                // variable data, and the agent's Output is passed as an extra argument.
                m_ProcessManager.ProcessCompleted(Request.InstanceID, Request.Result, Request.ErrorText, null, Request.Output);
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }

            return Response;
        }

        public void PauseProcessOnAgentResponse(PauseProcessOnAgentResponseMessage Response, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();
        }

        public void ResumeProcessOnAgentResponse(ResumeProcessOnAgentResponseMessage Response, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();
        }

        /// <summary>
        /// Turns the agent's InstanceStatus into a WorkFlowItemExecutionStatus. The task manager
        /// receives the raw status and the workflow manager receives the mapped one.
        /// </summary>
        public UpdateInstanceStatusResponseMessage UpdateInstanceStatusRequest(UpdateInstanceStatusRequestMessage Request, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            UpdateInstanceStatusResponseMessage Response = new UpdateInstanceStatusResponseMessage();
            SetDefaultResponseMessage(Request, Response);

            try
            {
                if (!IsValidLicense())
                {
                    return Response;
                }

                // Stopped is the fallback for any status that no case assigns. Example: StepPaused
                // falls through its empty case, so the workflow item is set to Stopped.
                WorkFlowItemExecutionStatus newWorkFlowInstanceStatus = WorkFlowItemExecutionStatus.Stopped;
                switch (Request.Status)
                {
                    case InstanceStatus.Failed:
                        newWorkFlowInstanceStatus = WorkFlowItemExecutionStatus.FailedRunning;
                        break;

                    case InstanceStatus.StepPaused:
                        break;

                    case InstanceStatus.Paused:
                        newWorkFlowInstanceStatus = WorkFlowItemExecutionStatus.Paused;
                        break;

                    case InstanceStatus.Running:
                        newWorkFlowInstanceStatus = WorkFlowItemExecutionStatus.Running;
                        break;

                    // Stopping maps to Running, so the workflow item stays running until a later
                    // status arrives, such as NA, which maps to Stopped.
                    case InstanceStatus.Stopping:
                        newWorkFlowInstanceStatus = WorkFlowItemExecutionStatus.Running;
                        break;

                    // Starting maps to Waiting, not Running.
                    case InstanceStatus.Starting:
                        newWorkFlowInstanceStatus = WorkFlowItemExecutionStatus.Waiting;
                        break;

                    case InstanceStatus.NA:
                        newWorkFlowInstanceStatus = WorkFlowItemExecutionStatus.Stopped;
                        break;
                }

                // The task manager is updated first. If that call throws, the workflow manager is
                // not updated for this status.
                m_TaskManager.UpdateTaskInstanceStatus(Request.InstanceID, Request.Status);
                m_WorkflowManager.UpdateRunningWorkFlowItemInstanceStatus(Request.InstanceID, newWorkFlowInstanceStatus);
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }

            return Response;
        }

        /// <summary>
        /// Renames an agent only when m_AgentRenameInfoFromAgentID holds a pending entry for the
        /// session's agent. The entry's values replace the ones taken from the session and the
        /// reply.
        /// </summary>
        public void RenameAgentResponse(RenameAgentResponseMessage Response, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            try
            {
                // This fixed identifier and the session-derived values below are overwritten from
                // the stored entry before RenameAgent uses them.
                string TriggeredByUserID = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
                string ConnectionID = theSession.SessionID;
                string NewName = Response.NewName;

                string AgentID = theSession.Agent.ID;

                if (m_AgentRenameInfoFromAgentID.ContainsKey(AgentID))
                {
                    // The stored list holds, by position, the triggering user ID, the connection
                    // ID and the new name. A list with fewer than three items throws here, and the
                    // exception is logged.
                    List<string> theRenameInfo = m_AgentRenameInfoFromAgentID[AgentID];
                    TriggeredByUserID = theRenameInfo[0];
                    ConnectionID = theRenameInfo[1];
                    NewName = theRenameInfo[2];
                    // The entry is removed before RenameAgent runs, so a repeated reply for the
                    // same agent finds nothing and does nothing.
                    m_AgentRenameInfoFromAgentID.Remove(AgentID);

                    RenameAgent(AgentID, NewName, TriggeredByUserID, ConnectionID);
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }
        }

        public void UpgradeAgentResponse(UpgradeAgentResponseMessage Response, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            try
            {
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }
        }

        /// <summary>
        /// Drains the session's queued agent messages and sorts them into five typed lists.
        /// Matching uses the exact runtime type, so a subclass of a listed message type is not
        /// returned. Messages of any unlisted type are still removed by the Clear.
        /// </summary>
        public QueryAgentMessageQueueResponseMessage QueryAgentMessageQueueRequest(QueryAgentMessageQueueRequestMessage Request, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            QueryAgentMessageQueueResponseMessage Response = new QueryAgentMessageQueueResponseMessage();
            SetDefaultResponseMessage(Request, Response);

            try
            {
                // The lock is held across both the read and the Clear. Other code that locks the
                // same queue cannot add a message in between, which Clear would otherwise discard
                // without returning it.
                lock (theSession.AgentMessageQueue)
                {
                    foreach (MessageBase theMessage in theSession.AgentMessageQueue)
                    {
                        if (theMessage.GetType() == typeof(RunProcessOnAgentRequestMessage))
                        {
                            Response.RunProcessOnAgentRequestMessages.Add(theMessage as RunProcessOnAgentRequestMessage);
                        }
                        else if (theMessage.GetType() == typeof(StopProcessOnAgentRequestMessage))
                        {
                            Response.StopProcessOnAgentRequestMessages.Add(theMessage as StopProcessOnAgentRequestMessage);
                        }
                        else if (theMessage.GetType() == typeof(ActivateLicenseRequestMessage))
                        {
                            Response.ActivateLicenseRequestMessages.Add(theMessage as ActivateLicenseRequestMessage);
                        }
                        else if (theMessage.GetType() == typeof(GetActivationDataRequestMessage))
                        {
                            Response.GetActivationDataRequestMessages.Add(theMessage as GetActivationDataRequestMessage);
                        }
                        else if (theMessage.GetType() == typeof(NotifyOfLicenseChangedRequestMessage))
                        {
                            Response.NotifyOfLicenseChangedRequestMessages.Add(theMessage as NotifyOfLicenseChangedRequestMessage);
                        }
                    }
                    theSession.AgentMessageQueue.Clear();
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }

            return Response;
        }

        /// <summary>
        /// Drains the same queue as QueryAgentMessageQueueRequest, but returns every message in
        /// queue order as untyped MessageBase items.
        /// </summary>
        public QueryAgentMessagesResponseMessage QueryAgentMessagesRequest(QueryAgentMessageQueueRequestMessage Request, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            QueryAgentMessagesResponseMessage Response = new QueryAgentMessagesResponseMessage();
            SetDefaultResponseMessage(Request, Response);

            try
            {
                // Copying and clearing under one lock means each queued message is returned by at
                // most one query.
                lock (theSession.AgentMessageQueue)
                {
                    Response.Messages.AddRange(theSession.AgentMessageQueue);
                    theSession.AgentMessageQueue.Clear();
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }

            return Response;
        }

        /// <summary>
        /// Records the current function, step number and description for each step instance. The
        /// agent ID comes from the session, not from the request.
        /// </summary>
        public NotifyOfStepLoggingEventResponseMessage NotifyOfStepLoggingEventRequest(NotifyOfStepLoggingEventRequestMessage Request, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            NotifyOfStepLoggingEventResponseMessage Response = new NotifyOfStepLoggingEventResponseMessage();
            SetDefaultResponseMessage(Request, Response);
            // The LogStep check runs before the try block and before the license check. When it
            // returns false, the method returns without touching any instance, and an exception
            // thrown by LogStep is not caught here.
            if (!m_TaskManager.LogStep())
                return Response;

            try
            {
                if (!IsValidLicense())
                {
                    return Response;
                }

                foreach (InstanceConstruct StepInstance in Request.StepInstances)
                {
                    m_TaskManager.UpdateTaskInstance(theSession.Agent.ID, StepInstance.InstanceID, StepInstance.LastChanged, StepInstance.CurrentFunctionName, StepInstance.CurrentStepNumber, StepInstance.CurrentStepDescription);
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }

            return Response;
        }

        /// <summary>
        /// Stores the agent's latest metrics on its session after stamping them with the session's
        /// agent ID. If Metrics is not an AgentMetrics, the as-cast yields null, the assignment
        /// throws, the exception is logged, and LatestMetrics keeps its earlier value.
        /// </summary>
        public NotifyOfMetricsReportedResponseMessage NotifyOfMetricsReportedRequest(NotifyOfMetricsReportedRequestMessage Request, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            NotifyOfMetricsReportedResponseMessage Response = new NotifyOfMetricsReportedResponseMessage();
            SetDefaultResponseMessage(Request, Response);

            try
            {
                if (!IsValidLicense())
                {
                    return Response;
                }

                (Request.Metrics as AgentMetrics).AgentID = theSession.Agent.ID;
                theSession.LatestMetrics = (AgentMetrics)Request.Metrics;
                // After this, the session holds the metrics object and the request no longer
                // refers to it.
                Request.Metrics = null;
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }

            return Response;
        }

        #endregion
        #region Execution Server - Events CommBridge from Management Server

        /// <summary>
        /// Queues the refresh of every changed workflow on a background task and returns at once,
        /// so callers see neither completion nor failure.
        /// </summary>
        public void WorkflowsModified( List<WorkFlowConstruct> theWorkflows )
        {
            CommBridgeDebuggingFunnel();

            if (!IsValidLicense())
            {
                return;
            }

            Task AsyncTask = Task.Factory.StartNew(() => 
                {
                    try
                    {
                        // For each workflow, triggers are refreshed, system triggers are set, and
                        // then agents are notified, in that order. An exception stops the loop, so
                        // later workflows in the list are not processed.
                        foreach (var theWorkFlow in theWorkflows)
                        {
                            TriggerRefreshing.UpdateWorkflow(theWorkFlow);
                            SetSystemTriggersForWorkFlow(theWorkFlow, null);
                            this.NotifyAgentsOfTriggerChanges(theWorkFlow);
                        }
                    }
                    catch (Exception ex)
                    {
                        // This overload is called without m_EventLogSourceName, unlike the
                        // agent-facing handlers.
                        ExceptionManager.HandleServerException(ex);
                    }
                }
            );
        }

        /// <summary>
        /// A ParentID equal to the fixed identifier sends refreshed properties to every
        /// authenticated agent session. Any other ParentID is treated as one agent's ID, and only
        /// that agent's session is updated.
        /// </summary>
        public void AgentPropertiesModified(AgentPropertiesConstruct AgentProperties)
        {
            CommBridgeDebuggingFunnel();

            if (!IsValidLicense())
            {
                return;
            }

            try
            {
                if (AgentProperties.ParentID == "{F910794D-0969-409d-9096-BB9A5BF3D5FE}")
                {
                    List<BPAExecutionServerSession> theSessions = m_WCFServer.GetSessionsFromClientType(ClientType.Agent);
                    foreach (var theSession in theSessions)
                    {
                        if (theSession != null)
                        {
                            if (m_WCFServer.IsSessionAuthenticated(theSession.SessionID))
                            {
                                // The properties sent are recomposed for each session's agent. The
                                // AgentProperties argument only decides which sessions are
                                // targeted.
                                AgentPropertiesConstruct agentProperties = GetCompositeAgentProperties(theSession.Agent.ID, string.Empty, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", null);
                                // The step-logging flag always comes from the server-wide
                                // properties and overrides whatever the composition returned.
                                agentProperties.EnableStepLogging = m_ServerProperties.EnableStepLogging;
                                UpdateAgentPropertiesOnAgentRequestMessage theRequest = new UpdateAgentPropertiesOnAgentRequestMessage() { AgentProperties = agentProperties };
                                // ConnectionID ties the outgoing request to the session it is sent
                                // on.
                                theRequest.ConnectionID = theSession.SessionID;

                                // A send that fails for one session is logged, and the loop
                                // continues with the remaining sessions.
                                try
                                {
                                    m_WCFServer.UpdateAgentPropertiesOnAgentRequestAsync(theRequest, theSession);
                                }
                                catch (Exception ex)
                                {
                                    ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
                                }
                            }
                        }
                    }
                }
                else
                {
                    string AgentID = AgentProperties.ParentID;
                    // If no session exists for this agent ID, nothing is sent.
                    BPAExecutionServerSession theSession = m_WCFServer.GetSessionFromAgentID(AgentID);
                    if (theSession != null)
                    {
                        if (m_WCFServer.IsSessionAuthenticated(theSession.SessionID))
                        {
                            AgentPropertiesConstruct agentProperties = GetCompositeAgentProperties(theSession.Agent.ID, string.Empty, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", null);
                            agentProperties.EnableStepLogging = m_ServerProperties.EnableStepLogging;
                            UpdateAgentPropertiesOnAgentRequestMessage theRequest = new UpdateAgentPropertiesOnAgentRequestMessage() { AgentProperties = agentProperties };
                            theRequest.ConnectionID = theSession.SessionID;

                            try
                            {
                                m_WCFServer.UpdateAgentPropertiesOnAgentRequestAsync(theRequest, theSession);
                            }
                            catch (Exception ex)
                            {
                                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies new execution-server properties and reloads the shared server properties. It
        /// then applies the changed limits and flags, pushes recomposed properties to every
        /// authenticated agent, and rechecks the workflow queue if the running-workflow limit
        /// changed.
        /// </summary>
        public void ExecutionServerPropertiesModified(ExecutionServerPropertiesConstruct theExecutionServerProperties, ServerPropertiesConstruct theServerProperties)
        {
            CommBridgeDebuggingFunnel();

            if (!IsValidLicense())
            {
                return;
            }

            // These three values are copied from the current properties before the swap, so the
            // incoming object cannot change this server's ports or ID.
            theExecutionServerProperties.ExecutionServerPort = m_ExecutionServerProperties.ExecutionServerPort;
            theExecutionServerProperties.InterServerPort = m_ExecutionServerProperties.InterServerPort; //this isn't sent from the management server
            theExecutionServerProperties.ServerID = m_ExecutionServerProperties.ServerID;

            m_ExecutionServerProperties = theExecutionServerProperties;
            SaveServerProperties();

            // The previous shared properties are kept so the global-triggering and workflow-limit
            // values can be compared after the reload.
            ServerPropertiesConstruct lastServerProperties = m_ServerProperties;
            // The theServerProperties argument is not read. The shared properties are reloaded
            // from the data manager and handed to log trimming, the task manager and the workflow
            // manager.
            var sharedProperties = m_DataManager.GetServerProperties("{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
            m_ServerProperties = sharedProperties;
            LogTrimming.ServerProperties = sharedProperties;
            m_TaskManager.ServerProperties = sharedProperties;
            m_WorkflowManager.MaxRunningWorkflowInstances = sharedProperties.MaximumRunningWorkflows;

            // These flags change only when the value differs. Example: a change from false to true
            // enables the schedule chain and metric-reporting triggering, and an unchanged value
            // skips both.
            if (lastServerProperties.GlobalTriggering != m_ServerProperties.GlobalTriggering)
            {
                ScheduleTriggers.theScheduleInstanceChain.IsEnabled = m_ServerProperties.GlobalTriggering;
                MetricReporting.GlobalTriggeringEnabled = m_ServerProperties.GlobalTriggering;
            }

            try
            {
                // This push uses the same per-session pattern as AgentPropertiesModified. Failures
                // outside a single send are swallowed without logging.
                List<BPAExecutionServerSession> theSessions = m_WCFServer.GetSessionsFromClientType(ClientType.Agent);
                foreach (var theSession in theSessions)
                {
                    if (theSession != null)
                    {
                        if (m_WCFServer.IsSessionAuthenticated(theSession.SessionID))
                        {
                            AgentPropertiesConstruct agentProperties = GetCompositeAgentProperties(theSession.Agent.ID, string.Empty, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", null);
                            agentProperties.EnableStepLogging = m_ServerProperties.EnableStepLogging;
                            UpdateAgentPropertiesOnAgentRequestMessage theRequest = new UpdateAgentPropertiesOnAgentRequestMessage() { AgentProperties = agentProperties };
                            theRequest.ConnectionID = theSession.SessionID;

                            try
                            {
                                m_WCFServer.UpdateAgentPropertiesOnAgentRequestAsync(theRequest, theSession);
                            }
                            catch (Exception ex)
                            {
                                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // The new limit has already been set on the workflow manager, so the queue is
            // re-examined against it. Example: raising the limit from 5 to 10 re-examines queued
            // workflows under 10.
            if (lastServerProperties.MaximumRunningWorkflows != m_ServerProperties.MaximumRunningWorkflows)
            {
                m_WorkflowManager.ExamineWorkflowQueue();
            }
        }

        /// <summary>
        /// Returns null when the license check fails, while the list-returning requests below
        /// return empty lists.
        /// </summary>
        public ExecutionServerPropertiesConstruct GetExecutionServerPropertiesRequested()
        {
            CommBridgeDebuggingFunnel();

            if (!IsValidLicense())
            {
                return null;
            }

            return m_ExecutionServerProperties;
        }

        /// <summary>
        /// Performs no license check and returns the current value of m_CanManagementServerStart.
        /// </summary>
        public bool RetrieveExecutionServerStatusRequested()
        {
            CommBridgeDebuggingFunnel();

            return m_CanManagementServerStart;
        }

        /// <summary>
        /// An invalid license gives an empty list, not null.
        /// </summary>
        public List<ConnectionInformation> GetConnectedAgentInfoListRequested()
        {
            CommBridgeDebuggingFunnel();

            if (!IsValidLicense())
            {
                return new List<ConnectionInformation>();
            }


            List<ConnectionInformation> theAgents = m_WCFServer.GetConnectedAgentInformationList();

            return theAgents;
        }

        /// <summary>
        /// The agent ID is lowercased, as the keys of the assignment map are.
        /// </summary>
        public List<TriggerConstruct> GetTriggersAssignedToAgentRequested(string AgentID)
        {
            // Neither the debugging funnel nor the license check runs here. A null AgentID throws
            // from ToLower, and no catch block handles it.
            List<TriggerConstruct> theTriggers = new List<TriggerConstruct>();
            AgentID = AgentID.ToLower();
            lock (m_AgentTriggerAssignments)
            {
                if (m_AgentTriggerAssignments.ContainsKey(AgentID))
                {
                    Dictionary<string, TriggerConstruct> theTriggerAssignments = m_AgentTriggerAssignments[AgentID];
                    // The stored trigger objects are copied into a new list without
                    // EvaluateTriggerExpressions, unlike GetTriggersForAgentRequest.
                    theTriggers.AddRange(theTriggerAssignments.Values);
                }
            }

            return theTriggers;
        }

        /// <summary>
        /// Task instances take priority. The process manager is asked only when the task manager
        /// returns null or an empty list, so an agent running both tasks and processes reports only
        /// its tasks.
        /// </summary>
        public List<InstanceConstruct> GetInstancesRunningOnAgentRequested(string AgentID)
        {
            List<InstanceConstruct> theInstances = m_TaskManager.GetAgentInstances(AgentID);

            if (theInstances == null || theInstances.Count == 0)
                theInstances = m_ProcessManager.GetAgentInstances(AgentID);

            return theInstances;
        }

        public List<RunningWorkflowItemInstanceInfo> RunningProcessInstancesRequested()
        {
            CommBridgeDebuggingFunnel();

            if (!IsValidLicense())
            {
                return new List<RunningWorkflowItemInstanceInfo>();
            }

            List<RunningWorkflowItemInstanceInfo> theRunningWorkflows = null;
            // Delegates to GetRunningProcessInstanceInfos, whose result is returned as is.
            theRunningWorkflows = GetRunningProcessInstanceInfos();

            return theRunningWorkflows;
        }

        public List<RunningWorkflowItemInstanceInfo> RunningTaskInstancesRequested()
        {
            CommBridgeDebuggingFunnel();

            if (!IsValidLicense())
            {
                return new List<RunningWorkflowItemInstanceInfo>();
            }

            List<RunningWorkflowItemInstanceInfo> theRunningWorkflows = null;
            // Delegates to GetRunningTaskInstanceInfos, whose result is returned as is.
            theRunningWorkflows = GetRunningTaskInstanceInfos();

            return theRunningWorkflows;
        }

        /// <summary>
        /// Collects the running workflow item instances on a background task and waits for it up to
        /// a fixed limit.
        /// </summary>
        public List<RunningWorkflowItemInstanceInfo> RunningWorkflowInstancesRequested()
        {
            CommBridgeDebuggingFunnel();

            if (!IsValidLicense())
            {
                return new List<RunningWorkflowItemInstanceInfo>();
            }

            List<RunningWorkflowItemInstanceInfo> theRunningWorkflows = null;
            Task AsyncTask = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // Exceptions here are swallowed, which leaves theRunningWorkflows null.
                        theRunningWorkflows = GetRunningWorkflowItemInstanceInfos();
                    }
                    catch
                    {
                    }
                }
            );

            // Waits at most 50000 ms (50 seconds). The method returns whatever has been assigned
            // when the wait ends, so it returns null on a timeout or an exception.
            bool taskCompleted = AsyncTask.Wait(50000);

            return theRunningWorkflows;
        }

        public void SetSystemTriggersForAllWorkFlowsRequested()
        {
            CommBridgeDebuggingFunnel();

            if (!IsValidLicense())
            {
                return;
            }

            // Runs synchronously on the caller's thread once the license check passes.
            SetSystemTriggersForAllWorkFlows();
        }

        public void SendAgentsTriggerAssignmentsRequested()
        {
            CommBridgeDebuggingFunnel();

            if (!IsValidLicense())
            {
                return;
            }

            try
            {
                // Any exception from sending the assignments is swallowed without logging, so the
                // caller cannot tell success from failure.
                SendAgentsTriggerAssignments();
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
