/*
 * Handles timer, process-manager and schedule-trigger events for the partial ExecutionServer
 * class. Start, stop, pause and resume requests from the process manager become asynchronous WCF
 * messages to the session of the agent running the process, and a start also resets the stored
 * process record's run info. The completion handler posts the result to the workflow manager and
 * forwards changed variables to the requesting client. For manual runs it also logs the run and
 * updates success and failure counts. A stop request arms a 5-second timer per instance whose
 * expiry reports the instance as Stopped. Timer handlers share one pattern: stop the timer, find
 * and remove its map entry under a lock on that map, then unhook and dispose it.
 */
using System;
using System.Collections.Generic;
using BelveNex.Constructs.v11;
using BelveNex.Communications.Server;
using BelveNex.Messages.WCF;
using BelveNex.Utilities.v11;
using BelveNex.BPAServer.Execution;
using BelveNex.Triggers.Runtime;
using System.Timers;
using BelveNex.Constructs.v11.Licensing;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Description;
using System.ServiceModel;
using BelveNex.BPAServer.DataManager.v11;

namespace BelveNex.BPAServer.Execution
{
    public partial class ExecutionServer : ServerBase, IBPAExecutionServer, IExecutionServer
    {
        #region Events

        /// <summary>
        /// The sender timer is the only handle the event gives, so the instance key is found by
        /// comparing map values by reference. Stopping first disables the timer so it does not keep
        /// elapsing on its interval. This pause timer only cleans up its entry and reports nothing.
        /// </summary>
        private void theTaskPauseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Timer t = (Timer)sender;
            t.Stop();
            lock (m_InstanceIDToPauseTimer)
            {
                string InstanceKey = string.Empty;
                foreach (KeyValuePair<string, Timer> kvp in m_InstanceIDToPauseTimer)
                {
                    if (kvp.Value == t)
                    {
                        InstanceKey = kvp.Key;
                        break;
                    }
                }

                if (InstanceKey != null)
                    m_InstanceIDToPauseTimer.Remove(InstanceKey);
            }
            t.Elapsed -= theTaskPauseTimer_Elapsed;
            t.Dispose();
        }

        /// <summary>
        /// Unlike the pause timer, this expiry reports the task to the task manager as completed
        /// with an Unknown result, inside the lock and before the entry is removed.
        /// </summary>
        private void theTaskStartTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Timer t = (Timer)sender;
            t.Stop();
            lock (m_InstanceIDToStartTimer)
            {
                string InstanceKey = string.Empty;
                foreach (KeyValuePair<string, Timer> kvp in m_InstanceIDToStartTimer)
                {
                    if (kvp.Value == t)
                    {
                        InstanceKey = kvp.Key;
                        m_TaskManager.TaskCompleted(InstanceKey, RunTaskResult_t.Unknown, string.Empty, null);
                        break;
                    }
                }

                if (InstanceKey != null)
                    m_InstanceIDToStartTimer.Remove(InstanceKey);
            }
            t.Elapsed -= theTaskStartTimer_Elapsed;
            t.Dispose();
        }

        /// <summary>
        /// Returns false when no session matches the destination connection ID, and in that case
        /// nothing is sent and no record is touched. Otherwise it resets the stored record's run
        /// info: start time set to now in UTC, end time to the minimum date, code 0 and empty text.
        /// </summary>
        private bool ProcessManager_OnSendStartProcessRequest(RunningProcessInstance ProcessInstance)
        {
            BPAExecutionServerSession s = m_WCFServer.GetSessionFromSessionID(ProcessInstance.DestinationConnectionID);
            if (s != null)
            {
                RunProcessOnAgentRequestMessage Request = new RunProcessOnAgentRequestMessage();
                Request.InstanceID = ProcessInstance.InstanceID;
                Request.Process = ProcessInstance.Process;
                Request.ConnectionID = s.SessionID;

                ProcessConstruct p = ProcessInstance.Process;
                // The stored record replaces the construct carried on the instance, so only the
                // stored copy is updated. If no record is found, the request still goes out with
                // the instance's own process.
                p = (ProcessConstruct)m_DataManager.GetRecord(p.ID, ConstructType.Process);
                if (p != null)
                {
                    p.StartedOn = DateTime.UtcNow;
                    p.EndedOn = InfoManager.GetMinDateTime();
                    p.ResultCode = 0;
                    p.ResultText = string.Empty;
                    m_DataManager.UpdateRecordExecutionInfo(p);
                }

                try
                {
                    // Exceptions from starting the asynchronous send propagate to the caller, so
                    // true is returned only when that call did not throw.
                    m_WCFServer.RunProcessOnAgentRequestAsync(Request, s);
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// The stop message is sent only to an online agent with a session. The stop timer is armed
        /// either way unless the send throws, so the instance is reported Stopped after 5 seconds
        /// even if the agent never answers.
        /// </summary>
        private void ProcessManager_OnSendStopProcessRequest(RunningProcessInstance Instance)
        {
            string AgentID = Instance.AgentProperties.ParentID;
            string InstanceID = Instance.InstanceID;

            if (IsAgentOnline(AgentID))
            {
                BPAExecutionServerSession s = m_WCFServer.GetSessionFromAgentID(AgentID);
                if (s != null)
                {
                    StopProcessOnAgentRequestMessage Request = new StopProcessOnAgentRequestMessage();
                    Request.InstanceID = InstanceID;
                    Request.ConnectionID = s.SessionID;

                    try
                    {
                        m_WCFServer.StopProcessOnAgentRequestAsync(Request, s);
                    }
                    catch (Exception ex)
                    {

                        throw ex;
                    }
                }
            }

            lock (m_InstanceIDToStopTimer)
            {
                // The key check means repeated stop requests for one instance arm a single timer;
                // a second Dictionary.Add with the same key would throw.
                if (!m_InstanceIDToStopTimer.ContainsKey(InstanceID))
                {
                    Timer t = new Timer();
                    t.Elapsed += theProcessStopTimer_Elapsed;
                    // 5000 ms is 5 seconds. System.Timers.Timer repeats by default, which is why
                    // the elapsed handler stops it first.
                    t.Interval = (5000);
                    t.Start();

                    m_InstanceIDToStopTimer.Add(InstanceID, t);
                }
            }
        }

        /// <summary>
        /// If the agent is offline or has no session, nothing is sent and no timer is armed.
        /// </summary>
        private void ProcessManager_OnSendPauseProcessRequest(RunningProcessInstance Instance)
        {
            string AgentID = Instance.AgentProperties.ParentID;
            string InstanceID = Instance.InstanceID;

            if (IsAgentOnline(AgentID))
            {
                BPAExecutionServerSession s = m_WCFServer.GetSessionFromAgentID(AgentID);
                if (s != null)
                {
                    PauseProcessOnAgentRequestMessage Request = new PauseProcessOnAgentRequestMessage();
                    Request.InstanceID = InstanceID;
                    Request.ConnectionID = s.SessionID;
                    m_WCFServer.PauseProcessOnAgentRequestAsync(Request, s);
                }
            }
        }

        /// <summary>
        /// Same as pause: the message goes only to an online agent with a session, with no timer
        /// and no exception handling here.
        /// </summary>
        private void ProcessManager_OnSendResumeProcessRequest(RunningProcessInstance Instance)
        {
            string AgentID = Instance.AgentProperties.ParentID;
            string InstanceID = Instance.InstanceID;

            if (IsAgentOnline(AgentID))
            {
                BPAExecutionServerSession s = m_WCFServer.GetSessionFromAgentID(AgentID);
                if (s != null)
                {
                    ResumeProcessOnAgentRequestMessage Request = new ResumeProcessOnAgentRequestMessage();
                    Request.InstanceID = InstanceID;
                    Request.ConnectionID = s.SessionID;
                    m_WCFServer.ResumeProcessOnAgentRequestAsync(Request, s);
                }
            }
        }
        /// <summary>
        /// Runs for each finished process instance. The result goes to the workflow manager first,
        /// then any changed variables are pushed to the client that started the run. Errors from
        /// that push are swallowed, so the status record below is still built.
        /// </summary>
        private void ProcessManager_OnRunningProcessInstanceCompleted(RunningProcessInstance Instance, AutomationObjectRunResult ObjectRunResult)
        {
            m_WorkflowManager.PostAutomationObjectResult(ObjectRunResult);

            if (ObjectRunResult.VariableData != null && ObjectRunResult.VariableData.Base64Serialization != null)
            {
                NotifyOfVariablesChangedRequestMessage Request = new NotifyOfVariablesChangedRequestMessage();
                Request.VariableDataBase64Serialization = ObjectRunResult.VariableData.Base64Serialization;
                try
                {
                    m_CommBridge.SendMessageToSpecificClientRequested(Request, Instance.SenderConnectionID);
                }
                catch (Exception)
                {

                }
            }

            // The workflow fields are empty strings; the record identifies the run by instance ID,
            // transaction ID, process and agent.
            RunningWorkflowItemInstanceInfo info = new RunningWorkflowItemInstanceInfo();
            info.WorkflowID = string.Empty;
            info.WorkflowName = string.Empty;
            info.WorkflowInstanceID = string.Empty;
            info.WorkflowItemID = string.Empty;
            info.WorkflowItemInstanceID = Instance.InstanceID;
            info.TransactionID = Instance.TransactionID;
            info.EndedAt = DateTime.UtcNow;
            info.ConstructType = ConstructType.Process;
            info.ConstructID = Instance.Process.ID;
            info.ConstructName = Instance.Process.Name;
            info.AgentID = Instance.AgentProperties.ParentID;

            // AgentName stays unset when no agent record is found, and AgentInfo is passed to
            // GetInstanceStatusText even when it is null.
            AutomationConstruct AgentInfo = m_DataManager.GetRecord(info.AgentID, ConstructType.Agent);
            if (AgentInfo != null)
                info.AgentName = AgentInfo.Name;

            RunningWorkFlowItemInstance RC = new RunningWorkFlowItemInstance(
                info.WorkflowInstanceID,
                info.WorkflowItemID,
                info.ConstructID,
                info.ConstructName,
                info.ConstructType,
                info.AgentID);
            RC.StatusText = ObjectRunResult.Text;

            // Status is translated from the run result, and Notes is built from that status, the
            // run text and the agent.
            info.Status = BelvenexConstants.TranslateEnums(ObjectRunResult.Result);
            info.Notes = GetInstanceStatusText(RC, info.Status, AgentInfo);

            // Only manual runs are logged and update the stored process record in this handler.
            if (Instance.ManualRun)
            {
                m_LoggingManager.LogExecutionEvent(info, Instance.SenderConnectionID);
                m_LoggingManager.LogInstanceEndEvent(info, info.Notes, (int)ObjectRunResult.Result, Instance.SenderConnectionID);

                ProcessConstruct c = Instance.Process;
                c = (ProcessConstruct)m_DataManager.GetRecord(c.ID, ConstructType.Process);
                if (c != null)
                {
                    c.EndedOn = DateTime.UtcNow;
                    c.ResultCode = (int)ObjectRunResult.Result;
                    c.ResultText = info.Notes;

                    // An InfoButtonContinue status leaves both counters unchanged. Otherwise only
                    // SuccessContinue counts as a success, and every other result adds one to
                    // FailureCount.
                    if (info.Status != WorkFlowItemExecutionStatus.InfoButtonContinue)
                    {
                        if (ObjectRunResult.Result == AutomationObjectRunResultType.SuccessContinue)
                            c.SuccessCount++;
                        else
                            c.FailureCount++;
                    }

                    m_DataManager.UpdateRecordExecutionInfo(c);
                }
            }
        }

        /// <summary>
        /// Fires 5 seconds after a stop request. It completes the instance with a Stopped result
        /// inside the lock and removes the entry, so a later stop request for the same ID can arm a
        /// new timer.
        /// </summary>
        private void theProcessStopTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Timer t = (Timer)sender;
            t.Stop();
            lock (m_InstanceIDToStopTimer)
            {
                string InstanceKey = string.Empty;
                foreach (KeyValuePair<string, Timer> kvp in m_InstanceIDToStopTimer)
                {
                    if (kvp.Value == t)
                    {
                        InstanceKey = kvp.Key;
                        m_ProcessManager.ProcessCompleted(InstanceKey, RunTaskResult_t.Stopped, string.Empty, null, String.Empty);
                        break;
                    }
                }

                if (InstanceKey != null)
                    m_InstanceIDToStopTimer.Remove(InstanceKey);
            }
            t.Elapsed -= theProcessStopTimer_Elapsed;
            t.Dispose();
        }

        /// <summary>
        /// Same cleanup as the task pause timer, but for process instances; nothing is reported.
        /// </summary>
        private void theProcessPauseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Timer t = (Timer)sender;
            t.Stop();
            lock (m_InstanceIDToPauseTimer)
            {
                string InstanceKey = string.Empty;
                foreach (KeyValuePair<string, Timer> kvp in m_InstanceIDToPauseTimer)
                {
                    if (kvp.Value == t)
                    {
                        InstanceKey = kvp.Key;
                        break;
                    }
                }

                if (InstanceKey != null)
                    m_InstanceIDToPauseTimer.Remove(InstanceKey);
            }
            t.Elapsed -= theProcessPauseTimer_Elapsed;
            t.Dispose();
        }

        /// <summary>
        /// Binder.Save writes the trigger state into a new construct, and that construct is what
        /// HandleTriggerUpdate receives.
        /// </summary>
        private void ScheduleInstanceChain_TriggerUpdate(object sender, TriggerUpdateEventArgs args)
        {
            ScheduleTriggerConstruct Trigger = new ScheduleTriggerConstruct();
            args.Binder.Save(Trigger);

            // Stock ScheduleTrigger queries can take longer and can interfere with regular operation of the trigger host
            if (USE_TASKS_FOR_SCHEDULETRIGGERS)
            {
                // The started task is not awaited, so exceptions from HandleTriggerUpdate do not
                // reach this handler.
                System.Threading.Tasks.Task.Factory.StartNew(() => HandleTriggerUpdate(Trigger));
            }
            else
            {
                HandleTriggerUpdate(Trigger);
            }
        }

        /// <summary>
        /// Builds the parameters passed to HandleTriggerFired. They hold the trigger serialized to
        /// XML twice, under AML and TriggerTag, and the firing time twice in one fixed format. They
        /// also hold a constant trigger name and this machine's name.
        /// </summary>
        private void ScheduleInstanceChain_TriggerFired(object sender, TriggerFiredEventArgs args)
        {
            ScheduleTriggerConstruct UpdatedTrigger = new ScheduleTriggerConstruct();
            args.Binder.Save(UpdatedTrigger);

            Dictionary<string, string> TriggerParameters = new Dictionary<string, string>();
            TriggerParameters.Add("AML", UpdatedTrigger.SerializeToXml());
            // The escaped slashes and colons are literal, so the text does not take the date and
            // time separators of the current culture.
            TriggerParameters.Add("DateTimeTriggering", args.Fired.ToString(@"MM\/dd\/yyyy HH\:mm\:ss"));
            TriggerParameters.Add("Trigger", "AMSCHEDULETRIGGER");
            TriggerParameters.Add("TriggeredDateTime", args.Fired.ToString(@"MM\/dd\/yyyy HH\:mm\:ss"));
            TriggerParameters.Add("TriggeredOn", System.Environment.MachineName);
            TriggerParameters.Add("TriggerTag", UpdatedTrigger.SerializeToXml());

            // Stock ScheduleTrigger queries can take longer and can interfere with regular operation of the trigger host
            if (USE_TASKS_FOR_SCHEDULETRIGGERS)
            {
                System.Threading.Tasks.Task.Factory.StartNew(() => HandleTriggerFired(TriggerParameters, UpdatedTrigger));
            }
            else
            {
                HandleTriggerFired(TriggerParameters, UpdatedTrigger);
            }
        }

        #endregion

        /// <summary>
        /// Closes the WCF server and clears its hosts and implementor before dropping the field;
        /// the null check makes a second call do nothing.
        /// </summary>
        private void MetricReporting_OnShutdownWCFRequested()
        {

            if (m_WCFServer != null)
            {
                m_WCFServer.Close();
                m_WCFServer.TCPServiceHost = null;
                m_WCFServer.HTTPServiceHost = null;
                m_WCFServer.ServerImplementor = null;
                m_WCFServer = null;
            }
        }
    }
}
