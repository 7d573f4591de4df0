/*
 * Turns the execution state of workflow items into user-facing status sentences, resolves and
 * registers agents, streams the agent installer to a connected agent in base64 fragments, routes
 * fired and updated triggers into workflow starts, and switches the schedule-trigger chain on or
 * off according to the license. These parts share the server's data manager, WCF server, comm
 * bridge, license manager and trigger notification queue. Both trigger handlers call
 * IsValidLicense before anything else, and that call also enables or disables the schedule chain
 * as a side effect. Fired triggers either start workflows on the calling thread or are queued for
 * TriggerProcessingLoop, depending on USE_BLOCKINGCOLLECTION_FOR_TRIGGERS.
 */
using System;
using System.Collections.Generic;
using BelveNex.Constructs.v11;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Channels;
using BelveNex.Messages.WCF;
using BelveNex.Utilities.v11;
using System.Threading;
using System.Threading.Tasks;
using BelveNex.Utilities.Database;
using BelveNex.Communications.Server;
using BelveNex.Triggers.Stock.Runtime;
using BelveNex.Triggers.Runtime;
using BelveNex.Licensing;
using BelveNex.Constructs.v11.Licensing;
using System.Runtime.InteropServices;
using System.Diagnostics.Tracing;
using BelveNex.BPAServer.Execution.ResourceStrings;
using System.Collections.Concurrent;

namespace BelveNex.BPAServer.Execution
{
    public partial class ExecutionServer : ServerBase, IBPAExecutionServer, IExecutionServer
    {
        #region METHODS

        #region WORKFLOW RUNNING STATUS UPDATE

        /// <summary>
        /// Builds the sentence shown for one workflow item in one status. The construct type picks
        /// a label such as task or process, and the status picks a template. Agent-aware
        /// "_WITHAGENT" templates are used only when both the instance's AgentID and the resolved
        /// agent name are non-empty. Condition and Wait items return their own wording from the
        /// first switch and never reach the status switch or the capitalisation step.
        /// </summary>
        private string GetInstanceStatusText(RunningWorkFlowItemInstance WorkFlowItemInstance, WorkFlowItemExecutionStatus Status, AutomationConstruct Agent)
        {
            string strReturn = string.Empty;
            string strConstructDesc = string.Empty;
            string strAgentName = string.Empty;
            bool blnOnlyNameIgnoredErrors;
            StringBuilder sbText = new StringBuilder();
            int i;

            switch (WorkFlowItemInstance.ConstructType)
            {
                case ConstructType.Condition:
                    strConstructDesc = ExecutionStrings.Evaluation;
                    // Conditions report only a finished evaluation, whatever the status, with the
                    // name included when one is set.
                    if (string.IsNullOrEmpty(WorkFlowItemInstance.Name)) strReturn = ExecutionStrings.EvaluationFinished; else strReturn = string.Format(ExecutionStrings.EvaluationXFinished, WorkFlowItemInstance.Name);
                    return strReturn;
                case ConstructType.Wait:
                    strConstructDesc = ExecutionStrings.Wait;
                    switch (Status)
                    {
                        case WorkFlowItemExecutionStatus.Running:
                            // For Wait items, StatusText "1" marks the first running report ("has
                            // begun waiting"). Any other value produces "still waiting".
                            if (WorkFlowItemInstance.StatusText == "1")
                            {
                                if (string.IsNullOrEmpty(WorkFlowItemInstance.Name)) strReturn = ExecutionStrings.TheWaitObjectHasBegunWaiting; else strReturn = string.Format(ExecutionStrings.TheWaitObjectXHasBegunWaiting, WorkFlowItemInstance.Name);
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(WorkFlowItemInstance.Name)) strReturn = ExecutionStrings.TheWaitObjectIsStillWaiting; else strReturn = string.Format(ExecutionStrings.TheWaitObjectXIsStillWaiting, WorkFlowItemInstance.Name);
                            }

                            break;
                        case WorkFlowItemExecutionStatus.EndFailed:
                            if (string.IsNullOrEmpty(WorkFlowItemInstance.Name)) strReturn = ExecutionStrings.TheWaitObjectHasFinishedButFailed; else strReturn = string.Format(ExecutionStrings.TheWaitObjectXHasFinishedButFailed, WorkFlowItemInstance.Name);
                            break;
                        case WorkFlowItemExecutionStatus.Disabled:
                        case WorkFlowItemExecutionStatus.EndSuccess:
                            if (string.IsNullOrEmpty(WorkFlowItemInstance.Name)) strReturn = ExecutionStrings.TheWaitObjectHasFinishedSuccessfully; else strReturn = string.Format(ExecutionStrings.TheWaitObjectXHasFinishedSuccessfully, WorkFlowItemInstance.Name);
                            break;
                    }
                    // Wait statuses not handled above leave strReturn as the empty string, so the
                    // caller receives an empty message.
                    return strReturn;
                case ConstructType.Task:
                    strConstructDesc = ExecutionStrings.Task;
                    break;
                // Trigger items are labelled with the Condition string rather than a
                // trigger-specific one.
                case ConstructType.Trigger:
                    strConstructDesc = ExecutionStrings.Condition;
                    break;
                case ConstructType.Workflow:
                    // A workflow that has a RunningWorkFlowItemID is reported as an embedded
                    // workflow. One with a null ID is reported as a top-level workflow.
                    if (WorkFlowItemInstance.RunningWorkFlowItemID != null)
                        strConstructDesc = ExecutionStrings.EmbeddedWorkflow;
                    else
                        strConstructDesc = ExecutionStrings.Workflow;
                    break;
                case ConstructType.Process:
                    strConstructDesc = ExecutionStrings.Process;
                    break;
            }
            // A supplied Agent object takes priority. Otherwise the name is looked up by ID
            // whenever AgentID is not the empty string. Construct types outside the first switch
            // keep an empty label, which then appears empty in the templates below.
            if (Agent != null)
                strAgentName = Agent.Name;
            else if (WorkFlowItemInstance.AgentID != string.Empty)
                strAgentName = GetAgentName(WorkFlowItemInstance.AgentID);

            switch (Status)
            {
                case WorkFlowItemExecutionStatus.Aborted:
                    if (string.IsNullOrEmpty(WorkFlowItemInstance.AgentID) || string.IsNullOrEmpty(strAgentName))
                        strReturn = string.Format(ExecutionStrings.CONSTRUCT_ABORTED, strConstructDesc, WorkFlowItemInstance.Name);
                    else
                        strReturn = string.Format(ExecutionStrings.CONSTRUCT_ABORTED_WITHAGENT, strConstructDesc, WorkFlowItemInstance.Name, strAgentName);
                    break;
                case WorkFlowItemExecutionStatus.EndFailed:
                    // A missing StatusText or "false" (in any case) means no reason is known, so
                    // the ERROR1 templates get an empty reason. Any other text is passed in as the
                    // reason for the failure.
                    if (string.IsNullOrEmpty(WorkFlowItemInstance.StatusText) || WorkFlowItemInstance.StatusText.ToLower() == "false")
                    {
                        if (string.IsNullOrEmpty(WorkFlowItemInstance.AgentID) || string.IsNullOrEmpty(strAgentName))
                            strReturn = string.Format(ExecutionStrings.CONSTRUCT_END_ERROR1, strConstructDesc, WorkFlowItemInstance.Name, string.Empty);
                        else
                            strReturn = string.Format(ExecutionStrings.CONSTRUCT_END_ERROR1_WITHAGENT, strConstructDesc, WorkFlowItemInstance.Name, string.Empty, strAgentName);
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(WorkFlowItemInstance.AgentID) || string.IsNullOrEmpty(strAgentName))
                            strReturn = string.Format(ExecutionStrings.CONSTRUCT_END_ERROR, strConstructDesc, WorkFlowItemInstance.Name, WorkFlowItemInstance.StatusText);
                        else
                            strReturn = string.Format(ExecutionStrings.CONSTRUCT_END_ERROR_BECAUSE_WITHAGENT, strConstructDesc, WorkFlowItemInstance.Name, WorkFlowItemInstance.StatusText, strAgentName);
                    }

                    break;
                case WorkFlowItemExecutionStatus.Idle:
                    strReturn = string.Format(ExecutionStrings.CONSTRUCT_IDLE, strConstructDesc, WorkFlowItemInstance.Name);
                    break;
                case WorkFlowItemExecutionStatus.Initializing:
                    strReturn = string.Format(ExecutionStrings.CONSTRUCT_INITIALIZING, strConstructDesc, WorkFlowItemInstance.Name);
                    break;
                case WorkFlowItemExecutionStatus.NotSupported:
                    strReturn = string.Format(ExecutionStrings.CONSTRUCT_NOTSUPPORTED, strConstructDesc, WorkFlowItemInstance.Name, strAgentName);
                    break;
                case WorkFlowItemExecutionStatus.Paused:
                    strReturn = string.Format(ExecutionStrings.CONSTRUCT_PAUSED, strConstructDesc, WorkFlowItemInstance.Name);
                    break;
                case WorkFlowItemExecutionStatus.Queued:
                    strReturn = string.Format(ExecutionStrings.CONSTRUCT_QUEUED, strConstructDesc, WorkFlowItemInstance.Name, strAgentName);
                    break;
                case WorkFlowItemExecutionStatus.Running:
                    if (string.IsNullOrEmpty(WorkFlowItemInstance.AgentID) || string.IsNullOrEmpty(strAgentName))
                        strReturn = string.Format(ExecutionStrings.CONSTRUCT_RUNNING, strConstructDesc, WorkFlowItemInstance.Name);
                    else
                        strReturn = string.Format(ExecutionStrings.CONSTRUCT_RUNNING_WITHAGENT, strConstructDesc, WorkFlowItemInstance.Name, strAgentName);
                    break;
                case WorkFlowItemExecutionStatus.Stopped:
                    if (string.IsNullOrEmpty(WorkFlowItemInstance.AgentID) || string.IsNullOrEmpty(strAgentName))
                        strReturn = string.Format(ExecutionStrings.CONSTRUCT_STOPPED, strConstructDesc, WorkFlowItemInstance.Name);
                    else
                        strReturn = string.Format(ExecutionStrings.CONSTRUCT_STOPPED_WITHAGENT, strConstructDesc, WorkFlowItemInstance.Name, strAgentName);
                    break;
                case WorkFlowItemExecutionStatus.Disabled:
                case WorkFlowItemExecutionStatus.EndSuccess:
                    // Disabled items are reported like successful ones. When errors were ignored,
                    // the message lists them and says whether the item did not run or was
                    // interrupted.
                    if (WorkFlowItemInstance.IgnoredErrors.Count == 0)
                    {
                        if (string.IsNullOrEmpty(WorkFlowItemInstance.AgentID) || string.IsNullOrEmpty(strAgentName))
                            strReturn = string.Format(ExecutionStrings.CONSTRUCT_END_SUCCESS, strConstructDesc, WorkFlowItemInstance.Name);
                        else
                            strReturn = string.Format(ExecutionStrings.CONSTRUCT_END_SUCCESS_WITHAGENT, strConstructDesc, WorkFlowItemInstance.Name, strAgentName);
                    }
                    else
                    {
                        // The flag stays true unless one ignored error exactly matches one of the
                        // five "did not run" strings: item disabled, item unbuilt, agent disabled,
                        // agent group disabled, agent group empty.
                        blnOnlyNameIgnoredErrors = true;
                        sbText = new StringBuilder();
                        for (i = 0; i <= WorkFlowItemInstance.IgnoredErrors.Count - 1; i++)
                        {
                            // Errors are joined with ", ". For example, ["Timeout",
                            // CONSTRUCT_FAIL_ITEMDISABLED] gives "Timeout, <disabled text>" and
                            // clears the flag.
                            if (i != 0) sbText.Append(", ");
                            sbText.Append(WorkFlowItemInstance.IgnoredErrors[i]);
                            if (WorkFlowItemInstance.IgnoredErrors[i] == ExecutionStrings.CONSTRUCT_FAIL_ITEMDISABLED ||
                                WorkFlowItemInstance.IgnoredErrors[i] == ExecutionStrings.CONSTRUCT_FAIL_ITEMUNBUILT ||
                                WorkFlowItemInstance.IgnoredErrors[i] == ExecutionStrings.CONSTRUCT_FAIL_AGENTISDISABLED ||
                                WorkFlowItemInstance.IgnoredErrors[i] == ExecutionStrings.CONSTRUCT_FAIL_AGENTGROUPISDISABLED ||
                                WorkFlowItemInstance.IgnoredErrors[i] == ExecutionStrings.CONSTRUCT_FAIL_AGENTGROUPEMPTY
                                )
                            {
                                blnOnlyNameIgnoredErrors = false;
                            }
                        }
                        // If any "did not run" reason was found, the NOTRUN templates apply.
                        // Otherwise the item is reported as run but interrupted, with the joined
                        // errors in both cases.
                        if (!blnOnlyNameIgnoredErrors)
                        {
                            if (string.IsNullOrEmpty(WorkFlowItemInstance.AgentID) || string.IsNullOrEmpty(strAgentName))
                                strReturn = string.Format(ExecutionStrings.CONSTRUCT_END_SUCCESS_IGNOREDERROR_NOTRUN, strConstructDesc, WorkFlowItemInstance.Name, sbText.ToString());
                            else
                                strReturn = string.Format(ExecutionStrings.CONSTRUCT_END_SUCCESS_WITHAGENT_IGNOREDERROR_NOTRUN, strConstructDesc, WorkFlowItemInstance.Name, strAgentName, sbText.ToString());
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(WorkFlowItemInstance.AgentID) || string.IsNullOrEmpty(strAgentName))
                                strReturn = string.Format(ExecutionStrings.CONSTRUCT_END_SUCCESS_IGNOREDERROR_RUNINTERRUPTED, strConstructDesc, WorkFlowItemInstance.Name, sbText.ToString());
                            else
                                strReturn = string.Format(ExecutionStrings.CONSTRUCT_END_SUCCESS_WITHAGENT_IGNOREDERROR_RUNINTERRUPTED, strConstructDesc, WorkFlowItemInstance.Name, strAgentName, sbText.ToString());
                        }
                    }

                    break;
                case WorkFlowItemExecutionStatus.TimedOut:
                    strReturn = string.Format(ExecutionStrings.CONSTRUCT_TIMEDOUT, strConstructDesc, WorkFlowItemInstance.Name);
                    break;
                case WorkFlowItemExecutionStatus.Halted:
                    strReturn = string.Format(ExecutionStrings.CONSTRUCT_HALTED, strConstructDesc, WorkFlowItemInstance.Name);
                    break;
                case WorkFlowItemExecutionStatus.EndFailedToRun:
                    // This message is a fixed English literal, not a resource string, so it is not
                    // localised like the other statuses.
                    strReturn = $"{strConstructDesc} '{WorkFlowItemInstance.Name}' did not start because: {WorkFlowItemInstance.StatusText}.";
                    break;
                case WorkFlowItemExecutionStatus.Unknown:
                    strReturn = string.Format(ExecutionStrings.CONSTRUCT_UNKNOWN, strConstructDesc, WorkFlowItemInstance.Name);
                    break;
                case WorkFlowItemExecutionStatus.Failed:
                    // Failed uses the workflow resume template with the item name only, ignoring
                    // the construct label and the agent.
                    strReturn = string.Format(ExecutionStrings.WorkflowResumeFromFailure, WorkFlowItemInstance.Name);
                    break;
                case WorkFlowItemExecutionStatus.Retrying:
                    strReturn = $"Workflow '{WorkFlowItemInstance.Name}' is retrying...";
                    break;
                default:
                    // Any status not listed falls back to the unknown template. The agent name is
                    // passed as an extra argument that the template may ignore.
                    strReturn = string.Format(ExecutionStrings.CONSTRUCT_UNKNOWN, strConstructDesc, WorkFlowItemInstance.Name, strAgentName);
                    break;
            }


            // Upper-cases only the first character of the finished message, so templates that
            // start with a lower-case placeholder such as "task" read as a sentence. An empty
            // result is left unchanged.
            if (strReturn != string.Empty) strReturn = char.ToUpper(strReturn[0]) + strReturn.Substring(1);

            return strReturn;



        }
        #endregion

        #region AGENT INFORMATION
        /// <summary>
        /// Checks that AgentID names a known agent, and if it does not, tries to recognise the
        /// caller by a previous connection ID or by agent name. On a fallback match, both ref
        /// parameters are overwritten with the stored agent's current ID and name. AgentName is
        /// untouched when the ID already exists.
        /// </summary>
        protected bool ValidateAgentID(ref string AgentID, ref string AgentName)
        {
            bool blnValidated = false;

            if (DoesAgentExist(AgentID))
                blnValidated = true;

            if (!blnValidated)
            {
                // Fallback searches load every agent construct. With no agents, or a null
                // collection, the method returns false.
                ConstructCollection agents = m_DataManager.GetAllConstructs(ConstructType.Agent);
                if (agents != null && agents.Count > 0)
                {
                    for (int i = 0; i < agents.Count; i++)
                    {
                        AgentConstruct a = (AgentConstruct)agents[i];
                        // First pass: compares, ignoring case, against the ID the agent had when
                        // it last connected. Agents with no recorded ID are skipped.
                        if (a != null && a.IDWhenLastConnected != null && a.IDWhenLastConnected.ToLower() == AgentID.ToLower())
                        {
                            // The stored agent's connection ID is reset to its current ID and
                            // saved, so a later call with the new ID succeeds on the first
                            // DoesAgentExist check.
                            a.IDWhenLastConnected = a.ID;
                            m_DataManager.UpdateRecord(a, "{D861132E-8459-4201-A487-7349CA0AAA80}");
                            AgentID = a.ID;
                            AgentName = a.Name;
                            blnValidated = true;
                            break;
                        }
                    }
                    // Second pass, only if no connection ID matched: treats the supplied AgentID
                    // as an agent name and compares it case-insensitively with each agent's Name.
                    // The first match wins.
                    if (!blnValidated)
                    {
                        for (int i = 0; i < agents.Count; i++)
                        {
                            AgentConstruct a = (AgentConstruct)agents[i];
                            if (a.Name.ToLower() == AgentID.ToLower())
                            {
                                a.IDWhenLastConnected = a.ID;
                                m_DataManager.UpdateRecord(a, "{D861132E-8459-4201-A487-7349CA0AAA80}");
                                AgentID = a.ID;
                                AgentName = a.Name;
                                blnValidated = true;
                                break;
                            }
                        }
                    }
                }
            }

            return blnValidated;
        }

        /// <summary>
        /// Creates an agent record, optionally under the authority of a user. With a username, the
        /// password must match and the user needs Modify permission on the folder with the fixed ID
        /// below, or the result is AccessDenied. An empty username skips these checks and creates
        /// the agent with a null user.
        /// </summary>
        protected AgentCreationResult RegisterNewAgentRequest(string AgentName, ref string AgentID, ClientType AgentType, string Username, string Password)
        {
            AgentCreationResult result = AgentCreationResult.Unknown;
            UserConstruct User = null;
            try
            {
                if (!string.IsNullOrEmpty(Username))
                {
                    User = m_DataManager.GetUserByUsernameAndPassword(Username, Password);
                    FolderConstruct f = new FolderConstruct();
                    f.ID = "{A5B6AF52-5DAC-45a0-8B26-602E3E3BBC59}";
                    // ValidatePassword is checked again on the returned user in addition to the
                    // lookup, and all three conditions must hold.
                    if (!(User != null && User.ValidatePassword(Password)
                          && ValidateOperation(f, User.ID, ItemPermissionType.Modify)))
                    {
                        result = AgentCreationResult.AccessDenied;
                    }

                }
                // Creation runs only while the result is still Unknown, so a denied request never
                // reaches CreateAgentEntry.
                if (result == AgentCreationResult.Unknown)
                    result = CreateAgentEntry(AgentName, ref AgentID, AgentType, User, string.Empty);

            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed. The caller then gets whatever result was
                // set before the failure, usually Unknown.
                ExceptionManager.HandleServerException(m_EventLogSourceName, ex);
            }
            return result;
        }

        /// <summary>
        /// Streams the agent installer to one connected, authenticated agent as 1 MB base64
        /// fragments, sent in order. It broadcasts progress to monitor clients along the way. It
        /// does nothing if the agent has no session or the session is not authenticated.
        /// </summary>
        protected void SendAgentUpdate(string AgentID, bool Isx64)
        {
            BPAExecutionServerSession sesConnection = m_WCFServer.GetSessionFromAgentID(AgentID);
            if (sesConnection != null && m_WCFServer.IsSessionAuthenticated(sesConnection.SessionID))
            {
                string sFile1 = "Belvenex Agent 2022 (32-bit).msi";
                string sFile2 = "Belvenex Agent 2022 (64-bit).msi";
                string sFile = string.Empty;
                // Isx64 selects the 64-bit installer file; otherwise the 32-bit one is used. The
                // file is read from the server's executable directory and sent under the same file
                // name.
                if (Isx64) sFile = sFile2; else sFile = sFile1;
                
                
                string agentPath = Path.Combine(InfoManager.GetExePath(), sFile);
                var fs = FileUtilities.OpenRead(agentPath);
                // The fragment count is the file length in MiB, rounded up. For example, a 25.3 MB
                // file gives 26 fragments, and a file of exactly 20 MiB gives 20.
                long filesizemod = (long) Math.Ceiling(fs.Length/1048576.0);
                int reads = 1 * 1024 * 1024; //MB
                byte[] buffer = new byte[reads];
                // The progress interval is one tenth of the fragment count, rounded down. With 26
                // fragments, count is 2, so progress goes out at i = 0, 2, 4 and so on. Counts
                // below 10 give 0, which is why the check below tests filesizemod < 10 first.
                int count = (int) Math.Floor(filesizemod/(decimal)10);
                for (int i = 0; i < filesizemod; i++)
                {
                    var readBytes = fs.Read(buffer, 0, reads);
                    // A short read, normally the last fragment, is copied into a smaller array so
                    // the base64 text carries no stale bytes from the previous read.
                    if (readBytes != reads)
                    {
                        var newbuffer = new byte[readBytes];
                        Array.Copy(buffer, newbuffer, readBytes);
                        buffer = newbuffer;
                    }
                    string b64 = Convert.ToBase64String(buffer);
                    var Request = new SendFileFragmentRequestMessage
                        {
                            MessageID = Guid.NewGuid().ToString(),
                            ConnectionID = sesConnection.SessionID,
                            Filename = sFile,
                            FileID = Guid.NewGuid().ToString(),
                            TotalFragments = filesizemod,
                            Base64Bytes = b64,
                            FragmentID = i
                        };
                    try
                    {
                        // A fragment that fails to send ends the update: the file is closed and
                        // the error goes to the caller.
                        m_WCFServer.SendFileFragmentRequest(Request, sesConnection);
                    }
                    catch(Exception)
                    {
                        fs.Close();
                        throw;
                    }
                    // Small files (under 10 fragments) report after every fragment. The percentage
                    // is floor(100 * i / total), so with 26 fragments the last report says 96%,
                    // and 100% is never sent.
                    if (filesizemod < 10 || i%count == 0)
                    {
                        var Request1 = new NotifyOfAgentEventRequestMessage();
                        Request1.AgentID = AgentID;
                        Request1.AgentEvent = AgentEventType.SoftwareUpdate;
                        Request1.Message = string.Format("Upgrading Agent: sending file [{0}% complete]",
                            (int) Math.Floor(100*(decimal) i/filesizemod));
                        // Progress is broadcast on a separate task, so sending fragments does not
                        // wait for monitor clients.
                        Task.Factory.StartNew(() =>
                            {
                                m_CommBridge.SendMessageToAllClientsOfTypeRequested(Request1, ClientType.Monitor);
                            });
                    }
                    // References to the fragment's base64 text are dropped after each send, before
                    // the next 1 MB is read.
                    Request.Base64Bytes = null;
                    b64 = null;
                    Request = null;
                }
                // The stream is closed only after every fragment has been sent, followed by a
                // forced garbage collection.
                fs.Flush();
                fs.Close();
                fs.Dispose();
                GC.Collect();
            }
        }
        /// <summary>
        /// Same fragment and progress flow as SendAgentUpdate. The difference is that each fragment
        /// is labelled with a different file name from the one read from disk.
        /// </summary>
        protected void SendAgentUpdateOld(string AgentID, bool Isx64)
        {
            BPAExecutionServerSession sesConnection = m_WCFServer.GetSessionFromAgentID(AgentID);
            if (sesConnection != null && m_WCFServer.IsSessionAuthenticated(sesConnection.SessionID))
            {
                string sFile1 = "Belvenex Agent 2022 (32-bit).msi";
                string sFile2 = "Belvenex Agent 2022 (64-bit).msi";
                string sFile = string.Empty;
                if (Isx64) sFile = sFile2; else sFile = sFile1;
                
                
                string agentPath = Path.Combine(InfoManager.GetExePath(), sFile);
                var fs = FileUtilities.OpenRead(agentPath);
                long filesizemod = (long) Math.Ceiling(fs.Length/1048576.0);
                int reads = 1 * 1024 * 1024; //MB
                byte[] buffer = new byte[reads];
                int count = (int) Math.Floor(filesizemod/(decimal)10);
                for (int i = 0; i < filesizemod; i++)
                {
                    var readBytes = fs.Read(buffer, 0, reads);
                    if (readBytes != reads)
                    {
                        var newbuffer = new byte[readBytes];
                        Array.Copy(buffer, newbuffer, readBytes);
                        buffer = newbuffer;
                    }
                    string b64 = Convert.ToBase64String(buffer);
                    // The name sent to the agent is chosen by Isx64, independently of the
                    // installer file name used for reading.
                    var sendFile1 = "BelveNex BPA Agent.msi";
                    var sendFile2 = "BelveNex BPA Agent 64-bit.msi";
                    var sendFile = string.Empty;
                    if (Isx64) sendFile = sendFile2; else sendFile = sendFile1;
                    var Request = new SendFileFragmentRequestMessage
                        {
                            MessageID = Guid.NewGuid().ToString(),
                            ConnectionID = sesConnection.SessionID,
                            Filename = sendFile,
                            FileID = Guid.NewGuid().ToString(),
                            TotalFragments = filesizemod,
                            Base64Bytes = b64,
                            FragmentID = i
                        };
                    try
                    {
                        m_WCFServer.SendFileFragmentRequest(Request, sesConnection);
                    }
                    catch(Exception)
                    {
                        fs.Close();
                        throw;
                    }
                    if (filesizemod < 10 || i%count == 0)
                    {
                        var Request1 = new NotifyOfAgentEventRequestMessage();
                        Request1.AgentID = AgentID;
                        Request1.AgentEvent = AgentEventType.SoftwareUpdate;
                        Request1.Message = string.Format("Upgrading Agent: sending file [{0}% complete]",
                            (int) Math.Floor(100*(decimal) i/filesizemod));
                        Task.Factory.StartNew(() =>
                            {
                                m_CommBridge.SendMessageToAllClientsOfTypeRequested(Request1, ClientType.Monitor);
                            });
                    }
                    Request.Base64Bytes = null;
                    b64 = null;
                    Request = null;
                }
                fs.Flush();
                fs.Close();
                fs.Dispose();
                GC.Collect();
            }
        }
        #endregion

        #region TRIGGER HANDLING
        /// <summary>
        /// Consumer for queued trigger notifications, used when HandleTriggerFired queues instead
        /// of starting workflows directly. Each notification starts the workflows bound to its
        /// trigger, on this loop's thread.
        /// </summary>
        private void TriggerProcessingLoop()
        {
            while (!SHUTTING_DOWN)
            {
                // The consuming enumeration removes each notification as it is taken and waits for
                // more. SHUTTING_DOWN is checked again only after the enumeration ends.
                foreach (TriggerFiredNotification n in m_TriggerNotificationQueue.GetConsumingEnumerable())
                    StartWorkflowsByTriggerID(n.TriggerID, n.TriggerParameters, n.TriggeringAgentID);
            }
        }

        
        /// <summary>
        /// Wraps the trigger in a one-element object array, the shape the object overload expects.
        /// </summary>
        void HandleTriggerUpdate(TriggerConstruct Trigger)
        {
            HandleTriggerUpdate(new object[] { Trigger });
        }
        /// <summary>
        /// Copies schedule fields from an updated trigger onto its stored record, saves it, and
        /// refreshes the running schedule. Element 0 must be a TriggerConstruct. Nothing happens
        /// without a valid primary license, or if the stored trigger is missing or not a schedule
        /// trigger.
        /// </summary>
        void HandleTriggerUpdate(object parameters)
        {
            object[] paramList = (object[])parameters;
            TriggerConstruct UpdatedTrigger = (TriggerConstruct)paramList[0];
            if (!IsValidLicense()) return;
            TriggerConstruct tr = (TriggerConstruct)m_DataManager.GetRecord(UpdatedTrigger.ID, ConstructType.Trigger);
            // The stored record is looked up by ID, and its own TriggerType decides the path. Both
            // the stored trigger and the update are cast to ScheduleTriggerConstruct.
            if (tr != null && tr.TriggerType == TriggerType.Schedule)
            {
                ScheduleTriggerConstruct t = (ScheduleTriggerConstruct)tr;
                ScheduleTriggerConstruct t1 = (ScheduleTriggerConstruct)UpdatedTrigger;
                // Next and last launch dates always come from the update.
                t.NextLaunchDate = t1.NextLaunchDate;
                t.LastLaunchDate = t1.LastLaunchDate;
                // An update can disable a schedule but cannot enable one that is stored as
                // disabled. The empty branch leaves Enabled false in that case.
                if (!t.Enabled && t1.Enabled)
                {
                }
                else
                {
                    t.Enabled = t1.Enabled;
                }

                m_DataManager.UpdateRecord(t, "{D861132E-8459-4201-A487-7349CA0AAA80}");
                // The in-memory schedule is refreshed from the saved record, not from the incoming
                // object.
                TriggerRefreshing.UpdateTrigger(t);
            }
        }

        /// <summary>
        /// Packs parameters and trigger into the array order the object overload expects: [0]
        /// parameters, [1] trigger.
        /// </summary>
        void HandleTriggerFired(Dictionary<string, string> TriggerParameters, TriggerConstruct UpdatedTrigger)
        {
            HandleTriggerFired(new object[] { TriggerParameters, UpdatedTrigger });
        }
        /// <summary>
        /// Starts the workflows bound to a fired trigger, either right away on the calling thread
        /// or by queueing a notification for TriggerProcessingLoop. No triggering agent is
        /// recorded, so an empty agent ID is passed on both paths.
        /// </summary>
        void HandleTriggerFired(object parameters)
        {
            object[] paramList = (object[])parameters;
            Dictionary<string, string> TriggerParameters = (Dictionary<string, string>)paramList[0];
            TriggerConstruct UpdatedTrigger = (TriggerConstruct)paramList[1];
            // Without a valid primary license the fired trigger is dropped. Nothing is queued or
            // started.
            if (!IsValidLicense()) return;
            try
            {
                if (!USE_BLOCKINGCOLLECTION_FOR_TRIGGERS)
                {
                    StartWorkflowsByTriggerID(UpdatedTrigger.ID, TriggerParameters, string.Empty);
                }
                else
                {
                    // The queued notification carries the trigger's ID and parameters and a local
                    // timestamp for when it was queued.
                    TriggerFiredNotification workflowTriggerNotification = new TriggerFiredNotification()
                    {
                        TriggerID = UpdatedTrigger.ID,
                        TriggerParameters = TriggerParameters,
                        TriggeringAgentID = string.Empty,
                        Timestamp = DateTime.Now
                    };
                    m_TriggerNotificationQueue.Add(workflowTriggerNotification);
                }
            }
            catch (Exception ex)
            {
                // Failures while starting or queueing are logged and not rethrown, so the caller
                // continues.
                ExceptionManager.HandleException(m_EventLogSourceName, ex);
            }
        }
        #endregion

        #region LICENSING
        /// <summary>
        /// Returns true only when the license key is valid and marks this server as the primary
        /// execution server. As a side effect, it enables the schedule-trigger chain on true and
        /// disables it on false, so every check also re-applies the schedule state.
        /// </summary>
        protected bool IsValidLicense()
        {
            bool blnReturn = false;
            LicenseKeyInfo licenseInfo;
            bool bValid = false;
            licenseInfo = null;
            m_LicenseManager.GetLicenseKeyInfo(ref licenseInfo);
            // An invalid key disables scheduling at once. The debug line is written only on the
            // change into the invalid state, not on every call.
            if (!licenseInfo.IsKeyValid)
            {
                if (m_LastLicenseState != LicenseState.Invalid)
                {
                    m_LastLicenseState = LicenseState.Invalid;
                    Debug.WriteLine("Execution Server: IsValidLicense() = False");
                }
                DisableServerDueToLicensing();
                return false;
            }

            // A valid key on a server that is not primary still returns false and disables
            // scheduling.
            if (licenseInfo.PrimaryExecutionServer)
            {
                blnReturn = true;
            }

            // The recorded state becomes Valid for any valid key, including a non-primary one, so
            // the debug line prints once per change and shows the real result.
            if (m_LastLicenseState != LicenseState.Valid)
            {
                m_LastLicenseState = LicenseState.Valid;
                Debug.WriteLine("Execution Server: IsValidLicense() = {0}", blnReturn);
            }
            if (blnReturn)
                EnableServerDueToLicensing();
            else DisableServerDueToLicensing();

            return blnReturn;
        }

        /// <summary>
        /// Re-evaluates the license after a change. The result is discarded; the effect is the
        /// schedule chain being enabled or disabled inside IsValidLicense.
        /// </summary>
        public void LicensesChanged()
        {
            IsValidLicense();
        }

        protected void EnableServerDueToLicensing()
        {
            // The flag is written only when it differs, so repeated license checks leave an
            // already enabled chain untouched.
            if (!ScheduleTriggers.theScheduleInstanceChain.IsEnabled) ScheduleTriggers.theScheduleInstanceChain.IsEnabled = true;
        }

        protected void DisableServerDueToLicensing()
        {
            // Mirrors the enable step: only a currently enabled chain is switched off.
            if (ScheduleTriggers.theScheduleInstanceChain.IsEnabled) ScheduleTriggers.theScheduleInstanceChain.IsEnabled = false;
        }
        #endregion

        protected void WCFDebuggingFunnel()
        {
        }

        protected void CommBridgeDebuggingFunnel()
        {
        }

        #endregion

    }
}
