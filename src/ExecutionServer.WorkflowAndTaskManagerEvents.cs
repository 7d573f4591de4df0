/*
 * Connects the workflow manager's and task manager's callbacks to the process manager, the task
 * manager, the data manager, agent sessions on the WCF server and the logging manager. Stop, pause
 * and resume requests for workflow items are routed by construct type. Status changes turn a
 * running item into a RunningWorkflowItemInstanceInfo record, load its construct and agent records
 * in parallel, then write log events and the construct's execution info. Task start, stop, pause
 * and resume requests send a message to the agent's session and register a per-instance failsafe
 * timer in a shared dictionary keyed by instance ID, with each dictionary locked on itself. When a
 * stop timer elapses, the task is reported as stopped and its entry is removed; completed task
 * results go back to the workflow manager and, for manual runs, are also logged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.Communications.Server;
using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF;
using BelveNex.Utilities.v11;

namespace BelveNex.BPAServer.Execution
{
    public partial class ExecutionServer : ServerBase, IBPAExecutionServer, IExecutionServer
    {
        #region WorkFlowManager Event Handlers

        /// <summary>
        /// Routes a stop by construct type: processes and tasks go to their managers, and triggers
        /// get stop messages to their agents plus a failsafe timer. Any other construct type
        /// matches no case and nothing happens.
        /// </summary>
        private void WorkFlowManager_OnWorkflowItemInstanceStopped(RunningWorkFlowItemInstance WorkflowItemInstance, string VirtualAgentID, string WorkflowID)
        {
            switch (WorkflowItemInstance.ConstructType)
            {
                case ConstructType.Process:
                    m_ProcessManager.StopProcess(WorkflowItemInstance.ID);
                    break;
                case ConstructType.Task:
                    m_TaskManager.StopTask(WorkflowItemInstance.ID);
                    break;
                case ConstructType.Trigger:
                    // The virtual agent ID is expanded to a list of concrete agent IDs, and each
                    // one is checked and messaged on its own.
                    List<string> AgentIDList = MapVirtualAgentIDToAgentIDs(VirtualAgentID, WorkflowItemInstance);// must look up any/all, blank
                    foreach (string AgentID in AgentIDList)
                    {
                        // An agent that is offline, or has no authenticated session, is skipped
                        // without a message, but the failsafe timer below is still registered for
                        // the instance.
                        if (IsAgentOnline(AgentID))
                        {
                            BPAExecutionServerSession theAgent = m_WCFServer.GetSessionFromAgentID(AgentID);

                            if (theAgent != null && m_WCFServer.IsSessionAuthenticated(theAgent.SessionID))
                            {
                                StopTaskOnAgentRequestMessage theMessage = new StopTaskOnAgentRequestMessage();
                                theMessage.InstanceID = WorkflowItemInstance.ID;
                                theMessage.ConnectionID = theAgent.SessionID;

                                try
                                {
                                    m_WCFServer.StopTaskOnAgentRequestAsync(theMessage, theAgent);
                                }
                                catch (Exception ex)
                                {
                                    // A failed send is logged and the loop goes on, so the
                                    // remaining agents get their stop request and the failsafe
                                    // timer below is started.
                                    ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
                                }
                            }
                        }
                    }

                    //Add a failsafe for a task thats running
                    lock (m_InstanceIDToStopTimer)
                    {
                        // Only one stop timer exists per instance ID. A repeated stop while a
                        // timer is pending keeps the existing timer, which also avoids the
                        // exception Dictionary.Add throws on a duplicate key.
                        if (!m_InstanceIDToStopTimer.ContainsKey(WorkflowItemInstance.ID))
                        {
                            // After 5000 ms, theTaskStopTimer_Elapsed reports the instance to the
                            // task manager as Stopped, whether or not any agent answered the stop
                            // request.
                            Timer theTimer = new Timer();
                            theTimer.Elapsed += theTaskStopTimer_Elapsed;
                            theTimer.Interval = 5000;
                            theTimer.Start();
                            m_InstanceIDToStopTimer.Add(WorkflowItemInstance.ID, theTimer);
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Pause is forwarded only for processes and tasks; triggers and all other construct types
        /// are ignored.
        /// </summary>
        private void WorkFlowManager_OnWorkflowItemInstancePaused(RunningWorkFlowItemInstance WorkflowItemInstance, string VirtualAgentID, string WorkflowID)
        {
            switch (WorkflowItemInstance.ConstructType)
            {
                case ConstructType.Process:
                    m_ProcessManager.PauseProcess(WorkflowItemInstance.ID);
                    break;
                case ConstructType.Task:
                    m_TaskManager.PauseTask(WorkflowItemInstance.ID);
                    break;
                case ConstructType.Trigger:
                    break;
            }
        }

        /// <summary>
        /// Resume follows the same routing as pause: only processes and tasks are forwarded.
        /// </summary>
        private void WorkFlowManager_OnWorkflowItemInstanceResumed(RunningWorkFlowItemInstance WorkflowItemInstance, string VirtualAgentID, string WorkflowID)
        {
            switch (WorkflowItemInstance.ConstructType)
            {
                case ConstructType.Process:
                    m_ProcessManager.ResumeProcess(WorkflowItemInstance.ID);
                    break;
                case ConstructType.Task:
                    m_TaskManager.ResumeTask(WorkflowItemInstance.ID);
                    break;
                case ConstructType.Trigger:
                    break;
            }
        }

        /// <summary>
        /// Called on each status change of a workflow item. It builds the info record, loads the
        /// construct and agent, writes log events and updates the construct's execution fields. The
        /// method blocks until every task it starts has finished.
        /// </summary>
        private void WorkFlowManager_OnWorkflowItemInstanceStatusChanged(RunningWorkFlowInstance WorkflowInstance, RunningWorkFlowItemInstance WorkflowItemInstance, WorkFlowItemExecutionStatus OldStatus)
        {
            // When the new status equals the old one, nothing is logged, so a change raised twice
            // is recorded once.
            if (WorkflowItemInstance.Status == OldStatus) // ignore double processing but don't ignore "do not log" add a status check
                return;

            // Items with CanLog false are skipped entirely: no log event, no LogFinishedItem and
            // no construct update.
            if (!WorkflowItemInstance.CanLog)
                return;

            RunningWorkflowItemInstanceInfo theRunningWorkflowItemInstanceInfo = new RunningWorkflowItemInstanceInfo();
            theRunningWorkflowItemInstanceInfo.WorkflowID = WorkflowInstance.WorkFlow.ID;
            theRunningWorkflowItemInstanceInfo.WorkflowName = WorkflowInstance.WorkFlow.Name;
            theRunningWorkflowItemInstanceInfo.WorkflowInstanceID = WorkflowInstance.ID;
            theRunningWorkflowItemInstanceInfo.WorkflowInstanceName = WorkflowInstance.Name;
            theRunningWorkflowItemInstanceInfo.WorkflowItemID = WorkflowItemInstance.RunningWorkFlowItemID;
            theRunningWorkflowItemInstanceInfo.WorkflowItemInstanceID = WorkflowItemInstance.ID;
            theRunningWorkflowItemInstanceInfo.StartedAt = WorkflowItemInstance.StartedAt;
            theRunningWorkflowItemInstanceInfo.EndedAt = WorkflowItemInstance.EndedAt;
            theRunningWorkflowItemInstanceInfo.Status = WorkflowItemInstance.Status;
            theRunningWorkflowItemInstanceInfo.TransactionID = WorkflowItemInstance.TransactionID;
            theRunningWorkflowItemInstanceInfo.ItemVariables = WorkflowItemInstance.ItemVariables;
            theRunningWorkflowItemInstanceInfo.SerializedVariables = WorkflowItemInstance.VariableData.Base64Serialization;
            theRunningWorkflowItemInstanceInfo.ConstructType = WorkflowItemInstance.ConstructType;
            theRunningWorkflowItemInstanceInfo.ConstructID = WorkflowItemInstance.RunningConstructID;
            theRunningWorkflowItemInstanceInfo.AgentID = WorkflowItemInstance.AgentID;

            AutomationConstruct theConstruct = null;
            AutomationConstruct theAgent = null;

            // Start items skip both lookups, so theConstruct and theAgent stay null, ConstructName
            // and AgentName stay unset, and the construct updates further down do nothing.
            if (WorkflowItemInstance.ConstructType != ConstructType.Start)
            {
                Task loadConstructTask;
                Task loadAgentTask;

                // The construct and agent lookups are independent, so they run in parallel. Each
                // one stores the loaded record on the item instance, so later status changes for
                // the same item reuse it without reading the data manager again.
                loadConstructTask = Task.Factory.StartNew(() =>
                {
                    if (WorkflowItemInstance.RunningConstruct == null)
                    {                            
                        theConstruct = m_DataManager.GetRecord(theRunningWorkflowItemInstanceInfo.ConstructID, WorkflowItemInstance.ConstructType);
                        WorkflowItemInstance.RunningConstruct = theConstruct;                        
                    }

                    // Reading back from the instance picks up a record cached by an earlier call.
                    // The value is still null when the data manager found no record.
                    theConstruct = WorkflowItemInstance.RunningConstruct;

                    if (theConstruct != null)
                        theRunningWorkflowItemInstanceInfo.ConstructName = theConstruct.Name;
                }, TaskCreationOptions.PreferFairness);

                loadAgentTask = Task.Factory.StartNew(() =>
                {
                    // An empty AgentID skips the lookup, and theAgent then holds whatever is
                    // already on the instance, possibly null.
                    if (WorkflowItemInstance.Agent == null && !string.IsNullOrEmpty(theRunningWorkflowItemInstanceInfo.AgentID))
                    {                        
                        theAgent = m_DataManager.GetRecord(theRunningWorkflowItemInstanceInfo.AgentID, ConstructType.AgentGroup);  //actually agent or group
                        WorkflowItemInstance.Agent = theAgent;                    
                    }

                    theAgent = WorkflowItemInstance.Agent;

                    if (theAgent != null)
                        theRunningWorkflowItemInstanceInfo.AgentName = theAgent.Name;
                }, TaskCreationOptions.PreferFairness);

                // Both lambdas write theConstruct, theAgent and fields of the info record. Waiting
                // here makes those writes complete before the Notes text is built from them.
                Task.WaitAll(new Task[] { loadConstructTask, loadAgentTask });
            }

            // Notes are built from the item's status and the resolved agent. They are used both as
            // log text and as the construct's ResultText.
            theRunningWorkflowItemInstanceInfo.Notes = GetInstanceStatusText(WorkflowItemInstance, theRunningWorkflowItemInstanceInfo.Status, theAgent);

            // A Start item that stops ends here: it is not logged and no construct is updated.
            if (theRunningWorkflowItemInstanceInfo.Status == WorkFlowItemExecutionStatus.Stopped && theRunningWorkflowItemInstanceInfo.ConstructType == ConstructType.Start)
                return;

            // Only these four statuses are passed to LogFinishedItem, and they are checked against
            // the status as it stands before the NotRun handling below.
            if (theRunningWorkflowItemInstanceInfo.Status == WorkFlowItemExecutionStatus.CompletedWithSuccess ||
                theRunningWorkflowItemInstanceInfo.Status == WorkFlowItemExecutionStatus.CompletedWithFailure ||
                theRunningWorkflowItemInstanceInfo.Status == WorkFlowItemExecutionStatus.OrphanRunning ||
                theRunningWorkflowItemInstanceInfo.Status == WorkFlowItemExecutionStatus.AgentUnavailable)
            {
                m_DataManager.LogFinishedItem(theRunningWorkflowItemInstanceInfo);
            }

            // An EndedAt equal to the minimum date means the item has not ended, so this status
            // change is treated as a start. Any other EndedAt is treated as an end, which writes
            // end events and updates the result fields and counters.
            if (theRunningWorkflowItemInstanceInfo.EndedAt == InfoManager.GetMinDateTime())
            {
                // On a start, logging and the construct reset do not depend on each other, so they
                // run in parallel.
                Task loggingTask = Task.Factory.StartNew(() =>
                    {
                        m_LoggingManager.LogInstanceStartEvent(theRunningWorkflowItemInstanceInfo, WorkflowInstance.ReportingConnectionID);
                        m_LoggingManager.LogExecutionEvent(theRunningWorkflowItemInstanceInfo, WorkflowInstance.ReportingConnectionID);
                    }, TaskCreationOptions.PreferFairness);

                Task updateTask = Task.Factory.StartNew(() =>
                    {
                        if (theConstruct != null)
                        {
                            //clear ending time and status per requirements
                            theConstruct.StartedOn = DateTime.UtcNow;
                            // EndedOn is reset to the same minimum-date value that marks an
                            // unfinished item in EndedAt.
                            theConstruct.EndedOn = InfoManager.GetMinDateTime();
                            theConstruct.ResultCode = 0;
                            theConstruct.ResultText = string.Empty;
                            m_DataManager.UpdateRecordExecutionInfo(theConstruct);
                        }
                    }, TaskCreationOptions.PreferFairness);

                Task.WaitAll(new Task[] { loggingTask, updateTask });
            }
            else
            {
                // theResult is captured by both tasks below, and the logging task can reassign it
                // for NotRun items. The update task runs after the logging task, so it reads the
                // resolved value; whether the item was NotRun is read before either task runs.
                AutomationObjectRunResultType theResult = BelvenexConstants.TranslateEnums(theRunningWorkflowItemInstanceInfo.Status);
                // blnNotRun is taken before the logging task can overwrite Status, so the counter
                // logic still knows the item was NotRun.
                bool blnNotRun = theRunningWorkflowItemInstanceInfo.Status == WorkFlowItemExecutionStatus.NotRun;

                Task loggingTask = Task.Factory.StartNew(() =>
                    {
                        if (theRunningWorkflowItemInstanceInfo.Status == WorkFlowItemExecutionStatus.NotRun)
                        {
                            // The NotRun outcome is resolved from the Notes text. A Success result
                            // turns the status into Stopped; any other result becomes Failure with
                            // status CompletedWithFailure. In this case a start event is written
                            // before the execution and end events.
                            theResult = TaskManager.ResolveDidNotRunStatus(theRunningWorkflowItemInstanceInfo.Notes);

                            //Object is not selected for run due to Start Time Exclusion, it is added to manual run queue, and it is not selected for manual run. 
                            if (theResult == AutomationObjectRunResultType.Success)
                            {
                                theResult = AutomationObjectRunResultType.Success;
                                theRunningWorkflowItemInstanceInfo.Status = WorkFlowItemExecutionStatus.Stopped;
                            }
                            //Object is not selected for run due to Work Period Exclusion, it is added to manual run queue, and it is not selected for manual run.
                            else
                            {
                                theResult = AutomationObjectRunResultType.Failure;
                                theRunningWorkflowItemInstanceInfo.Status = WorkFlowItemExecutionStatus.CompletedWithFailure;
                            }


                            m_LoggingManager.LogInstanceStartEvent(theRunningWorkflowItemInstanceInfo, WorkflowInstance.ReportingConnectionID);
                        }
                        m_LoggingManager.LogExecutionEvent(theRunningWorkflowItemInstanceInfo, WorkflowInstance.ReportingConnectionID);

                        // The end event receives the result as an integer code, the same value
                        // later stored in the construct's ResultCode.
                        m_LoggingManager.LogInstanceEndEvent(theRunningWorkflowItemInstanceInfo, theRunningWorkflowItemInstanceInfo.Notes, (int)theResult, WorkflowInstance.ReportingConnectionID);
                    }, TaskCreationOptions.PreferFairness);

                // The continuation has no OnlyOnRanToCompletion option, so the construct is still
                // updated when the logging task faults. The WaitAll below then rethrows that
                // fault.
                Task updateTask = loggingTask.ContinueWith((theLoggingTask) =>
                    {
                        if (theConstruct != null)
                        {
                            theConstruct.EndedOn = DateTime.UtcNow;
                            theConstruct.ResultCode = (int)theResult;
                            theConstruct.ResultText = theRunningWorkflowItemInstanceInfo.Notes;

                            // NotRun items update the result fields but are left out of
                            // SuccessCount and FailureCount.
                            if (!blnNotRun)
                            {
                                // For example, a Success result adds one to SuccessCount; any
                                // result other than Success adds one to FailureCount.
                                if (theResult == AutomationObjectRunResultType.Success)
                                    theConstruct.SuccessCount ++;
                                else
                                    theConstruct.FailureCount ++;
                            }

                            m_DataManager.UpdateRecordExecutionInfo(theConstruct);
                        }
                    }, TaskContinuationOptions.PreferFairness);

                // Waiting on both tasks lets an exception from either one reach the caller as an
                // AggregateException.
                Task.WaitAll(new Task[] { loggingTask, updateTask });
            }
        }

        /// <summary>
        /// A null record passes through the cast as null. A record that is not a TriggerConstruct
        /// throws InvalidCastException.
        /// </summary>
        private TriggerConstruct WorkFlowManager_OnGetTriggerConstruct(string TriggerConstructID)
        {
            TriggerConstruct theTriggerConstruct = (TriggerConstruct)m_DataManager.GetRecord(TriggerConstructID, ConstructType.Trigger);
            return theTriggerConstruct;
        }

        /// <summary>
        /// The method returns the shared m_ServerProperties object itself, not a new one. Each call
        /// stamps it with the execution server's ServerID, so the change is visible to every holder
        /// of that object.
        /// </summary>
        private ServerPropertiesConstruct WorkFlowManager_OnGetServerPropertiesConstruct()
        {
            ServerPropertiesConstruct theServerPropertiesConstruct = null;
            theServerPropertiesConstruct = m_ServerProperties;
            theServerPropertiesConstruct.ServerID = m_ExecutionServerProperties.ServerID;

            return theServerPropertiesConstruct;
        }

        private AgentPropertiesConstruct WorkflowManager_OnGetAgentPropertiesConstruct(string AgentID)
        {
            // Builds the composite agent properties for AgentID, passing null as the second and
            // fourth arguments and a fixed identifier string as the third.
            return GetCompositeAgentProperties(AgentID, null, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", null);
        }

        /// <summary>
        /// A null ServerProperties selects the overload that works without explicit server
        /// properties.
        /// </summary>
        private bool WorkflowManager_OnDoesConstructMeetServerStaging(AutomationConstruct Construct, ServerPropertiesConstruct ServerProperties)
        {
            bool meetsStage = false;
            if (ServerProperties == null)
                meetsStage = DoesConstructMeetServerStaging(Construct);
            else
                meetsStage = DoesConstructMeetServerStaging(Construct, ServerProperties);

            return meetsStage;
        }

        private bool WorkflowManager_OnDoesConstructMeetAgentStaging(AutomationConstruct Construct, string AgentID)
        {
            return DoesConstructMeetAgentStaging(Construct, AgentID);
        }

        /// <summary>
        /// This handler and those that follow pass the workflow manager's requests straight to the
        /// server's own helpers, with the same arguments.
        /// </summary>
        private List<string> WorkflowManager_OnMapAgentGroupIDToAgentIDs(string VirtualAgentID)
        {
            return MapAgentGroupIDToAgentIDs(VirtualAgentID);
        }

        private string WorkflowManager_OnGetAgentSessionID(string VirtualAgentID)
        {
            return GetAgentSessionID(VirtualAgentID);
        }

        private bool WorkflowManager_OnIsAgentOnline(string VirtualAgentID)
        {
            return IsAgentOnline(VirtualAgentID);
        }

        private bool WorkflowManager_OnIsAgentEnabled(string VirtualAgentID)
        {
            return IsAgentEnabled(VirtualAgentID);
        }

        private bool WorkflowManager_OnIsAgentSystemDefined(string VirtualAgentID)
        {
            return InfoManager.IsVirtualAgentASystemAgent(VirtualAgentID);
        }


        /// <summary>
        /// int.MinValue is returned when the agent has no session, which keeps "unknown" apart from
        /// a real CPU reading such as 0.
        /// </summary>
        private int WorkflowManager_OnGetAgentUtilization(string VirtualAgentID)
        {
            int val = int.MinValue;
            string sessionID = GetAgentSessionID(VirtualAgentID);
            BPAExecutionServerSession theSession = m_WCFServer.GetSessionFromSessionID(sessionID);
            if (theSession != null)
            {
                val = theSession.LatestMetrics.TotalCPUPercentage;
            }
            return val;
        }

        private bool WorkflowManager_OnIsTriggerTypeLicensed(TriggerType theTriggerType)
        {
            return IsTriggerTypeLicensed(theTriggerType);
        }

        private WorkflowPropertiesConstruct WorkflowManager_OnGetCompositeWorkflowProperties(string WorkflowID, string ServerID, WorkflowPropertiesConstruct Prototype)
        {
            return GetCompositeWorkflowProperties(WorkflowID, ServerID, Prototype);
        }

        private WorkflowItemPropertiesConstruct WorkflowManager_OnGetCompositeWorkflowItemProperties(string WorkflowItemID, string WorkflowID, string ServerID, WorkflowItemPropertiesConstruct Prototype)
        {
            return GetCompositeWorkflowItemProperties(WorkflowItemID, WorkflowID, ServerID, Prototype);
        }

        private List<ExclusionPeriod> WorkflowManager_OnGetCompositeExclusions(string ConstructID, string WorkflowID, string ServerID, bool Trim, ConstructType SourceType)
        {
            return GetCompositeExclusions(ConstructID, WorkflowID, ServerID, Trim, SourceType);
        }

        #endregion

        #region TaskManager Event Handlers

        /// <summary>
        /// Sends a run request to the session named by DestinationConnectionID. It returns false
        /// without sending when that session is missing or not authenticated. Otherwise it returns
        /// true, even when the send itself throws.
        /// </summary>
        private bool TaskManager_OnSendStartTaskRequest(RunningTaskInstance TaskInstance)
        {
            BPAExecutionServerSession theAgent = m_WCFServer.GetSessionFromSessionID(TaskInstance.DestinationConnectionID);

            if (theAgent != null && m_WCFServer.IsSessionAuthenticated(theAgent.SessionID))
            {
                RunTaskOnAgentRequestMessage theMessage = new RunTaskOnAgentRequestMessage();
                theMessage.TaskID = TaskInstance.Task.ID;
                theMessage.Name = TaskInstance.Task.Name;
                theMessage.TaskAML = TaskInstance.Task.AML;
                theMessage.InstanceID = TaskInstance.InstanceID;
                theMessage.VariableData = TaskInstance.VariableData;
                theMessage.TaskProperties = TaskInstance.Task.TaskProperties;
                theMessage.AgentProperties = TaskInstance.AgentProperties;
                theMessage.ConnectionID = theAgent.SessionID;

                // The priority settings are rewritten before sending. WaitForever is left
                // unchanged. AbortTaskAfterTimeOut becomes AbortTask and keeps its timeout.
                // AbortTask, and any other value, keeps its action but has its wait timeout set to
                // 0.
                switch (theMessage.TaskProperties.PriorityAction)
                {
                    case PriorityAction.WaitForever:
                        //do not change state
                        break;
                    case PriorityAction.AbortTaskAfterTimeOut:
                        theMessage.TaskProperties.PriorityAction = PriorityAction.AbortTask;
                        break;
                    case PriorityAction.AbortTask:
                    default:
                        theMessage.TaskProperties.PriorityWaitTimeOut = 0;
                        break;
                }

                // Credentials are attached only when agent properties are present. Every
                // credential construct from the data manager is placed in a new list, replacing
                // any list that was already there.
                if (theMessage.AgentProperties != null)
                {
                    //include credentials
                    ConstructCollection allCredentials = m_DataManager.GetAllCredentialConstructs();

                    theMessage.AgentProperties.Credentials = new CredentialsArrayList();
                    theMessage.AgentProperties.Credentials.AddRange(allCredentials);
                }

                TaskConstruct theTaskConstruct = TaskInstance.Task;
                // The task record is reloaded by ID, and its run fields are reset before the
                // request is sent. If the record is not found, the reset is skipped but the
                // request is still sent.
                theTaskConstruct = (TaskConstruct)m_DataManager.GetRecord(theTaskConstruct.ID, ConstructType.Task);  //not private it seems

                if (theTaskConstruct != null)
                {
                    //clear ending time and status per requirements
                    theTaskConstruct.StartedOn = DateTime.UtcNow;
                    theTaskConstruct.EndedOn = InfoManager.GetMinDateTime();
                    theTaskConstruct.ResultCode = 0;
                    theTaskConstruct.ResultText = string.Empty;
                    m_DataManager.UpdateRecordExecutionInfo(theTaskConstruct);
                }

                try
                {
                    m_WCFServer.RunTaskOnAgentRequestAsync(theMessage, theAgent);
                }
                catch (Exception)
                {
                    // A failed send is written to the event log, and the method goes on to
                    // register the start failsafe and return true.
                    StringManager.GuardedWriteToEventLog(m_EventLogSourceName, "ExecutionServer TaskManager_OnSendStartTaskRequest encounted error", System.Diagnostics.EventLogEntryType.Error);
                }

                //Add a failsafe for a task thats running
                lock (m_InstanceIDToStartTimer)
                {
                    // One start timer per instance ID, firing after 50000 ms into
                    // theTaskStartTimer_Elapsed. An instance that already has one keeps it.
                    if (!m_InstanceIDToStartTimer.ContainsKey(TaskInstance.InstanceID))
                    {
                        Timer theTimer = new Timer();
                        theTimer.Elapsed += theTaskStartTimer_Elapsed;
                        theTimer.Interval = 50000;
                        theTimer.Start();
                        m_InstanceIDToStartTimer.Add(TaskInstance.InstanceID, theTimer);
                    }
                }

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The stop goes to the agent named by the instance's AgentProperties.ParentID. The stop
        /// failsafe is registered even when the agent is offline or has no authenticated session.
        /// </summary>
        private void TaskManager_OnSendStopTaskRequest(RunningTaskInstance Instance)
        {
            string AgentID = Instance.AgentProperties.ParentID;
            string InstanceID = Instance.InstanceID;

            if (IsAgentOnline(AgentID))
            {
                BPAExecutionServerSession theAgent = m_WCFServer.GetSessionFromAgentID(AgentID);

                if (theAgent != null && m_WCFServer.IsSessionAuthenticated(theAgent.SessionID))
                {
                    StopTaskOnAgentRequestMessage theMessage = new StopTaskOnAgentRequestMessage();
                    theMessage.InstanceID = InstanceID;
                    theMessage.ConnectionID = theAgent.SessionID;

                    try
                    {
                        // Exceptions from the send are discarded, so the failsafe timer below
                        // still starts.
                        m_WCFServer.StopTaskOnAgentRequestAsync(theMessage, theAgent);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            
            //Add a failsafe for task thats running
            lock (m_InstanceIDToStopTimer)
            {
                if (!m_InstanceIDToStopTimer.ContainsKey(InstanceID))
                {
                    Timer theTimer = new Timer();
                    theTimer.Elapsed += theTaskStopTimer_Elapsed;
                    theTimer.Interval = 5000;
                    theTimer.Start();
                    m_InstanceIDToStopTimer.Add(InstanceID, theTimer);
                }
            }
        }

        /// <summary>
        /// Same pattern as stop, but a send failure is rethrown. When that happens the method
        /// leaves before the pause timer is registered.
        /// </summary>
        private void TaskManager_OnSendPauseTaskRequest(RunningTaskInstance Instance)
        {
            string AgentID = Instance.AgentProperties.ParentID;
            string InstanceID = Instance.InstanceID;
            
            if (IsAgentOnline(AgentID))
            {
                BPAExecutionServerSession theAgent = m_WCFServer.GetSessionFromAgentID(AgentID);

                if (theAgent != null && m_WCFServer.IsSessionAuthenticated(theAgent.SessionID))
                {
                    PauseTaskOnAgentRequestMessage theMessage = new PauseTaskOnAgentRequestMessage();
                    theMessage.InstanceID = InstanceID;
                    theMessage.ConnectionID = theAgent.SessionID;

                    try
                    {
                        m_WCFServer.PauseTaskOnAgentRequestAsync(theMessage, theAgent);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }

            //Add a failsafe for a task thats pausing
            lock (m_InstanceIDToPauseTimer)
            {
                // The pause failsafe is keyed by instance ID and fires theTaskPauseTimer_Elapsed
                // after 5000 ms. An instance that already has a pause timer keeps it.
                if (!m_InstanceIDToPauseTimer.ContainsKey(InstanceID))
                {
                    Timer theTimer = new Timer();
                    theTimer.Elapsed += theTaskPauseTimer_Elapsed;
                    theTimer.Interval = 5000;
                    theTimer.Start();
                    m_InstanceIDToPauseTimer.Add(InstanceID, theTimer);
                }
            }
        }

        /// <summary>
        /// Same pattern as pause, and a send failure is likewise rethrown before any timer is
        /// registered.
        /// </summary>
        private void TaskManager_OnSendResumeTaskRequest(RunningTaskInstance Instance)
        {
            string AgentID = Instance.AgentProperties.ParentID;
            string InstanceID = Instance.InstanceID;

            if (IsAgentOnline(AgentID))
            {
                BPAExecutionServerSession theAgent = m_WCFServer.GetSessionFromAgentID(AgentID);

                if (theAgent != null && m_WCFServer.IsSessionAuthenticated(theAgent.SessionID))
                {
                    ResumeTaskOnAgentRequestMessage theMessage = new ResumeTaskOnAgentRequestMessage();
                    theMessage.InstanceID = InstanceID;
                    theMessage.ConnectionID = theAgent.SessionID;

                    try
                    {
                        m_WCFServer.ResumeTaskOnAgentRequestAsync(theMessage, theAgent);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }

            //Add a failsafe for a task thats resuming
            lock (m_InstanceIDToPauseTimer)
            {
                // Resume registers in m_InstanceIDToPauseTimer with the pause handler. A pause
                // timer still pending for the same instance therefore stops a new one from being
                // added.
                if (!m_InstanceIDToPauseTimer.ContainsKey(InstanceID))
                {
                    Timer theTimer = new Timer();
                    theTimer.Elapsed += theTaskPauseTimer_Elapsed;
                    theTimer.Interval = 5000;
                    theTimer.Start();
                    m_InstanceIDToPauseTimer.Add(InstanceID, theTimer);
                }
            }
        }

        /// <summary>
        /// The result is posted to the workflow manager first. Clients are then told about changed
        /// variables, and a log record is built. Only manual runs write log events and update the
        /// task record.
        /// </summary>
        private void TaskManager_OnRunningInstanceCompleted(RunningTaskInstance Instance, AutomationObjectRunResult ObjectRunResult)
        {
            m_WorkflowManager.PostAutomationObjectResult(ObjectRunResult);

            // Clients are notified only when the result carries serialized variable data.
            if (ObjectRunResult.VariableData != null && ObjectRunResult.VariableData.Base64Serialization != null)
            {
                NotifyOfVariablesChangedRequestMessage theMessage = new NotifyOfVariablesChangedRequestMessage();
                theMessage.VariableDataBase64Serialization = ObjectRunResult.VariableData.Base64Serialization;

                try
                {
                    // With no sender connection the notice is broadcast to all WindowComponent
                    // clients; otherwise it goes only to the connection that started the run.
                    if (string.IsNullOrWhiteSpace(Instance.SenderConnectionID))
                        m_CommBridge.SendMessageToAllClientsOfTypeRequested(theMessage, ClientType.WindowComponent);
                    else
                        m_CommBridge.SendMessageToSpecificClientRequested(theMessage, Instance.SenderConnectionID);
                }
                catch (Exception)
                {
                }
            }

            //BPA-1599 log task explictly (when run manually) execution will already be logged
            RunningWorkflowItemInstanceInfo theRunningWorkflowItemInstanceInfo;

            theRunningWorkflowItemInstanceInfo = new RunningWorkflowItemInstanceInfo();
            // The workflow fields are left empty because this record describes the task instance
            // by itself, not an item within a workflow.
            theRunningWorkflowItemInstanceInfo.WorkflowID = string.Empty;
            theRunningWorkflowItemInstanceInfo.WorkflowName = string.Empty;
            theRunningWorkflowItemInstanceInfo.WorkflowInstanceID = string.Empty;
            theRunningWorkflowItemInstanceInfo.WorkflowItemID = string.Empty;
            theRunningWorkflowItemInstanceInfo.WorkflowItemInstanceID = Instance.InstanceID;
            theRunningWorkflowItemInstanceInfo.TransactionID = Instance.TransactionID;
            theRunningWorkflowItemInstanceInfo.EndedAt = DateTime.UtcNow;
            theRunningWorkflowItemInstanceInfo.ConstructType = ConstructType.Task;
            theRunningWorkflowItemInstanceInfo.ConstructID = Instance.Task.ID;
            theRunningWorkflowItemInstanceInfo.ConstructName = Instance.Task.Name;
            theRunningWorkflowItemInstanceInfo.AgentID = Instance.AgentProperties.ParentID;

            AutomationConstruct theAgent = Instance.Agent;

            if (theAgent != null)
                theRunningWorkflowItemInstanceInfo.AgentName = theAgent.Name;

            // This temporary instance exists only so GetInstanceStatusText can build Notes from
            // the result text.
            RunningWorkFlowItemInstance theRunningWorkFlowItemInstance = new RunningWorkFlowItemInstance(theRunningWorkflowItemInstanceInfo.WorkflowInstanceID, theRunningWorkflowItemInstanceInfo.WorkflowItemID, theRunningWorkflowItemInstanceInfo.ConstructID, theRunningWorkflowItemInstanceInfo.ConstructName, theRunningWorkflowItemInstanceInfo.ConstructType, theRunningWorkflowItemInstanceInfo.AgentID);
            theRunningWorkFlowItemInstance.StatusText = ObjectRunResult.Text;

            // The run result is translated into a workflow status, and Notes are built from that
            // status, the result text and the agent.
            theRunningWorkflowItemInstanceInfo.Status = BelvenexConstants.TranslateEnums(ObjectRunResult.Result);
            theRunningWorkflowItemInstanceInfo.Notes = GetInstanceStatusText(theRunningWorkFlowItemInstance, theRunningWorkflowItemInstanceInfo.Status, theAgent);
            // Only manual runs are logged here and update the task record from ObjectRunResult.
            // Other runs do neither in this method.
            if (Instance.ManualRun)
            {
                m_LoggingManager.LogExecutionEvent(theRunningWorkflowItemInstanceInfo, Instance.SenderConnectionID);
                m_LoggingManager.LogInstanceEndEvent(theRunningWorkflowItemInstanceInfo, theRunningWorkflowItemInstanceInfo.Notes, (int)ObjectRunResult.Result, Instance.SenderConnectionID);

                //Update Task regardless of where it came from 
                TaskConstruct theTaskConstruct = Instance.Task;
                // The task is reloaded by ID before its result fields are set. If it is not found,
                // the log events above are still written but no counters change.
                theTaskConstruct = (TaskConstruct)m_DataManager.GetRecord(theTaskConstruct.ID, ConstructType.Task);  //not private it seems
                if (theTaskConstruct != null)
                {
                    theTaskConstruct.EndedOn = DateTime.UtcNow;
                    theTaskConstruct.ResultCode = (int)ObjectRunResult.Result;
                    theTaskConstruct.ResultText = theRunningWorkflowItemInstanceInfo.Notes;

                    // As in the status-change handler, a NotRun result updates the result fields
                    // but not SuccessCount or FailureCount.
                    if (theRunningWorkflowItemInstanceInfo.Status != WorkFlowItemExecutionStatus.NotRun)
                    {
                        if (ObjectRunResult.Result == AutomationObjectRunResultType.Success)
                            theTaskConstruct.SuccessCount++;
                        else
                            theTaskConstruct.FailureCount++;
                    }

                    m_DataManager.UpdateRecordExecutionInfo(theTaskConstruct);
                }
            }
        }

        #endregion


        #region Timer Event Handlers

        /// <summary>
        /// Stop failsafe handler. It finds the instance ID by scanning for the entry whose timer
        /// fired, reports that instance to the task manager as Stopped with empty text, removes the
        /// entry, then detaches and disposes the timer.
        /// </summary>
        private void theTaskStopTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Timer theTimer = (Timer)sender;
            // The timer is stopped first so that, with its default AutoReset, it does not fire
            // again while this handler is running.
            theTimer.Stop();

            // Holding the same lock used by the stop request handlers means no new stop timer can
            // be added while the dictionary is scanned and changed.
            lock (m_InstanceIDToStopTimer)
            {
                string taskID = string.Empty;

                // The loop breaks before the entry is removed, because changing a Dictionary
                // during foreach throws.
                foreach (KeyValuePair<string, Timer> kvp in m_InstanceIDToStopTimer)
                {
                    if (kvp.Value == theTimer)
                    {
                        taskID = kvp.Key;
                        // TaskCompleted runs while the lock on m_InstanceIDToStopTimer is held, so
                        // stop requests for other instances wait until it returns.
                        m_TaskManager.TaskCompleted(taskID, RunTaskResult_t.Stopped, string.Empty, null);
                        break;
                    }
                }

                if (taskID != null)
                    m_InstanceIDToStopTimer.Remove(taskID);
            }

            // The timer has already left the dictionary, so it can be detached and disposed
            // outside the lock.
            theTimer.Elapsed -= theTaskStopTimer_Elapsed;
            theTimer.Dispose();
        }

        #endregion
    }
}
