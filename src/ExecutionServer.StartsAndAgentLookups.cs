/*
 * Starts processes, tasks, trigger conditions and workflows on agents, and resolves agent, agent
 * group and virtual agent IDs to connected sessions. The start helpers load the agent record and
 * composite properties on parallel tasks and wait for all of them. They then look up the agent's
 * session through m_WCFServer and hand off to the process, task or workflow manager, turning
 * socket failures into AgentOffline or AgentFailed results. Agent lookups try an ID as an Agent
 * record first and then as an AgentGroup, so one ID may name either. Online checks accept only an
 * authenticated session whose client version equals a hard-coded string, and each mismatch is
 * logged to the event log.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using System.Collections;
using System.Net.Sockets;
using System.Net.Mail;

using BelveNex.Constructs.v11;
using BelveNex.Utilities.v11;
using BelveNex.Messages.WCF;
using BelveNex.Communications.Server;

namespace BelveNex.BPAServer.Execution
{
    public partial class ExecutionServer : ServerBase, IBPAExecutionServer, IExecutionServer
    {
        /// <summary>
        /// Returns Success without contacting any agent when Process is null. Otherwise the agent
        /// record and agent properties load on two thread-pool tasks while the session lookup runs
        /// on this thread. Both tasks must finish before StartProcess, because the lambdas write
        /// Agent and AgentProperties, which StartProcess reads. Only InvalidOperationException and
        /// SocketException are mapped to results. Other exceptions reach the caller, including an
        /// AggregateException from a failing load task.
        /// </summary>
        private ConstructExecutionResult IssueStartProcess(string InstanceID, ProcessConstruct Process, AgentConstruct theAgent, string AgentID, string ConnectionID, string WorkFlowID, string WorkflowInstanceID, VariableListDataConstruct VariableData)
        {
            if (Process != null)
            {
                Task dataTask;
                // Copied into a local so the lambda can fill it in; when the caller already passed
                // an agent, no database read happens.
                AgentConstruct Agent = theAgent;
                dataTask = Task.Factory.StartNew(() =>
                {
                    if (Agent == null)
                        Agent = (AgentConstruct)m_DataManager.GetRecord(AgentID, ConstructType.Agent);
                }, TaskCreationOptions.PreferFairness);

                AgentPropertiesConstruct AgentProperties = null;
                Task PropertiesTask = Task.Factory.StartNew(() =>
                {

                    // Merges the properties for this agent within the given workflow; the same
                    // fixed ID string is passed at every composite-property and server-property
                    // read in this class.
                    AgentProperties = GetCompositeAgentProperties(AgentID, WorkFlowID, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", null);
                }, TaskCreationOptions.PreferFairness);

                bool bEstablishContext = false;

                // bEstablishContext is true only for a start with no workflow ID, e.g. WorkFlowID
                // null or empty; any non-empty workflow ID leaves it false.
                if (String.IsNullOrEmpty(WorkFlowID))
                    bEstablishContext = true;

                string SessionID = String.Empty;
                // An agent with no session gives null here and SessionID stays empty; StartProcess
                // still runs, and any send failure surfaces through the catches below.
                BPAExecutionServerSession Session = m_WCFServer.GetSessionFromAgentID(AgentID);

                if (Session != null)
                    SessionID = Session.SessionID;

                // Agent and AgentProperties are only read after both loads finish; a fault in
                // either load is rethrown here wrapped in an AggregateException.
                Task.WaitAll(new Task[] {dataTask, PropertiesTask});

                // Runs before StartProcess so that whatever it changes on Process is in place when
                // the process is handed to the process manager.
                EvaluateProcessExpressions(Process, WorkflowInstanceID);

                try
                {
                    m_ProcessManager.StartProcess(InstanceID, Process, Agent, AgentProperties, SessionID, ConnectionID, VariableData, bEstablishContext);
                }
                catch (InvalidOperationException ex)
                {
                    // Classification depends on the message text. A message starting with this
                    // prefix gives AgentOffline, and any other InvalidOperationException gives
                    // AgentFailed. A reworded or localized message therefore falls through to
                    // AgentFailed.
                    if (ex.Message.StartsWith("Send failed at the Socket Level"))
                    {
                        return ConstructExecutionResult.AgentOffline;
                    }
                    return ConstructExecutionResult.AgentFailed;
                }
                catch (SocketException ex)
                {
                    // Same prefix test for sockets: a not-connected socket counts as offline, and
                    // any other socket error as failed.
                    if (ex.Message.StartsWith("A request to send or receive data was disallowed because the socket is not connected"))
                    {
                        return ConstructExecutionResult.AgentOffline;
                    }
                    return ConstructExecutionResult.AgentFailed;
                }
            }

            // Reached both for a null Process and for a start that threw nothing.
            return ConstructExecutionResult.Success;
        }

        /// <summary>
        /// Follows the flow of IssueStartProcess, with four parallel loads instead of two: the step
        /// text when AML is empty, the composite task properties, the agent record when none was
        /// passed, and the agent properties. The loaded steps and task properties are written onto
        /// theTask itself, so the caller's object is changed. No expression evaluation runs before
        /// StartTask.
        /// </summary>
        private ConstructExecutionResult IssueStartTask(string InstanceID, TaskConstruct theTask, AgentConstruct theAgent, string AgentID, string ConnectionID, string WorkFlowID, string WorkflowInstanceID, VariableListDataConstruct VariableData)
        {
            if (theTask != null)
            {
                Task taskStepLoad;

                taskStepLoad = Task.Factory.StartNew(() =>
                {
                    // Steps are fetched only when AML is null or empty, so a task that already
                    // carries its steps is sent as given.
                    if (String.IsNullOrEmpty(theTask.AML))
                        theTask.AML = m_DataManager.GetSteps(theTask.ID);
                }, TaskCreationOptions.PreferFairness);

                Task taskPropertiesLoad;

                taskPropertiesLoad = Task.Factory.StartNew(() =>
                {
                    // Always overwrites theTask.TaskProperties, even when the caller had already
                    // set them.
                    theTask.TaskProperties = GetCompositeTaskProperties(theTask.ID, AgentID, WorkFlowID, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", null);
                }, TaskCreationOptions.PreferFairness);

                Task taskAgentLoad;
                AgentConstruct Agent = theAgent;
                taskAgentLoad = Task.Factory.StartNew(() =>
                {
                    if (Agent == null)
                        Agent = (AgentConstruct)m_DataManager.GetRecord(AgentID, ConstructType.Agent);
                }, TaskCreationOptions.PreferFairness);

                Task taskAgentPropertiesLoad;

                AgentPropertiesConstruct AgentProperties = null;
                taskAgentPropertiesLoad = Task.Factory.StartNew(() =>
                {

                    AgentProperties = GetCompositeAgentProperties(AgentID, WorkFlowID, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", null);
                }, TaskCreationOptions.PreferFairness);

                bool bEstablishContext = false;

                if (String.IsNullOrEmpty(WorkFlowID))
                    bEstablishContext = true;


                string SessionID = String.Empty;
                BPAExecutionServerSession Session = m_WCFServer.GetSessionFromAgentID(AgentID);

                if (Session != null)
                    SessionID = Session.SessionID;

                // All four lambdas write captured variables or fields of theTask; waiting here
                // makes those writes complete before StartTask reads them.
                Task.WaitAll(new Task[] {taskStepLoad, taskPropertiesLoad, taskAgentLoad, taskAgentPropertiesLoad});

                try
                {
                    m_TaskManager.StartTask(InstanceID, theTask, Agent, AgentProperties, SessionID, ConnectionID, VariableData, bEstablishContext);
                }
                catch (InvalidOperationException ex)
                {
                    // Exception-to-result mapping is the same as for processes: the message prefix
                    // decides between AgentOffline and AgentFailed.
                    if (ex.Message.StartsWith("Send failed at the Socket Level"))
                    {
                        return ConstructExecutionResult.AgentOffline;
                    }
                    return ConstructExecutionResult.AgentFailed;
                }
                catch (SocketException ex)
                {
                    if (ex.Message.StartsWith("A request to send or receive data was disallowed because the socket is not connected"))
                    {
                        return ConstructExecutionResult.AgentOffline;
                    }
                    return ConstructExecutionResult.AgentFailed;
                }
            }

            return ConstructExecutionResult.Success;
        }

        // Need to resolve any expressions in the condition construct
        private void EvaluateConditionExpressions(TriggerConstruct theCondition, string WorkflowInstanceID)
        {
            // Assemble the expressions we need to send to the Workflow to resolve
            List<string> properties = new List<string>();
            // properties and expressions are parallel lists: index i holds a property name and the
            // text that property had, so results can be matched back by position.
            List<string> expressions = new List<string>();
            Type type = theCondition.GetType();
            // Only public properties that are strings and both readable and writable are
            // considered, since each must be read now and written back after evaluation.
            PropertyInfo[] ps = type.GetProperties();
            foreach (PropertyInfo p in ps)
            {
                if (p.PropertyType == typeof(string))
                {
                    if (p.CanRead && p.CanWrite)
                    {
                        string name = p.Name;
                        string val = (string)p.GetValue(theCondition, null);
                        if (!String.IsNullOrWhiteSpace(val))
                        {
                            // Any '%' marks a value as an expression. For example, a property
                            // holding "%Folder%\log.txt" is queued, while "log.txt" is left alone.
                            // Null, empty and whitespace values are skipped first.
                            if (val.Contains("%"))
                            {
                                properties.Add(name);
                                expressions.Add(val);
                            }
                        }
                    }
                }
            }

            // If we have some expression to evaluate, send a request to the RunningWorkflowInstance
            if (expressions.Count > 0)
            {
                // One call evaluates all collected expressions together. The loop below reads
                // results[i] for each queued property, so the returned list needs at least as many
                // entries as expressions, or an ArgumentOutOfRangeException is thrown.
                List<string> results = m_WorkflowManager.EvaluateExpressions(WorkflowInstanceID, expressions);
                // Set each resulting value into the appropriate property of the condition
                for (int i = 0; i < properties.Count; i++)
                {
                    string propName = properties[i];
                    // Finds the PropertyInfo again by name in the array fetched earlier and writes
                    // the evaluated string back into the same condition object.
                    foreach (PropertyInfo p in ps)
                    {
                        if (p.Name == propName)
                        {
                            p.SetValue(theCondition, results[i], null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the condition only when the agent has a session that m_WCFServer reports as
        /// authenticated. With no session, or an unauthenticated one, nothing is sent and Success
        /// is still returned. Every path that returns gives Success.
        /// </summary>
        private ConstructExecutionResult IssueStartCondition(string InstanceID, TriggerConstruct Trigger, string AgentID, string ConnectionID, string WorkflowInstanceID)
        {
            TriggerConstruct triggerCopy = Trigger;

            // Stamps the instance ID on the trigger before any session check, so it is set even
            // when nothing is sent.
            triggerCopy.InstanceID = InstanceID;

            BPAExecutionServerSession Session = m_WCFServer.GetSessionFromAgentID(AgentID);
            if (Session != null)
            {
                if (m_WCFServer.IsSessionAuthenticated(Session.SessionID))
                {
                    // Runs only for an authenticated session, so a condition for an agent without
                    // one keeps its unevaluated text.
                    EvaluateConditionExpressions(Trigger, WorkflowInstanceID);

                    UpdateTriggerOnAgentRequestMessage triggerMessage = new UpdateTriggerOnAgentRequestMessage();
                    triggerMessage.Trigger = triggerCopy;
                    // The message's ConnectionID is set from the agent's session ID, not from the
                    // ConnectionID parameter.
                    triggerMessage.ConnectionID = Session.SessionID;

                    try
                    {
                        // The send is started asynchronously; only exceptions thrown while
                        // starting it reach the catch, which rethrows them.
                        m_WCFServer.UpdateTriggerOnAgentRequestAsync(triggerMessage, Session);

                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }

            }

            return ConstructExecutionResult.Success;
        }

        /// <summary>
        /// Parameters must be a List&lt;object&gt; with eight entries in this fixed order:
        /// workflow, workflow properties, triggering agent ID, embedded parameters, breakpoints
        /// keyed by string, selected step IDs, the only-selected-steps flag and the starting item
        /// instance ID. A wrong type at any index throws InvalidCastException, and a shorter list
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private void IssueStartWorkflow(object Parameters)
        {
            List<object> parm = (List<object>)Parameters;
            WorkFlowConstruct wf = (WorkFlowConstruct)parm[0];
            WorkflowPropertiesConstruct wfp = (WorkflowPropertiesConstruct)parm[1];
            string triggeringAgentID = (string)parm[2];
            EmbeddedWorkflowParameters embeddedParam = (EmbeddedWorkflowParameters)parm[3];
            Dictionary<string, List<WorkflowBreakpoint>> workflowBreakpoints = (Dictionary<string, List<WorkflowBreakpoint>>)parm[4];
            List<string> SelectedSteps = (List<string>)parm[5];
            bool OnlySelectedSteps = (bool)parm[6];
            string startingItemInstanceID = (string)parm[7];

            // No user is attached, so StartWorkflowFromGUI receives null for the user.
            UserConstruct user = null;

            m_WorkflowManager.StartWorkflowFromGUI(wf, workflowBreakpoints, SelectedSteps, triggeringAgentID, embeddedParam, OnlySelectedSteps, startingItemInstanceID, user);
        }

        /// <summary>
        /// Starts every workflow that contains the given trigger. Each guard below returns
        /// silently: the DISABLE_TRIGGERING switch, global triggering off in server properties, a
        /// missing or disabled trigger, a trigger that is not a triggering condition, or an
        /// unlicensed trigger type.
        /// </summary>
        private void StartWorkflowsByTriggerID(string TriggerID, Dictionary<string, string> TriggerParameters, string TriggeringAgentID)
        {
            if (DISABLE_TRIGGERING)
                return;

            if (!m_ServerProperties.GlobalTriggering)
                return;

            TriggerConstruct Trigger = (TriggerConstruct)m_DataManager.GetRecord(TriggerID, ConstructType.Trigger);

            if (Trigger == null)
                return;

            if (!Trigger.Enabled)
                return;

            if (!IsTriggerATriggeringCondition(Trigger))
                return;

            if (!IsTriggerTypeLicensed(Trigger.TriggerType))
                return;

            List<ExclusionPeriod> TriggerExclusions = null;

            // Four lookups run in parallel. The agent task and the server-property task first wait
            // on getWorkflows, and each skips its read when no workflow contains the trigger.
            Task getExclusions = Task.Factory.StartNew(() =>
            {
                TriggerExclusions = GetCompositeExclusions(Trigger.ID, null, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", true, ConstructType.Trigger);
            });

            ConstructCollection WorkFlows = null;
            Task getWorkflows = Task.Factory.StartNew(() =>
            {
                WorkFlows = m_DataManager.GetWorkflowsContainingConstruct(Trigger.ID);
            });

            AgentConstruct TriggeringAgent = null;

            Task getTriggeringAgent = Task.Factory.StartNew(() =>
            {
                // Blocks this pool thread until the workflow list is loaded, since WorkFlows is
                // set by the other task.
                getWorkflows.Wait();
                if (WorkFlows.Count > 0)
                {
                    if (!String.IsNullOrEmpty(TriggeringAgentID))
                    {
                        TriggeringAgent = (AgentConstruct)m_DataManager.GetRecord(TriggeringAgentID, ConstructType.Agent);
                        if (TriggeringAgent != null)
                        {
                            BPAExecutionServerSession Session = m_WCFServer.GetSessionFromAgentID(TriggeringAgentID);
                            // A connected agent's session supplies the UTC offset and DST flag,
                            // which replace the values on the loaded record.
                            if (Session != null) //Then get it from the connected agent
                            {
                                TriggeringAgent.UTCHourOffset = Session.Agent.UTCHourOffset;
                                TriggeringAgent.UTCMinuteOffset = Session.Agent.UTCMinuteOffset;
                                TriggeringAgent.DST = Session.Agent.DST;
                            }
                            else //make a guess
                            {
                                // Without a session, the server's local time zone is used. For
                                // example, a server at UTC+05:30 gives UTCHourOffset 5 and
                                // UTCMinuteOffset 30. An offset of -03:30 gives -3 and -30,
                                // because TimeSpan components share the sign.
                                TimeZoneInfo tzi = TimeZoneInfo.Local;
                                DateTime dt = DateTime.Now;

                                TriggeringAgent.UTCHourOffset = tzi.GetUtcOffset(dt).Hours;
                                TriggeringAgent.UTCMinuteOffset = tzi.GetUtcOffset(dt).Minutes;
                                TriggeringAgent.DST = tzi.IsDaylightSavingTime(dt);
                            }
                        }
                    }
                }
            });
            ServerPropertiesConstruct ServerProperties = null;
            Task getServerProperties = Task.Factory.StartNew(() =>
            {
                getWorkflows.Wait();
                // Server properties are read only when there is at least one workflow to start;
                // otherwise ServerProperties stays null.
                if (WorkFlows.Count > 0)
                    ServerProperties = m_DataManager.GetServerProperties("{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
            });
            // The captured locals are read only after this wait, and every workflow in the loop
            // gets the same trigger, agent, server properties and exclusions.
            Task.WaitAll(getExclusions,getWorkflows,getTriggeringAgent,getServerProperties);
            for (int i = 0; i < WorkFlows.Count; i++)
            {
                WorkFlowConstruct WF = (WorkFlowConstruct)WorkFlows[i];

                List<ExclusionPeriod> WorkFlowExclusions = null;

                // StartWorkflowByTrigger takes an object array, so the position of each entry
                // matters. The false entry and the null workflow exclusions are passed for every
                // workflow.
                object[] Parameters = new object[] { WF, Trigger, TriggerParameters, TriggeringAgentID, false, TriggeringAgent, ServerProperties, TriggerExclusions, WorkFlowExclusions };

                // With multithreading on, each workflow starts on its own task and this method
                // returns without waiting. Otherwise workflows start one after another on this
                // thread, and an exception from one stops the rest.
                if (ENABLE_TRIGGER_MULTITHREADING)
                {
                    Task LaunchTask = Task.Factory.StartNew(() => m_WorkflowManager.StartWorkflowByTrigger(Parameters));
                }
                else
                    m_WorkflowManager.StartWorkflowByTrigger(Parameters);
            }
        }

        private void StopItemsDueToAgentDisconnection(string ConnectionID)
        {
            ArrayList RunningTaskInstances = m_TaskManager.GetRunningTaskInstances();

            if (RunningTaskInstances != null)
            {
                foreach (RunningTaskInstance RTI in RunningTaskInstances)
                {
                }
            }
        }

        /// <summary>
        /// Resolves an ID to concrete agent IDs. An Agent record with an empty SubstitutionID
        /// resolves to itself; one with a substitution resolves recursively to whatever that ID
        /// names, agent or group. An AgentGroup resolves to its AgentIDs. An ID matching neither
        /// gives an empty list. E.g. agent A substituted by group G with members B and C returns
        /// [B, C].
        /// </summary>
        private List<string> MapAgentGroupIDToAgentIDs(string VirtualAgentID)
        {
            List<string> AgentIDs = new List<string>();

            AutomationConstruct ac = null;

            // Agent records are tried first, so an ID found as an agent is never looked up as a
            // group.
            ac = m_DataManager.GetRecord(VirtualAgentID, ConstructType.Agent);

            if (ac == null)
                ac = m_DataManager.GetRecord(VirtualAgentID, ConstructType.AgentGroup);

            if (ac != null)
            {
                switch (ac.Type)
                {
                    case ConstructType.Agent:
                        {
                            AgentConstruct theAgent = (AgentConstruct)ac;
                            if (theAgent.SubstitutionID == String.Empty)
                                AgentIDs.Add(VirtualAgentID);
                            else
                                AgentIDs = MapAgentGroupIDToAgentIDs(theAgent.SubstitutionID);

                            break;
                        }
                    case ConstructType.AgentGroup:
                        {
                            AgentGroupConstruct theAgentGroup = (AgentGroupConstruct)ac;
                            AgentIDs = theAgentGroup.AgentIDs;
                            break;
                        }
                }
            }

            return AgentIDs;
        }

        /// <summary>
        /// Five fixed IDs select an agent ID already recorded on the running item instance: the
        /// triggering agent, the last inline condition agent, the previous execution agent, the
        /// default agent or the variable agent. That ID is then resolved through
        /// MapAgentGroupIDToAgentIDs. RunningItemInstance is dereferenced only for those five IDs.
        /// </summary>
        private List<string> MapVirtualAgentIDToAgentIDs(string VirtualAgentID, RunningWorkFlowItemInstance RunningItemInstance)
        {
            List<string> AgentIDs = new List<string>();

            switch (VirtualAgentID)
            {
                case "{C1E0C335-CF54-42f0-AA90-BB2854E37E8A}":
                    {
                        AgentIDs = MapAgentGroupIDToAgentIDs(RunningItemInstance.TriggeringAgentID);
                        break;
                    }
                case "{2C046FDD-97A9-4a79-B34F-0C7A97E9CE69}":
                    {
                        AgentIDs = MapAgentGroupIDToAgentIDs(RunningItemInstance.LastInlineConditionAgentID);
                        break;
                    }
                case "{AC557F76-ABFF-4860-9ED4-259CC8758C76}":
                    {
                        AgentIDs = MapAgentGroupIDToAgentIDs(RunningItemInstance.PreviousExecutionAgentID);
                        break;
                    }
                case "{CC3AD52F-C1DC-4d24-B6BE-32467159C86C}":
                    {
                        AgentIDs = MapAgentGroupIDToAgentIDs(RunningItemInstance.DefaultAgentID);
                        break;
                    }
                case "{EEF25965-316C-4a47-98F7-8D113F76333D}":
                    {
                        AgentIDs = MapAgentGroupIDToAgentIDs(RunningItemInstance.VariableAgentID);
                        break;
                    }
                default:
                    {
                        // Any other ID is resolved directly as an agent or agent group.
                        AgentIDs = MapAgentGroupIDToAgentIDs(VirtualAgentID);
                        break;
                    }
            }

            return AgentIDs;
        }

        /// <summary>
        /// Returns the session ID of the first resolved agent, in list order, that has an
        /// authenticated session with a matching client version. A version mismatch is logged and
        /// the next member is tried. System agents and the no-match case both return an empty
        /// string and write an Error event-log entry.
        /// </summary>
        private string GetAgentSessionID(string VirtualAgentID)
        {
            StringBuilder sb = new StringBuilder();

            if (InfoManager.IsVirtualAgentASystemAgent(VirtualAgentID))
            {
                sb.AppendFormat("GetAgentSessionID: Returning string.empty because VirtualAgent is a SystemAgent.\r\n");

                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sb.ToString(), EventLogEntryType.Error);

                return string.Empty;
            }
            else
            {
                BPAExecutionServerSession Session = null;

                bool SessionFound = false;

                List<string> AgentIDs = MapAgentGroupIDToAgentIDs(VirtualAgentID);
                foreach (string AgentID in AgentIDs)
                {
                    Session = m_WCFServer.GetSessionFromAgentID(AgentID);
                    if (Session != null)
                    {
                        SessionFound = m_WCFServer.IsSessionAuthenticated(Session.SessionID);

                        if (SessionFound)
                        {
                            // Only an exact string match counts; a client reporting any other
                            // version string is logged and skipped, and the scan continues.
                            if (Session.ClientVersion == "22.1.0.64")
                                return Session.SessionID;
                            else
                            {
                                StringBuilder temp = new StringBuilder();
                                temp.AppendFormat("Agent '{0}' flagged as offline due to Agent version mismatch\r\n", Session.Agent.Name);
                                temp.AppendFormat("Server: {0}\r\n", "22.1.0.64");
                                temp.AppendFormat("Agent: {0}\r\n", Session.ClientVersion);

                                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, temp.ToString(), EventLogEntryType.Error);
                            }
                        }
                    }
                }

                // Reached when the list is empty, no member has an authenticated session, or every
                // authenticated member had a version mismatch.
                sb.AppendFormat("GetAgentSessionID: Returning string.empty due to unknown reason.\r\n");
                sb.AppendFormat("VirtualAgentID: {0}\r\n", VirtualAgentID);

                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sb.ToString(), EventLogEntryType.Error);

                return string.Empty;
            }
        }



        /// <summary>
        /// Runs the same member scan as GetAgentSessionID but returns a flag. System agents count
        /// as online without any session check, and an ID that resolves to no agents is offline.
        /// </summary>
        private bool IsAgentOnline(string VirtualAgentID)
        {
            if (InfoManager.IsVirtualAgentASystemAgent(VirtualAgentID))
                return true;

            BPAExecutionServerSession Session = null;

            bool SessionFound = false;

            List<string> AgentIDs = MapAgentGroupIDToAgentIDs(VirtualAgentID);
            foreach (string AgentID in AgentIDs)
            {
                Session = m_WCFServer.GetSessionFromAgentID(AgentID);
                if (Session != null)
                {
                    SessionFound = m_WCFServer.IsSessionAuthenticated(Session.SessionID);

                    if (SessionFound)
                    {
                        // One authenticated member with a matching version is enough for true;
                        // mismatches are logged without the agent name and the loop moves on.
                        if (Session.ClientVersion == "22.1.0.64")
                            return true;
                        else
                        {
                            StringBuilder temp = new StringBuilder();
                            temp.AppendLine("Agent flagged as offline due to Agent version mismatch");
                            temp.AppendFormat("Server: {0}\r\n", "22.1.0.64");
                            temp.AppendFormat("Agent: {0}\r\n", Session.ClientVersion);

                            StringManager.GuardedWriteToEventLog(m_EventLogSourceName, temp.ToString(), EventLogEntryType.Error);
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The initial true is always replaced by the data manager's answer.
        /// </summary>
        private bool IsAgentEnabled(string VirtualAgentID)
        {
            bool Enabled = true;

            Enabled = m_DataManager.IsConstructEnabled(VirtualAgentID);

            return Enabled;
        }

        /// <summary>
        /// True only when an AgentGroup record exists for the ID and has no members; an ID with no
        /// such record gives false.
        /// </summary>
        private bool IsAgentGroupEmpty(string VirtualAgentID)
        {
            bool IsEmpty = false;

            AgentGroupConstruct Agent = (AgentGroupConstruct)m_DataManager.GetRecord(VirtualAgentID, ConstructType.AgentGroup);

            if (Agent != null)
                if (Agent.AgentIDs.Count == 0)
                    IsEmpty = true;

            return IsEmpty;
        }

        /// <summary>
        /// Existence check only: the Agent record is fetched, and the result is whether it was
        /// found.
        /// </summary>
        private bool IsVirtualAgentAnAgent(string VirtualAgentID)
        {
            bool IsAnAgent = false;

            AutomationConstruct Agent = m_DataManager.GetRecord(VirtualAgentID, ConstructType.Agent);

            if (Agent != null)
                IsAnAgent = true;

            return IsAnAgent;
        }

        /// <summary>
        /// Same existence check as IsVirtualAgentAnAgent, using the AgentGroup record type.
        /// </summary>
        private bool IsVirtualAgentAnAgentGroup(string VirtualAgentID)
        {
            bool IsAnAgentGroup = false;

            AutomationConstruct AgentGroup = m_DataManager.GetRecord(VirtualAgentID, ConstructType.AgentGroup);

            if (AgentGroup != null)
                IsAnAgentGroup = true;

            return IsAnAgentGroup;
        }

        /// <summary>
        /// Starts from true and returns false only when it finds an enabled agent. An agent ID
        /// returns the inverse of its Enabled flag. A group returns false as soon as one member has
        /// a record and is enabled, and members without a record are skipped. An empty group, a
        /// group whose members are all missing or disabled, and an unknown ID all return true.
        /// </summary>
        private bool AreAllAgentGroupAgentsDisabled(string VirtualAgentID)
        {
            bool IsEmpty = true;

            AutomationConstruct ac = null;

            ac = m_DataManager.GetRecord(VirtualAgentID, ConstructType.Agent);

            if (ac == null)
                ac = m_DataManager.GetRecord(VirtualAgentID, ConstructType.AgentGroup);

            if (ac != null)
            {
                switch (ac.Type)
                {
                    case ConstructType.Agent:
                        {
                            IsEmpty = !ac.Enabled;
                            break;
                        }
                    case ConstructType.AgentGroup:
                        {
                            AgentGroupConstruct theAgentGroup = (AgentGroupConstruct)ac;
                            foreach (string AgentID in theAgentGroup.AgentIDs)
                            {
                                AgentConstruct theAgent = (AgentConstruct)m_DataManager.GetRecord(AgentID, ConstructType.Agent);
                                if (theAgent != null)
                                {
                                    if (theAgent.Enabled)
                                    {
                                        IsEmpty = false;
                                        // This break leaves only the foreach; the break after the
                                        // loop then leaves the case.
                                        break;
                                    }
                                }
                            }

                            break;
                        }
                }
            }

            return IsEmpty;
        }


        /// <summary>
        /// Picks the first agent returned by GetAllConstructInfos, so which agent counts as default
        /// depends on that method's ordering. With no agents, or a null collection, the result is
        /// an empty string.
        /// </summary>
        private string GetDefaultAgentID()
        {
            string DefaultAgentID = String.Empty;

            ConstructCollection theAgentConstructs = m_DataManager.GetAllConstructInfos(ConstructType.Agent);
            if (theAgentConstructs != null && theAgentConstructs.Count > 0)
            {             
                AutomationConstruct theAgent = theAgentConstructs[0];
                DefaultAgentID = theAgent.ID;
            }

            return DefaultAgentID;
        }
        /// <summary>
        /// Looks the ID up as an agent first, then as an agent group; an ID matching neither
        /// returns an empty string.
        /// </summary>
        private string GetAgentName(string VirtualAgentID)
        {
            string ConstructName = String.Empty;

            AutomationConstruct AgentConstruct = null;

            AgentConstruct = m_DataManager.GetRecord(VirtualAgentID, ConstructType.Agent);

            if (AgentConstruct == null)
                AgentConstruct = m_DataManager.GetRecord(VirtualAgentID, ConstructType.AgentGroup);

            if (AgentConstruct != null)
                ConstructName = AgentConstruct.Name;

            return ConstructName;
        }

        /// <summary>
        /// Reads the old name before overwriting it so the log entry can record both names; the
        /// record is saved before the rename is logged.
        /// </summary>
        private void RenameAgent(string AgentID, string NewAgentName, string CurrentUserID, string ConnectionID)
        {
            AgentConstruct Agent = (AgentConstruct)m_DataManager.GetRecord(AgentID, ConstructType.Agent);
            string OldAgentName = Agent.Name;

            Agent.Name = NewAgentName;
            m_DataManager.UpdateRecord(Agent, CurrentUserID);

            m_LoggingManager.LogRenameEvent(Agent, OldAgentName, CurrentUserID, ConnectionID);
        }

        /// <summary>
        /// Always replaces AgentID with a fresh GUID string, so the caller sees the new ID even
        /// when AgentIDExists is returned. The name is passed through FindGloballyUniqueName, and
        /// IDWhenLastConnected starts equal to the new ID.
        /// </summary>
        private AgentCreationResult CreateAgentEntry(string AgentName, ref string AgentID, ClientType theAgentType, UserConstruct CurrentUser, string ConnectionID)
        {
            AgentID = Guid.NewGuid().ToString();

            AgentConstruct NewAgent = new AgentConstruct();
            NewAgent.ID = AgentID;
            NewAgent.Name = FindGloballyUniqueName(AgentName, ConstructType.Agent);
            NewAgent.IDWhenLastConnected = AgentID;
            // Only Agent and VirtualDesktopAutomationTask set a type and a parent ID; any other
            // client type leaves both at the construct's defaults.
            switch (theAgentType)
            {
                case ClientType.Agent:
                    NewAgent.AgentType = AgentType.Normal;
                    NewAgent.ParentID = "{A5B6AF52-5DAC-45a0-8B26-602E3E3BBC59}";
                    break;
                case ClientType.VirtualDesktopAutomationTask:
                    NewAgent.AgentType = AgentType.VDI;
                    NewAgent.ParentID = "{84334DCF-3643-4988-83CA-79019097AA7D}";
                    break;
            }

            if (CurrentUser != null)
                NewAgent.CreatedBy = CurrentUser.ID;
            else
                NewAgent.CreatedBy = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}"; //default if not specified as we are guaranteed currentuserid at WCF interfact

            // We need to make sure that we don't try to create an agent with a GUID already in use by another agent
            // (Predominant scenario is if the agent's data directory was deleted/reset, the agent would attempt to create 
            // a new agent with the same GUID.  The following code prevents the agent from being "blue screened" and forces
            // the agent to generate a new ID and connect using it)
            try
            {
                // A ConstraintException is reported as AgentIDExists, with no log entry and no
                // default-agent update; any other exception propagates.
                m_DataManager.CreateRecord(NewAgent);
            }
            catch (System.Data.ConstraintException)
            {
                return AgentCreationResult.AgentIDExists;
            }
            

            m_LoggingManager.LogAddEvent(NewAgent, CurrentUser, ConnectionID);

            // After a successful create, the first workflow-properties record under the fixed
            // parent ID gets this agent as its default. This happens only when that record has no
            // default yet, so an existing default is left alone.
            ConstructCollection Workflows = m_DataManager.GetConstructsByParentID(ConstructType.WorkflowProperties, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
                if ((Workflows != null) && (Workflows.Count > 0))
                {
                    WorkflowPropertiesConstruct Workflow = (WorkflowPropertiesConstruct)Workflows[0];
                    if (String.IsNullOrEmpty(Workflow.DefaultAgentID))
                    {
                        Workflow.DefaultAgentID = AgentID;
                        m_DataManager.UpdateRecord(Workflow, NewAgent.CreatedBy);
                    }
                }
            return AgentCreationResult.Success;
        }

        /// <summary>
        /// A trigger counts as a triggering condition only when Wait is set and Timeout is exactly
        /// 0; null returns false.
        /// </summary>
        private bool IsTriggerATriggeringCondition(TriggerConstruct TriggerToCheck)
        {
            if (TriggerToCheck != null)
                if (TriggerToCheck.Wait && TriggerToCheck.Timeout == 0)
                    return true;

            return false;
        }

        /// <summary>
        /// Splits each entry at its first '=' into a name and a value; e.g. "Path=C:\a=b" gives
        /// name "Path" and value "C:\a=b". An entry with no '=' makes Substring throw; the catch
        /// swallows it and the entry is skipped. An entry starting with '=' is also skipped. A
        /// repeated name makes Dictionary.Add throw ArgumentException, since Add is outside the
        /// try.
        /// </summary>
        private Dictionary<string, string> TriggerParamStringToDictionary(string[] TriggerParameters)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            foreach (string param in TriggerParameters)
            {
                string paramName = string.Empty;
                string paramValue = string.Empty;

                try
                {
                    int equalsIndex = param.IndexOf('=');
                    paramName = param.Substring(0, equalsIndex);
                    // The length covers everything after the '=', so "a=" gives an empty value
                    // that is still added under name "a".
                    paramValue = param.Substring(equalsIndex + 1, param.Length - equalsIndex - 1);
                }
                catch (Exception)
                {

                }

                if (!String.IsNullOrEmpty(paramName))
                {
                    dict.Add(paramName, paramValue);

                }
            }
            return dict;
        }
    }
}
