using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using BelveNex.Utilities.v11;
using BelveNex.Constructs.v11;
using BelveNex.Constructs.v11.Licensing;

using BelveNex.Communications.Server;
using BelveNex.Messages.WCF;

using System.Timers;

using BelveNex.BPAServer.Execution.ResourceStrings;

namespace BelveNex.BPAServer.Execution
{
    public partial class ExecutionServer : ServerBase, IBPAExecutionServer, IExecutionServer
    {
        #region Communication Methods via CommBridge
        #region CommBridge Callbacks
        
        public RenameConstructResponseMessage RenameAgentRequested(AgentConstruct theAgent, string CurrentUserID, string SenderConnectionID)
        {
            CommBridgeDebuggingFunnel();
            RenameConstructResponseMessage _Response = null;
            if (!IsValidLicense())
            {
                return _Response;
            }

            string _DesiredName = theAgent.Name;

            if (IsAgentOnline(theAgent.ID))
            {
                BPAExecutionServerSession _SessionToRenameAgent = m_WCFServer.GetSessionFromAgentID(theAgent.ID);
                if (_SessionToRenameAgent != null)
                {
                    if (m_WCFServer.IsSessionAuthenticated(_SessionToRenameAgent.SessionID)) // Authentication - AGC not logged into the BPAServer will not be authenticated until it logs in
                    {
                        // rename agent request
                        if (m_AgentRenameInfoFromAgentID.ContainsKey(theAgent.ID))
                        {
                            _Response = new RenameConstructResponseMessage();
                            _Response.ConstructInfo = new AutomationObjectInfoConstruct(theAgent);
                            _Response.ResponseErrorText = ExecutionStrings.ErrorProcessingThatRequestPleaseTryAgain;
                            _Response.ResponseResult = false;
                            return _Response;
                        }

                        RenameAgentRequestMessage _RenameAgentRequestMessage;
                        List<string> _RenameAgentRequestActors = new List<string>();
                        _RenameAgentRequestActors.Add(CurrentUserID);
                        _RenameAgentRequestActors.Add(SenderConnectionID);
                        _RenameAgentRequestActors.Add(_DesiredName);
                        // The list order is fixed: user ID, sender connection ID, then desired
                        // name. Whatever reads this entry when the agent replies depends on that
                        // order.
                        m_AgentRenameInfoFromAgentID.Add(theAgent.ID, _RenameAgentRequestActors);

                        // Create rename request message
                        _RenameAgentRequestMessage = new RenameAgentRequestMessage();
                        _RenameAgentRequestMessage.AgentID = theAgent.ID;
                        _RenameAgentRequestMessage.NewName = _DesiredName;
                        _RenameAgentRequestMessage.ConnectionID = _SessionToRenameAgent.SessionID;

                        // Send async message to the agent
                        try
                        {
                            // The reply arrives asynchronously, so _Response stays null on this
                            // path. A null return therefore also means "sent to agent" as well as
                            // "license invalid" or "agent online but no authenticated session".
                            m_WCFServer.RenameAgentRequestAsync(_RenameAgentRequestMessage, _SessionToRenameAgent);
                        }
                        catch (Exception ex)
                        {
                            // Rethrowing with "throw ex" resets the stack trace. The pending entry
                            // added above is left in place.
                            throw ex;
                        }
                    }
                }
            }
            else
            {
                // The agent is offline so lets just update its name on our side. On the clients side when these changes are requested it will notify, and the Notify here updates all other clients. So we should hit all the clients without requiring the update message bubble up here.
                RenameAgent(theAgent.ID, _DesiredName, CurrentUserID, SenderConnectionID);
            }

            return _Response;
        }

        /// <summary>
        /// Server sends the agent an request to upgrade itself - this
        /// occurs after the user has started the request an upgrade by
        /// putting the Server's upgrade files in the right place.
        /// Essentially, this begins the process to get the Agent's latest
        /// executable and upgrade itself.  After this method is called,
        /// it is required that the Agent come back online with a new
        /// session in a reasonable amount of time.  If the Agent does not,
        /// this method needs to notify the client.
        /// 
        /// Client sends UpgradeAgentRequestMessage to the Server when an
        /// agent request has been made (using the Upgrade All button
        /// or the Upgrade right-click menu item from the Agent manager.
        /// </summary>
        public void UpgradeAgentRequested(string AgentID, UserConstruct theUser)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            // Figure out which session (if any) is associated with the agent
            BPAExecutionServerSession _SessionToUpgrade = m_WCFServer.GetSessionFromAgentID(AgentID);

            // Only do the following 3 things if the agent is online!
            if (_SessionToUpgrade != null)
            {
                if (m_WCFServer.IsSessionAuthenticated(_SessionToUpgrade.SessionID))
                {
                    // Get the agent from the database
                    AgentConstruct _TheAgent = (AgentConstruct)m_DataManager.GetRecord(AgentID, ConstructType.Agent);
                    // Skipping here matters because the lines below reset the stored upgrade step
                    // and start a fresh timeout. A repeated request that arrives after the agent
                    // has reconnected mid-upgrade would otherwise restart the wait from now
                    // instead of from the first request.
                    if (_TheAgent.AgentUpgradeStep.Equals(AgentUpgradeStep.WaitingToFinishReinstall)) return; // If the initial request is received after the reconnection resume, just ignore it. Moving on to the next line resets the upgrade step in the database, and we should give 15 minutes from that next line, and not wait 15 minutes again from now even if reinstall has completed.
                    m_LoggingManager.LogAgentUpgrade(_TheAgent, _SessionToUpgrade.SessionID, theUser);

                    // First make sure the correct AgentUpdater is present in our folder.
                    SendAgentUpdateOld(AgentID, _SessionToUpgrade.Isx64);

                    // Notifying clients/admins that upgrading an agent is in progress.
                    // This is necessary because tasks can still be triggered by agents
                    // that are being upgraded, but we don't know exactly when.  And tasks
                    // need to sync up to the server, so they have a chance to complete
                    // before the upgrade process kills the Agent.  To be safe we just
                    // stop new tasks from being triggered while upgrading.
                    NotifyOfAgentEventRequestMessage _NotifyOfAgentEventRequest = new NotifyOfAgentEventRequestMessage();
                    _NotifyOfAgentEventRequest.AgentID = AgentID;
                    _NotifyOfAgentEventRequest.AgentEvent = AgentEventType.UpgradeRequest;
                    _NotifyOfAgentEventRequest.Message = string.Format("Upgrading Agent: reinstalling...");
                    // The notification is sent on a background task so the request thread does not
                    // wait on client delivery. The message object is not touched again after it is
                    // captured here.
                    Task.Factory.StartNew(() => { m_CommBridge.SendMessageToAllClientsOfTypeRequested(
                                                                           _NotifyOfAgentEventRequest,
                                                                           ClientType.ManagementConsole); });

                    // Update the upgrade step in the database, the Console uses this value to show a wizard that details the process for agent upgrades
                    _TheAgent.AgentUpgradeStep = AgentUpgradeStep.WaitingToFinishReinstall;
                    m_DataManager.UpdateRecord(_TheAgent, theUser.ID);

                    // Fire off an RPC and start the hidden window upgrade process
                    AgentPropertiesConstruct _AgentProperties = GetCompositeAgentProperties(_TheAgent.ID, string.Empty, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", null);

                    // The dictionary is locked because theAgentUpgradeTimer_Elapsed reads and
                    // removes entries under the same lock on a timer thread. Only one timer exists
                    // per agent ID, so a second request for an agent already waiting keeps the
                    // original deadline.
                    lock (m_AgentIDToUpgradeTimer)
                    {
                        if (!m_AgentIDToUpgradeTimer.ContainsKey(_TheAgent.ID))
                        {
                            System.Timers.Timer _UpgradeAgentTimeout = new System.Timers.Timer();
                            _UpgradeAgentTimeout.Elapsed += new ElapsedEventHandler(theAgentUpgradeTimer_Elapsed);
                            // AgentUpgradeTimeout is in minutes and Interval is in milliseconds.
                            // For example, a timeout of 15 gives 15 * 60 * 1000 = 900000 ms. A
                            // timeout of zero or less makes the Timer setter throw, and that
                            // exception escapes this handler.
                            _UpgradeAgentTimeout.Interval = (_AgentProperties.AgentUpgradeTimeout * 60 * 1000);
                            _UpgradeAgentTimeout.Start();
                            m_AgentIDToUpgradeTimer.Add(_TheAgent.ID, _UpgradeAgentTimeout);
                        }
                    }

                    UpgradeAgentRequestMessage _UpgradeAgentRequestMessage = new UpgradeAgentRequestMessage();
                    _UpgradeAgentRequestMessage.AgentID = AgentID; // Server just kind of uses this to set the PID, probably doesn't matter.
                    _UpgradeAgentRequestMessage.MSIToExecute = @"AgentUpdater.exe"; // As of now the agent only cares about finding AgentUpdater - This is a little misleading as the msi actually gets downloaded from the DownloadUrlToAgent parameter on the Agent side.
                    _UpgradeAgentRequestMessage.Priority = AgentUpgradePriority.Immediate; // As of now the agent only cares about AgentUpdater's presence and does not care about checking priority - this is also just for logging
                    _UpgradeAgentRequestMessage.Username = theUser.Name; // This allows us to pull a host user with the correct privileges to install.
                    _UpgradeAgentRequestMessage.Password = theUser.CipherPassword; // This allows us to pull a host user with the correct privileges to install.
                    try
                    {
                        // The database step has already been set to WaitingToFinishReinstall and
                        // the timer is already running, so a failed send here is swallowed. The
                        // timeout callback is then what later marks the upgrade as
                        // ReinstallTimedOut.
                        m_WCFServer.UpgradeAgentRequest(_UpgradeAgentRequestMessage, _SessionToUpgrade);
                    }
                    // Eat communications exceptions and then return
                    catch (Exception) { }
                }
            }
        }

        public List<string> StartWorkflowFromGUIRequested(WorkFlowConstruct WorkFlow, 
                                                                       Dictionary<string, List<WorkflowBreakpoint>> Breakpoints,
                                                                       List<string> StartingItemIDs,
                                                                       string ReportingConnectionID,
                                                                       bool ResumeFromFailure,
                                                                       string TransactionID,
                                                                       UserConstruct User, Dictionary<string, string> Variables = null)
        {
            CommBridgeDebuggingFunnel();
            List<string> _ToReturn = new List<string>(); // The insance IDs of the workflows.
            if (!IsValidLicense())
            {
                return _ToReturn; 
            }

            // #302 - Make sure the execution server has the latest version of the workflow it is trying to run!
            WorkFlowConstruct _LatestWorkflowVersion = (WorkFlowConstruct)m_DataManager.GetRecord(WorkFlow.ID, ConstructType.Workflow);
            // The stored copy only replaces the caller's copy when the caller's timestamp is set.
            // A caller timestamp of DateTime.MinValue means the sent workflow is used as-is, even
            // if the database copy is newer.
            if (_LatestWorkflowVersion.LastModifiedOn > WorkFlow.LastModifiedOn && WorkFlow.LastModifiedOn != DateTime.MinValue)
            {
                WorkFlow = _LatestWorkflowVersion;
            }

            if (Variables != null)
            {
                foreach (var requestVariable in Variables)
                {
                    // Variables are matched by exact, case-sensitive name. Entries in
                    // WorkFlow.Variables that are not VariableConstruct are filtered out before
                    // FindIndex, and the index is applied to the same filtered list.
                    var index = WorkFlow.Variables.OfType<VariableConstruct>().ToList().FindIndex(w => w.Name == requestVariable.Key);
                    if (index >= 0)
                    {
                        VariableConstruct var = WorkFlow.Variables.OfType<VariableConstruct>().ElementAt(index);
                        if (var.VariableType == VariableType.Numeric)
                        {
                            int numericValue;
                            // A numeric variable only takes the value when it parses as an int.
                            // For example, "42" is applied, while "4.2" or "abc" leaves the
                            // existing initial value unchanged without any error.
                            if (int.TryParse(requestVariable.Value, out numericValue))
                            {
                                var.InitalValue = numericValue.ToString();
                            }
                        } 
                        else
                            var.InitalValue = requestVariable.Value;
                    }
                    else
                    {
                        // An unknown name is added as a new Text variable with a fresh ID, so
                        // callers can pass variables that the workflow does not declare.
                        VariableConstruct var = new VariableConstruct();
                        var.NewID();
                        var.Name = requestVariable.Key;
                        var.InitalValue = requestVariable.Value;
                        var.VariableType = VariableType.Text;
                        WorkFlow.Variables.Add(var);
                    }
                }
            }

            // Start workflow monitoring for this transaction, so we can return the WorkflowInstance IDs
            m_LoggingManager.StartMonitoringTransaction(TransactionID);
            m_WorkflowManager.StartWorkflowFromGUI(WorkFlow, Breakpoints, StartingItemIDs, ReportingConnectionID, null, ResumeFromFailure, TransactionID, User);
            int _NumberOfWorkflows = 0;
            string _SearchID;
            // Workflows under this parent run once per agent in the group from the first item.
            // Their start events carry the item's construct ID, so the search uses that ID and
            // expects one instance per mapped agent.
            if(WorkFlow.ParentID == "{7A6D4D66-90FF-404D-807B-97C403F6198A}")
            {
                var item = (WorkFlowItemConstruct)WorkFlow.Items[0];
                _SearchID = item.ConstructID; //This means this construct is part of loaded assembly aka running from an agent group. Add it's instanceId address the construct getting ran instead of just the UI ID.
                _NumberOfWorkflows = MapAgentGroupIDToAgentIDs(item.AgentID).Count;
            }
            else
            {
                _SearchID = WorkFlow.ID;
                _NumberOfWorkflows = 1;
            }

            int _DelayMiliseconds = 10;
            Stopwatch _Waited = Stopwatch.StartNew();

            List<ExecutionEventConstruct> _TransactionEvents = null;
            // The loop polls every 10 ms until exactly _NumberOfWorkflows distinct instance IDs
            // have been seen, or for at most 50,000 ms (the bound the other management requests
            // wait for the server's work), so a start that fails or an agent that never starts
            // its instance returns the IDs seen so far.
            while(_ToReturn.Count != _NumberOfWorkflows && _Waited.ElapsedMilliseconds < 50000)
            {
                _TransactionEvents = m_LoggingManager.GetTransactionEvents(TransactionID);
                foreach(ExecutionEventConstruct _EventConstruct in _TransactionEvents)
                {
                    if(_EventConstruct.ConstructID == _SearchID)
                    {
                        if(!_ToReturn.Contains(_EventConstruct.InstanceID))
                            _ToReturn.Add(_EventConstruct.InstanceID);
                    }
                }
                Thread.Sleep(_DelayMiliseconds);
            } 
            // Monitoring is only stopped after the loop ends, so it stays active for as long as
            // the wait lasts.
            m_LoggingManager.StopMonitoringTransaction(TransactionID);    

            return _ToReturn;
        }

        public void StopTaskInstanceRequested(string TaskInstanceID)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            m_TaskManager.StopTask(TaskInstanceID);
        }

        public void StopWorkflowItemInstanceRequested(string WorkflowInstanceID, string WorkflowItemInstanceID)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            // Since the console always passes workflow/workflow item, resort to this revamped way of finding out if this is a Trigger/Task
            if (!String.IsNullOrWhiteSpace(WorkflowInstanceID))
                m_WorkflowManager.StopWorkflowItemInstance(WorkflowInstanceID, WorkflowItemInstanceID);
            else
            {
                // Trigger/Tasks/Process have Instance ID's that are unique enough and MIGHT REPRESENT the Task Instance ID, so let's try to stop this as if its a task or trigger.
                m_TaskManager.StopTask(WorkflowItemInstanceID);
                m_ProcessManager.StopProcess(WorkflowItemInstanceID);
            }
        }

        public void StopWorkflowInstanceRequested(string WorkflowInstanceID)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            m_WorkflowManager.StopWorkFlowInstance(WorkflowInstanceID);
        }

        public void StopAllWorkflowInstancesRequested()
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            m_WorkflowManager.StopAllWorkFlows();
        }

        public void PauseWorkflowInstanceRequested(string WorkflowInstanceID)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            m_WorkflowManager.PauseWorkflowInstance(WorkflowInstanceID);
        }

        public void PauseWorkflowItemInstanceRequested(string WorkflowInstanceID, string WorkflowItemInstanceID)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            m_WorkflowManager.PauseWorkflowItemInstance(WorkflowInstanceID, WorkflowItemInstanceID);
        }

        public void ResumeWorkflowInstanceRequested(string WorkflowInstanceID)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }
            m_WorkflowManager.ResumeWorkflowInstance(WorkflowInstanceID);
        }

        public void ResumeWorkflowItemInstanceRequested(string WorkflowInstanceID, string WorkflowItemInstanceID)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            m_WorkflowManager.ResumeWorkflowItemInstance(WorkflowInstanceID, WorkflowItemInstanceID);
        }

        /// <summary>
        /// Restart a workflow that had failed or been paused; it will
        /// restart the failed or paused step of the workflow
        /// </summary>
        public void ResumeFailedWorkflowRequested(string WorkflowID)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            WorkFlowConstruct _TheWorkflow = (WorkFlowConstruct)m_DataManager.GetRecord(WorkflowID, ConstructType.Workflow);

            // Resuming reuses the GUI start path with ResumeFromFailure set to true, empty
            // breakpoints, no starting items, no reporting connection and no user. The fresh
            // transaction ID is not monitored, so nothing waits on instance IDs.
            Dictionary<string, List<WorkflowBreakpoint>> _Breakpoints = new Dictionary<string, List<WorkflowBreakpoint>>(); // Do not need breakpoints to resume
            List<string> _StartingItemIDs = new List<string>(); // Do not need to specify starting items, the entire workflow will start back up from where it halted
            string _ReportingConnectionID = null; // Do not need to be distracted by a connection ID
            string _TransactionID = InfoManager.NewGUID(); // Do not need to track this per-se, this is part of an automatic action
            UserConstruct _User = null;
            m_WorkflowManager.StartWorkflowFromGUI(_TheWorkflow, _Breakpoints, _StartingItemIDs, _ReportingConnectionID, null, true, _TransactionID, _User);
        }

        public void StepWorkflowItemRequested(string WorkflowInstanceID, string WorkflowItemID)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            m_WorkflowManager.StepWorkflowItem(WorkflowInstanceID, WorkflowItemID);
        }

        public void AddWorkflowBreakpointRequested(string WorkflowInstanceID, string WorkflowItemID, BreakpointType Type)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            m_WorkflowManager.AddWorkflowBreakpoint(WorkflowInstanceID, WorkflowItemID, Type);
        }

        public void RemoveWorkflowBreakpointRequested(string WorkflowInstanceID, string WorkflowItemID)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            m_WorkflowManager.RemoveWorkflowBreakpoint(WorkflowInstanceID, WorkflowItemID);
        }


        public void QueryDoTablesExist(DataStoreType CurrentDataStoreType, string CurrentConnectionString, ref bool CouldConnectToDatastore, ref bool DoTablesExist)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            Migration.v11.MigrationManager.QueryDoTablesExist(CurrentDataStoreType, CurrentConnectionString, ref CouldConnectToDatastore, ref DoTablesExist);
        }


        public void MigrateFromPreviousToCurrentDataStoreRequested(DataStoreType CurrentDataStoreType, string CurrentConnectionString, DataStoreType PreviousDataStoreType, string PreviousConnectionString)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            // Clear destination store before anything else
            Migration.v11.MigrationManager.ClearDatabaseTables(CurrentDataStoreType, CurrentConnectionString);
                
            Migration.v11.MigrationManager _MigrationManager = new Migration.v11.MigrationManager();
            _MigrationManager.MigrateFromSourceDatastore11ToDestinationDatastore11(PreviousDataStoreType, PreviousConnectionString,
                                                  CurrentDataStoreType, CurrentConnectionString);
        }

        public bool TestDataStoreConnectionRequested(DataStoreType CurrentDataStoreType, string CurrentConnectionString)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense()) // If this returns false, the user will need to fix the issue before connecting to a valid DB.
            {
                return false;
            }

            // The final argument is passed as false for every console test.
            return Migration.v11.MigrationManager.TestDataStoreConnection(CurrentDataStoreType, CurrentConnectionString, false);
        }


        public void CreateDatabaseTablesRequested(DataStoreType CurrentDataStoreType, string CurrentConnectionString)
        {
            CommBridgeDebuggingFunnel();
            if (!IsValidLicense())
            {
                return;
            }

            Migration.v11.MigrationManager.CreateDatabaseTables(CurrentDataStoreType, CurrentConnectionString);
        }

        public ExecutionServerMetrics GetExecutionServerMetricsRequested()
        {
            // This returns the snapshot that the metrics thread last computed, which may be null
            // before the first pass. No license check is applied here.
            return MetricReporting.LatestMetrics; //Using calculated metrics from the async thread to not just query the same info over and over.
        }

        public List<AgentMetrics> GetAllAgentMetricsRequested()
        {
            List<AgentMetrics> _ReturnAgentMetrics = new List<AgentMetrics>();

            List<BPAExecutionServerSession> _AgentSessions = new List<BPAExecutionServerSession>();
            List<BPAExecutionServerSession> _AGCSessions = m_WCFServer.GetSessionsFromClientType(ClientType.BPAAgentConfigurationUtility);
            List<BPAExecutionServerSession> _DesignerMachines = m_WCFServer.GetSessionsFromClientType(ClientType.BPADesignerAgent);
            _AgentSessions.AddRange(m_WCFServer.GetSessionsFromClientType(ClientType.Agent));
            _AgentSessions.AddRange(_AGCSessions);
            _AgentSessions.AddRange(_DesignerMachines);

            foreach (BPAExecutionServerSession _AgentSession in _AgentSessions)
            {
                if (_AgentSession != null)
                {
                    if (m_WCFServer.IsSessionAuthenticated(_AgentSession.SessionID)) // Authentication - AGC not logged into the BPAServer will not be authenticated until it logs in
                    {
                        // Aggregate all the metrics message back to the client requesting it; include sessions of agents that are auth'd - i.e. attached to BPAServer; also, include AGC's attached to the BPAServer.
                        if (_AgentSession.LatestMetrics != null)
                        {
                            _AgentSession.LatestMetrics.AgentID = _AgentSession.Agent.ID;
                            _ReturnAgentMetrics.Add(_AgentSession.LatestMetrics);
                        }
                    }
                }
            }

            return _ReturnAgentMetrics;
        }

        public void SendMessageToSpecificClientRequested(MessageBase Message, string SessionID)
        {

            // Here the license check comes before the debugging funnel, the reverse of the other
            // handlers, and the message is not forwarded.
            if (!IsValidLicense())
                return;

            CommBridgeDebuggingFunnel();
        }

        public ApplyLicenseKeyResponseMessage ApplyLicenseKeyRequested(ApplyLicenseKeyRequestMessage Request)
        {
            CommBridgeDebuggingFunnel();
            ApplyLicenseKeyResponseMessage _Response = new ApplyLicenseKeyResponseMessage();
            SetDefaultResponseMessage(Request, _Response);
            // The key counts as applied only when the key reported afterwards differs from the one
            // held before. Reapplying the current key returns false with the default error text,
            // and no agents are notified.
            _Response.ResponseResult = false; //Assumption is proven valid when license check passed
            _Response.ResponseErrorText = "License key not applied";
            LicenseKeyInfo preLicense = null;
            // Both lookups assume the license manager fills the ref value. If either is left null,
            // the comparison below throws.
            m_LicenseManager.GetLicenseKeyInfo(ref preLicense);
            LicenseKeyInfo licenseKeyInfo = null;
            m_LicenseManager.ApplyLicenseKey(Request.LicenseKey, ref licenseKeyInfo);


            if (preLicense.LicenseKey != licenseKeyInfo.LicenseKey)
            {
                _Response.LicenseKeyInfos.Add(licenseKeyInfo);
                _Response.ResponseResult = true;
                _Response.ResponseErrorText = string.Empty;
                NotifyAgentsOfLicenseChanges(licenseKeyInfo);
            }
            return _Response;
        }

        public GetLicenseKeyInfoResponseMessage GetLicenseKeyInfoRequested(GetLicenseKeyInfoRequestMessage Request)
        {
            CommBridgeDebuggingFunnel();
            GetLicenseKeyInfoResponseMessage _Response = new GetLicenseKeyInfoResponseMessage();
            SetDefaultResponseMessage(Request, _Response);
            LicenseKeyInfo licenseKeyInfo = null;
            m_LicenseManager.GetLicenseKeyInfo(ref licenseKeyInfo);
            _Response.LicenseKeyInfos.Add(licenseKeyInfo);
            // A plain read of license info also raises the license-changed handling on every call.
            LicensesChanged();
            return _Response;
        }

        public GetTrialLicenseKeyResponseMessage GetTrialLicenseKeyRequested(GetTrialLicenseKeyRequestMessage Request)
        {
            CommBridgeDebuggingFunnel();
            GetTrialLicenseKeyResponseMessage _Response = new GetTrialLicenseKeyResponseMessage();
            SetDefaultResponseMessage(Request, _Response);
            LicenseKeyInfo licenseKeyInfo = null;
            m_LicenseManager.GetLicenseKeyInfo(ref licenseKeyInfo);
            // A trial key is only requested when no key is installed. Otherwise TrialLicenseKey
            // stays unset in the response.
            if (string.IsNullOrWhiteSpace(licenseKeyInfo.LicenseKey))
            {
                string trialLicenseKey = m_LicenseManager.RequestTrialLicenseKey(licenseKeyInfo.HardwareID);
                _Response.TrialLicenseKey = trialLicenseKey;
            }
            return _Response;
        }

        #endregion
        #endregion

        #region Private Methods
        
        /////////////////////////////////////////////////
        // DatabaseIntegrity Verification
        /////////////////////////////////////////////////
        private void DataIntegrityWatchDog_Elapsed(object sender, ElapsedEventArgs e)
        {
            System.Timers.Timer _ThisIsMyWatchDog = (System.Timers.Timer)sender;
            // The watchdog is single-shot: it stops, unhooks and disposes itself, then logs a
            // warning once.
            _ThisIsMyWatchDog.Stop();
            _ThisIsMyWatchDog.Elapsed -= new ElapsedEventHandler(DataIntegrityWatchDog_Elapsed);
            _ThisIsMyWatchDog.Dispose();
            StringManager.GuardedWriteToEventLog(m_EventLogSourceName, "Data integrity check has timed out. Please contact support@vendor.example", EventLogEntryType.Warning);
        }

        private void DataManager_OnDatabaseConnectionFailure()
        {
            // The server is stopped before the notification is sent and the process is killed, so
            // a failure in sending the notification cannot prevent shutdown.
            Stop(); // Well we don't know how long the Server has been running, but we've been up to this point so lets treat it as a new
            BPAErrorHandling _ErrorHandler = new BPAErrorHandling();
            ServerPropertiesConstruct theServerProperties = m_ServerProperties; // #929 - Hopefully coming back from the datastore connection failure, the Server_init will repair itself places the right configuration in its place.
            if (theServerProperties != null)
            {
                _ErrorHandler.Configuration = theServerProperties.ConfigurationConstruct;
                _ErrorHandler.EmailFromAddress = theServerProperties.ConfigurationConstruct.EmailFromAddress;
                _ErrorHandler.EmailToAddress = theServerProperties.ConfigurationConstruct.EmailToAddress;
            }
            // Deal with the notification...
            try
            {
                _ErrorHandler.SendNotificationAboutDatabaseError();
            }
            catch (Exception) { } // Eat exceptions since we are trying to shutdown the server which this potentially is in the process of doing.

            // Now kill the server... it will come back up from the process monitor now that the issue has been repaired (either DB is back up or we get a valid DB config).
            Process[] _BelveNexServerProcesses = Process.GetProcessesByName("BPAS_EXEC.exe");
            if (_BelveNexServerProcesses.Length == 0) _BelveNexServerProcesses = Process.GetProcessesByName("BPAS_EXEC");
            if (_BelveNexServerProcesses.Length > 0)
            {
                Process _BPAServerProcess = _BelveNexServerProcesses[0];
                _BPAServerProcess.Kill();
            }
        }
        /////////////////////////////////////////////////
        #endregion

        #region Agent Server Suite Callbacks
        private AgentCreationResult AgentServerSuite_OnRegisterNewAgentRequest(string AgentName, ref string AgentID, ClientType AgentType, string Username, string Password)
        {
            return RegisterNewAgentRequest(AgentName, ref AgentID, AgentType, Username, Password);
        }
        #endregion

        ////////////////////////////////////////////////////////
        // Timer Callbacks
        ////////////////////////////////////////////////////////
        private void theAgentUpgradeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            System.Timers.Timer _TimerWeCallback = (System.Timers.Timer)sender;
            // The timer is stopped before taking the lock, so it cannot fire again while this
            // callback waits behind an upgrade request.
            _TimerWeCallback.Stop();
            lock (m_AgentIDToUpgradeTimer) //Prevent a race condition against the timer timing out at the same time the agent connects
            {
                string _CompletedAgent = string.Empty;
                foreach (KeyValuePair<string, System.Timers.Timer> _UpgradeTimer in m_AgentIDToUpgradeTimer)
                {
                    if (_UpgradeTimer.Value == _TimerWeCallback)
                    {
                        _CompletedAgent = _UpgradeTimer.Key;
                        NotifyOfAgentEventRequestMessage _NotifyOfAgentEventRequest = new NotifyOfAgentEventRequestMessage();
                        _NotifyOfAgentEventRequest.AgentID = _CompletedAgent;
                        _NotifyOfAgentEventRequest.AgentEvent = AgentEventType.UpgradeTimeout;
                        _NotifyOfAgentEventRequest.Message = string.Format("Agent update has timed out. Manual attention required.");
                        // Notify the client as to what happened with this agent, stop what we were doing with upgrading agents
                        Task.Factory.StartNew(() => { m_CommBridge.SendMessageToAllClientsOfTypeRequested(
                                                                           _NotifyOfAgentEventRequest,
                                                                           ClientType.ManagementConsole); m_CommBridge.SendMessageToAllClientsOfTypeRequested(_NotifyOfAgentEventRequest, ClientType.BPADesigner); });

                        // Update the upgrade step in the database, the Console uses this value to show a wizard thaat details the process for agent upgrades
                        AgentConstruct _TheAgent = (AgentConstruct)m_DataManager.GetRecord(_CompletedAgent, ConstructType.Agent);
                        _TheAgent.AgentUpgradeStep = AgentUpgradeStep.ReinstallTimedOut;
                        // The update is attributed to the fixed system ID used elsewhere here
                        // rather than to a user, because no request context exists on the timer
                        // thread.
                        m_DataManager.UpdateRecord(_TheAgent, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
                        break;
                    }
                }
                // _CompletedAgent starts as an empty string and is never null, so Remove always
                // runs. When no entry matched, it removes the "" key, which is a no-op unless such
                // a key exists.
                if (_CompletedAgent != null) m_AgentIDToUpgradeTimer.Remove(_CompletedAgent);
            }
            _TimerWeCallback.Elapsed -= new ElapsedEventHandler(theAgentUpgradeTimer_Elapsed);
            _TimerWeCallback.Dispose();
        }
        ////////////////////////////////////////////////////////

        #region Internals
        private void WorkFlowManager_OnWorkflowInstanceStarted(RunningWorkFlowInstance WorkflowInstance, string WorkflowItemName)
        {
            //If the Invoking AgentGroup is a Folder | Shared | Private - it should not override the info for the parent. Avoid all logging and just return.
            if (WorkflowInstance.WorkFlow.ParentID == "{7A6D4D66-90FF-404D-807B-97C403F6198A}")
            {
                return;
            }

            // The two writes run in parallel, but the handler waits for both before returning. The
            // instance start is therefore logged and persisted before the caller continues.
            Task _StoreExecutionInfoInWorkflowTask = Task.Factory.StartNew(() =>
            {
                RunningWorkflowItemInstanceInfo _Data = new RunningWorkflowItemInstanceInfo();
                _Data.WorkflowID = WorkflowInstance.WorkFlow.ID;
                _Data.WorkflowName = WorkflowInstance.WorkFlow.Name;
                _Data.WorkflowInstanceID = WorkflowInstance.ID;
                _Data.WorkflowInstanceName = WorkflowInstance.Name;
                _Data.ConstructType = ConstructType.Workflow;
                _Data.ConstructID = WorkflowInstance.WorkFlow.ID;
                _Data.ConstructName = WorkflowInstance.WorkFlow.Name;
                _Data.TransactionID = WorkflowInstance.TransactionID;
                _Data.StartedAt = WorkflowInstance.StartedAt;
                _Data.EndedAt = WorkflowInstance.EndedAt;
                if (WorkflowInstance.ResumingFromFailure)
                    _Data.Status = WorkFlowItemExecutionStatus.Resuming;
                else
                    _Data.Status = WorkFlowItemExecutionStatus.Running;
                // An Assistance status on the instance takes precedence over Resuming or Running.
                if (WorkflowInstance.Status == WorkFlowItemExecutionStatus.Assistance)
                    _Data.Status = WorkFlowItemExecutionStatus.Assistance;
                _Data.Notes = GetInstanceStatusText(WorkflowItemName, ConstructType.Workflow, _Data.Status, string.Empty, null);
                // An embedded workflow records the calling item and item instance. A top-level
                // workflow uses its own instance ID as the item instance ID.
                if (WorkflowInstance.EmbeddedWorkflowParameters != null)
                {
                    _Data.WorkflowItemID = WorkflowInstance.EmbeddedWorkflowParameters.ItemID;
                    _Data.WorkflowItemInstanceID = WorkflowInstance.EmbeddedWorkflowParameters.ItemInstanceID;
                }
                else
                {
                    _Data.WorkflowItemInstanceID = WorkflowInstance.ID;
                }

                m_LoggingManager.LogInstanceStartEvent(_Data, WorkflowInstance.ReportingConnectionID);
                m_LoggingManager.LogExecutionEvent(_Data, WorkflowInstance.ReportingConnectionID);
            });

            // #383 - Save the last execution info information with the workflow itself on Start.
            // The stored workflow is read, as the end handler does, so the run counts are not
            // written back from the copy that the start was handed.
            Task _StoreExecutionInfoInWorkflowDatabaseTask = Task.Factory.StartNew(() =>
            {
                WorkFlowConstruct _TheWorkflow = (WorkFlowConstruct)m_DataManager.GetRecord(WorkflowInstance.WorkFlow.ID, ConstructType.WorkFlow);
                if (_TheWorkflow != null)
                {
                    _TheWorkflow.StartedOn = DateTime.UtcNow;
                    // The end time is reset to the minimum date and the result is cleared, so a
                    // run in progress does not show the previous run's outcome.
                    _TheWorkflow.EndedOn = InfoManager.GetMinDateTime();
                    _TheWorkflow.ResultCode = 0;
                    _TheWorkflow.ResultText = string.Empty;
                    m_DataManager.UpdateRecordExecutionInfo(_TheWorkflow);
                    // The database is stamped with the current UTC time, but the in-memory
                    // workflow then takes the instance's own StartedAt. The two values can
                    // therefore differ slightly.
                    if (WorkflowInstance.WorkFlow != null) WorkflowInstance.WorkFlow.StartedOn = WorkflowInstance.StartedAt;
                }
            });

            Task.WaitAll(_StoreExecutionInfoInWorkflowTask, _StoreExecutionInfoInWorkflowDatabaseTask);
        }
        #endregion
    }
}
