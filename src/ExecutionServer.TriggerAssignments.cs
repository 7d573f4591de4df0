using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using BelveNex.BPAServer.Migration.v11;
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.Triggers;
using BelveNex.Constructs.v11;
using BelveNex.Communications.Server;
using BelveNex.Communications.CredentialBroker;
using BelveNex.Messages.WCF;
using BelveNex.Utilities.v11;
using BelveNex.Utilities.Database;
using BelveNex.Licensing;
using BelveNex.Constructs.v11.Licensing;


namespace BelveNex.BPAServer.Execution {
    /// <summary>
    /// Workflow server definition
    /// </summary>
    public partial class ExecutionServer : ServerBase, IBPAExecutionServer, IExecutionServer
    {

        /// <summary>
        /// Update all of the worklflows and set the default server triggers to true.
        /// This only when the server starts the first time after compliancing.
        /// </summary>
        private void SetSystemTriggersForAllWorkFlows() {

            // WorkFlows is written by the task and read only after WaitAll below, so the captured
            // variable is not read before it is set.
            ConstructCollection WorkFlows = null;
            Task WorkflowLookupTask = Task.Factory.StartNew(() => {
                WorkFlows = m_DataManager.GetAllWorkflows(false);
            }, TaskCreationOptions.PreferFairness);


            //This list will act as a lookup table to all triggers
            Dictionary<string, TriggerConstruct> TriggerIdToTrigger = new Dictionary<string, TriggerConstruct>();
            // The dictionary is filled only by this task and read after WaitAll, so no lock is
            // needed. A duplicate trigger ID makes Add throw, and WaitAll then surfaces it as an
            // AggregateException.
            Task TriggerLoading = Task.Factory.StartNew(() => {

                ConstructCollection AllTriggers = m_DataManager.GetAllConstructs(ConstructType.Trigger);

                for (int x = 0; x < AllTriggers.Count; x++) {

                    TriggerConstruct thisTrigger = (TriggerConstruct)AllTriggers[x];
                    TriggerIdToTrigger.Add(thisTrigger.ID, thisTrigger);
                }
            }, TaskCreationOptions.PreferFairness);

            //Wait for both tasks to complete, as they can run in parallel
            Task.WaitAll(WorkflowLookupTask, TriggerLoading);

            // A null collection means no workflows are updated.
            if (WorkFlows != null) {

                for (int i = 0; i < WorkFlows.Count; i++) {


                    WorkFlowConstruct thisWorkFlow = (WorkFlowConstruct)WorkFlows[i];
                    // The same trigger lookup is shared by every workflow, so triggers are loaded
                    // only once.
                    SetSystemTriggersForWorkFlow(thisWorkFlow, TriggerIdToTrigger);

                }
            }
        }

        /// <summary>
        /// Notify all of the authenticated agents of license changes.
        /// </summary>
        private void NotifyAgentsOfLicenseChanges(LicenseKeyInfo theLicenseKeyInfo) {

            // Only sessions of agent clients are considered.
            List<BPAExecutionServerSession> Sessions = m_WCFServer.GetSessionsFromClientType(ClientType.Agent);

            foreach (BPAExecutionServerSession thisSession in Sessions) {

                if (thisSession != null) {

                    // Unauthenticated sessions get no license information.
                    if (m_WCFServer.IsSessionAuthenticated(thisSession.SessionID)) {

                        NotifyOfLicenseChangedRequestMessage request = new NotifyOfLicenseChangedRequestMessage();
                        request.ConnectionID = thisSession.SessionID;
                        request.LicenseKeyInfo = theLicenseKeyInfo;

                        // A failed send to one agent is ignored, so the remaining agents are still
                        // notified.
                        try {
                            m_WCFServer.NotifyOfLicenseChangedRequestAsync(request, thisSession);
                        }catch(Exception) { }
                        
                    }
                }
            }
        }

        /// <summary>
        /// Using the supplied connection, this routine scans the current workflow
        /// to determine new trigger assignments for the BPA Agents.
        /// </summary>
        /// <param name="ChangedWorkFlow">Supply a workflow that has has its triggers modified.</param>
        private void NotifyAgentsOfTriggerChanges(WorkFlowConstruct ChangedWorkFlow) {


            //This is a list of the agent connections and messages we need to send to them.
            //We are using a list of tuples here as we will notify everyone AFTER we have finnished checking against the parent workflow
            List<Tuple<BPAExecutionServerSession, UpdateTriggerOnAgentRequestMessage>> AgentsNeedingNotification = new List<Tuple<BPAExecutionServerSession, UpdateTriggerOnAgentRequestMessage>>();
            // The workflow properties are fetched at most once per call and shared by every
            // default-agent trigger in this workflow.
            WorkflowPropertiesConstruct TheContainerWorkflowProperties = null;

            //Get the trigger ids that need to be assigned to agents via this workflow
            ChangedWorkFlow.ParseWorkflow();
            // ParseWorkflow runs first so that GetParentlessTriggers works on the current workflow
            // content.
            foreach (WorkFlowTriggerConstruct thisParentlessTrigger in ChangedWorkFlow.GetParentlessTriggers()) {

                // Schedule triggers never go to agents.
                if (thisParentlessTrigger != null && thisParentlessTrigger.TriggerType != TriggerType.Schedule) {

                    //Now get the actual trigger instance from the database, if its there
                    TriggerConstruct ActualTriggerInScope = (TriggerConstruct)m_DataManager.GetRecord(thisParentlessTrigger.ConstructID, ConstructType.Trigger);
                    // A record that is missing or marked Empty is skipped, and no agent is told
                    // about it.
                    if (ActualTriggerInScope != null && ActualTriggerInScope.Empty == false) {

                        // Only waiting triggers with a zero timeout are pushed to agents. Other
                        // triggers are left out of the assignment table.
                        if (ActualTriggerInScope.Wait && ActualTriggerInScope.Timeout == 0) {

                            TriggerRefreshing.UpdateTrigger(ActualTriggerInScope);

                            List<string> AgentsToSend = new List<string>();
                            string AgentID = thisParentlessTrigger.AgentID;


                            //Determine which agents need further inspection, if the parentless triggers belongs to one of the system agents, we must check further in the workflow props
                            Dictionary<string, AgentConstruct> Agents = new Dictionary<string, AgentConstruct>();

                            // All agents are reloaded for each qualifying trigger. This lets a
                            // plain agent ID be checked for the BPA_Agent type.
                            ConstructCollection AllAgents = m_DataManager.GetAllConstructs(ConstructType.Agent);
                            if (AllAgents != null) {
                                for (int x = 0; x < AllAgents.Count; x++) {

                                    AgentConstruct thisAgent = (AgentConstruct)AllAgents[x];
                                    Agents.Add(thisAgent.ID, thisAgent);
                                }
                            }

                            // System agents are virtual. Only the workflow agent maps to a real
                            // agent, through the workflow's default agent. The others run on the
                            // server and send nothing.
                            if (InfoManager.IsVirtualAgentASystemAgent(AgentID)) {
                                switch (AgentID) {

                                    //------WORKFLOW GETS DEFAULT AGENTS FROM THE WORKFLOW PROPERTIES----
                                    case WorkFlowAgentConstruct._ID:
                                        if (TheContainerWorkflowProperties == null)
                                            TheContainerWorkflowProperties = GetCompositeWorkflowProperties(ChangedWorkFlow.ID, WorkflowPropertiesConstruct._ID, null);

                                        if (TheContainerWorkflowProperties != null) {
                                            AgentConstruct ThisAgent = null;
                                            Agents.TryGetValue(TheContainerWorkflowProperties.DefaultAgentID, out ThisAgent);

                                            // The default agent is used only if it exists and is a
                                            // BPA_Agent.
                                            if (ThisAgent != null && ThisAgent.AgentType == AgentType.BPA_Agent) {
                                                AgentsToSend.Add(TheContainerWorkflowProperties.DefaultAgentID);
                                            }
                                        }
                                        //RecalculateAgentsTriggerAssignments
                                        // The table is refilled under its lock rather than
                                        // replaced, so every thread keeps locking the same object.
                                        Dictionary<string, Dictionary<string, TriggerConstruct>> RecalculatedAssignments = DetermineAgentTriggerAssignment(null);
                                        lock (m_AgentTriggerAssignments) {
                                            m_AgentTriggerAssignments.Clear();
                                            foreach (KeyValuePair<string, Dictionary<string, TriggerConstruct>> thisAssignment in RecalculatedAssignments)
                                                m_AgentTriggerAssignments.Add(thisAssignment.Key, thisAssignment.Value);
                                        }
                                        break;

                                    //------TEMP IS LOCAL TO BPA SERVER, SO NOTHING NEEDS TO GO TO AGENTS-----
                                    //---MOVE FILES IS LOCAL TO BPA SERVER, SO NOTHING NEEDS TO GO TO AGENTS-----
                                    //---LOGIN/LOGOFF IS LOCAL TO BPA SERVER, SO NOTHING NEEDS TO GO TO AGENTS-----
                                    case TempBuiltInScriptAgentConstruct._ID:
                                    case BPAMoveFilesAgentConstruct._ID:
                                    case BPALogInOutAgentConstruct._ID:
                                    case BPASelfProcessFileShrinkAgentConstruct._ID:
                                        break;
                                }

                            } else {

                                // A non-system ID may name either a single agent or an agent
                                // group.
                                AutomationConstruct agentOrGroup = m_DataManager.GetRecord(AgentID);
                                if (agentOrGroup != null) {

                                    switch (agentOrGroup.Type) {

                                        case ConstructType.Agent:

                                            // A single agent replaces the list, so at most one ID
                                            // is sent.
                                            AgentsToSend = new List<string>();

                                            AgentConstruct ThisAgent = null;
                                            Agents.TryGetValue(agentOrGroup.ID, out ThisAgent);

                                            if (ThisAgent != null && ThisAgent.AgentType == AgentType.BPA_Agent) {
                                                AgentsToSend.Add(agentOrGroup.ID);
                                            }

                                            break;

                                        case ConstructType.AgentGroup:

                                            AgentGroupConstruct theGroup = (AgentGroupConstruct)agentOrGroup;

                                            // Group members that are missing or are not BPA_Agent
                                            // are skipped. A group with no qualifying members
                                            // sends nothing.
                                            foreach (string thisID in theGroup.AgentIDs) {

                                                AgentConstruct ThisAgentInGroup = null;
                                                Agents.TryGetValue(thisID, out ThisAgentInGroup);

                                                if (ThisAgentInGroup != null && ThisAgentInGroup.AgentType == AgentType.BPA_Agent) {
                                                    AgentsToSend.Add(thisID);
                                                }
                                            }

                                            break;
                                    }
                                }
                            }

                            //Now notify those that need notifying
                            foreach (string thisAgentID in AgentsToSend) {

                                //Update the Trigger Assignments Lookup Table:
                                string thisAgentIDLowered = thisAgentID.ToLower();
                                Dictionary<string, TriggerConstruct> TriggersForThisAgent = null;

                                lock (m_AgentTriggerAssignments) {

                                    if (!m_AgentTriggerAssignments.ContainsKey(thisAgentIDLowered)) {
                                        TriggersForThisAgent = new Dictionary<string, TriggerConstruct>();
                                        m_AgentTriggerAssignments.Add(thisAgentIDLowered, TriggersForThisAgent);
                                    }

                                    TriggersForThisAgent = m_AgentTriggerAssignments[thisAgentIDLowered];
                                    // The entry is removed before it is added again, so the
                                    // freshly read trigger replaces any older copy. Dictionary.Add
                                    // would throw on a duplicate key.
                                    if (TriggersForThisAgent.ContainsKey(ActualTriggerInScope.ID))
                                        TriggersForThisAgent.Remove(ActualTriggerInScope.ID);

                                    TriggersForThisAgent.Add(ActualTriggerInScope.ID, ActualTriggerInScope);

                                    //If this workflow is not enabled, remove the trigger that may exist in the agent's list
                                    if (!ChangedWorkFlow.Enabled || !ActualTriggerInScope.Enabled || !thisParentlessTrigger.Enabled) {
                                        TriggersForThisAgent.Remove(ActualTriggerInScope.ID);
                                    }
                                    m_AgentTriggerAssignments[thisAgentIDLowered] = TriggersForThisAgent;
                                }
                                TriggersForThisAgent = null;

                                //Get the agent if possible
                                BPAExecutionServerSession session = m_WCFServer.GetSessionFromAgentID(thisAgentID);
                                // The table above is updated even for agents that are offline or
                                // unauthenticated. Only authenticated sessions get a message now.
                                if (session != null && m_WCFServer.IsSessionAuthenticated(session.SessionID)) {

                                    //The evaluation of expressions is done here, because there could be more that one trigger to evaluate for each agent. There are several cases where a single parentless trigger applies to more than one client agent. The evaluation is done several times over, and we don't want to incur that penalty, so we will just do it once here for each agent that we need to modifiy
                                    TriggerConstruct TriggerToSend = ActualTriggerInScope;
                                    // This evaluates once per agent entry. The result can be a new
                                    // copy or, when no property holds a '%', the stored trigger
                                    // itself.
                                    TriggerToSend = EvaluateTriggerExpressions(ActualTriggerInScope);

                                    UpdateTriggerOnAgentRequestMessage request = new UpdateTriggerOnAgentRequestMessage();
                                    request.Trigger = TriggerToSend;
                                    request.ConnectionID = session.SessionID;

                                    // Messages are only collected here. They are sent after every
                                    // parentless trigger has been processed.
                                    Tuple<BPAExecutionServerSession, UpdateTriggerOnAgentRequestMessage> thisNotficationPair = new Tuple<BPAExecutionServerSession, UpdateTriggerOnAgentRequestMessage>(session, request);
                                    AgentsNeedingNotification.Add(thisNotficationPair);
                                }
                            }
                        }
                    }
                }
            }

            //Now go through the agents that need notification and send the required trigger data
            for (int i = 0; i < AgentsNeedingNotification.Count; i++) {

                Tuple<BPAExecutionServerSession, UpdateTriggerOnAgentRequestMessage> thisPair = AgentsNeedingNotification[i];
                BPAExecutionServerSession Session = thisPair.Item1;
                UpdateTriggerOnAgentRequestMessage request = thisPair.Item2;

                try {
                    m_WCFServer.UpdateTriggerOnAgentRequestAsync(request, Session);
                } catch (Exception e) {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Finds the triggers that need to be activated on specific agents
        /// </summary>
        /// <param name="ConnectedAgentID">To enhance performance the calling routine can specify the agent, or enter null for evaluation of all agents</param>
        /// <returns></returns>
        private Dictionary<string, Dictionary<string, TriggerConstruct>> DetermineAgentTriggerAssignment(string ConnectedAgentID) {

            //This is a lookup table of which triggers belong to which agents
            Dictionary<string, Dictionary<string, TriggerConstruct>> AgentTriggerAssignments = new Dictionary<string, Dictionary<string, TriggerConstruct>>();

            //This list will act as a lookup table to all triggers
            Dictionary<string, TriggerConstruct> TriggerIdToTrigger = new Dictionary<string, TriggerConstruct>();

            // Triggers are indexed by ID for lookup per workflow node. A duplicate ID makes Add
            // throw.
            ConstructCollection AllTriggers = m_DataManager.GetAllConstructs(ConstructType.Trigger);
            if (AllTriggers != null) {
                for (int x = 0; x < AllTriggers.Count; x++) {

                    TriggerConstruct thisTrigger = (TriggerConstruct)AllTriggers[x];
                    TriggerIdToTrigger.Add(thisTrigger.ID, thisTrigger);
                }
            }

            //Sillies...... preload all agents and create a lookup dictionary:
            Dictionary<string, AgentConstruct> Agents = new Dictionary<string, AgentConstruct>();
            ConstructCollection AllAgents = m_DataManager.GetAllConstructs(ConstructType.Agent);
            if (AllAgents != null) {
                for (int x = 0; x < AllAgents.Count; x++) {

                    AgentConstruct thisAgent = (AgentConstruct)AllAgents[x];
                    Agents.Add(thisAgent.ID, thisAgent);
                }
            }

            //Sillies...... preload all groups and create a lookup dictionary:
            Dictionary<string, AgentGroupConstruct> AgentGroupLookup = new Dictionary<string, AgentGroupConstruct>();
            ConstructCollection AllAgentGroups = m_DataManager.GetAllConstructs(ConstructType.AgentGroup);
            if (AllAgentGroups != null) {
                for (int x = 0; x < AllAgentGroups.Count; x++) {

                    AgentGroupConstruct thisAgentGroup = (AgentGroupConstruct)AllAgentGroups[x];
                    AgentGroupLookup.Add(thisAgentGroup.ID, thisAgentGroup);
                }
            }

            //Go through all workflows, gathering parentless triggers that are not a schedule and associated to
            //an agent.  When we find them, stdore them in a lookup table by agent id.
            ConstructCollection DBVersionWorkflows = m_DataManager.GetAllWorkflows(false);
            if (DBVersionWorkflows != null) {
                for (int j = 0; j < DBVersionWorkflows.Count; j++) {

                    WorkFlowConstruct thisWorkFlow = (WorkFlowConstruct)DBVersionWorkflows[j];
                    if (thisWorkFlow != null) {

                        //Ignore empty workflows
                        if (thisWorkFlow.Triggers != null && thisWorkFlow.Enabled) {

                            //Get the trigger ids that need to be assigned to agents via this workflow
                            WorkflowPropertiesConstruct UpdatedWorkflowProperties = null;

                            thisWorkFlow.ParseWorkflow();

                            foreach (WorkFlowTriggerConstruct thisParentlessTrigger in thisWorkFlow.GetParentlessTriggers()) {

                                // This uses the same filter as NotifyAgentsOfTriggerChanges, plus
                                // the node's Enabled flag. Disabled nodes never enter the table.
                                if (thisParentlessTrigger != null && thisParentlessTrigger.TriggerType != TriggerType.Schedule && thisParentlessTrigger.Enabled) {

                                    //Now get the actual trigger instance from the database, if its there
                                    TriggerConstruct ActualTriggerInScope = null;
                                    TriggerIdToTrigger.TryGetValue(thisParentlessTrigger.ConstructID, out ActualTriggerInScope);

                                    // The trigger must exist, be non-empty, wait with a zero
                                    // timeout and be enabled.
                                    if (ActualTriggerInScope != null && ActualTriggerInScope.Empty == false && ActualTriggerInScope.Wait && ActualTriggerInScope.Timeout == 0 && ActualTriggerInScope.Enabled) {

                                        List<string> AgentsToSend = new List<string>();
                                        string AgentID = thisParentlessTrigger.AgentID;

                                        if (InfoManager.IsVirtualAgentASystemAgent(AgentID)) {
                                            switch (AgentID) {

                                                //------WORKFLOW GETS DEFAULT AGENTS FROM THE WORKFLOW PROPERTIES----
                                                case WorkFlowAgentConstruct._ID:
                                                    // Properties are loaded lazily, once per workflow,
                                                    // and reset for each workflow.
                                                    if (UpdatedWorkflowProperties == null)
                                                        UpdatedWorkflowProperties = GetCompositeWorkflowProperties(thisWorkFlow.ID, WorkflowPropertiesConstruct._ID, null);

                                                    if (UpdatedWorkflowProperties != null) {
                                                        AgentConstruct ThisAgent = null;
                                                        Agents.TryGetValue(UpdatedWorkflowProperties.DefaultAgentID, out ThisAgent);
                                                        if (ThisAgent != null && ThisAgent.AgentType == AgentType.BPA_Agent) {
                                                            AgentsToSend.Add(UpdatedWorkflowProperties.DefaultAgentID);
                                                        }
                                                    }
                                                    break;

                                                //------TEMP IS LOCAL TO BPA SERVER, SO NOTHING NEEDS TO GO TO AGENTS-----
                                                //---MOVE FILES IS LOCAL TO BPA SERVER, SO NOTHING NEEDS TO GO TO AGENTS-----
                                                //---LOGIN/LOGOFF IS LOCAL TO BPA SERVER, SO NOTHING NEEDS TO GO TO AGENTS-----
                                                case TempBuiltInScriptAgentConstruct._ID:
                                                case BPAMoveFilesAgentConstruct._ID:
                                                case BPALogInOutAgentConstruct._ID:
                                                case BPASelfProcessFileShrinkAgentConstruct._ID:
                                                    break;
                                            }

                                        } else {

                                            // Lookups here use the preloaded dictionaries instead
                                            // of a database read per trigger.
                                            AutomationConstruct agentOrGroup = null;
                                            AgentConstruct ac = null;
                                            Agents.TryGetValue(thisParentlessTrigger.AgentID, out ac);

                                            AgentGroupConstruct agc = null;
                                            AgentGroupLookup.TryGetValue(thisParentlessTrigger.AgentID, out agc);

                                            // If an ID is found both as an agent and as a group,
                                            // the group wins, because its assignment comes second.
                                            if (ac != null)
                                                agentOrGroup = ac;

                                            if (agc != null)
                                                agentOrGroup = agc;

                                            if (agentOrGroup != null) {

                                                switch (agentOrGroup.Type) {
                                                    case ConstructType.Agent:

                                                        // The list is replaced, so at most one agent ID goes
                                                        // on for a single-agent assignment.
                                                        AgentsToSend = new List<string>();

                                                        AgentConstruct ThisAgent = null;
                                                        Agents.TryGetValue(agentOrGroup.ID, out ThisAgent);

                                                        if (ThisAgent != null && ThisAgent.AgentType == AgentType.BPA_Agent) {
                                                            AgentsToSend.Add(agentOrGroup.ID);
                                                        }

                                                        break;

                                                    case ConstructType.AgentGroup:

                                                        AgentGroupConstruct theGroup = (AgentGroupConstruct)agentOrGroup;

                                                        foreach (string thisID in theGroup.AgentIDs) {

                                                            AgentConstruct ThisAgentInGroup = null;
                                                            Agents.TryGetValue(thisID, out ThisAgentInGroup);

                                                            if (ThisAgentInGroup != null && ThisAgentInGroup.AgentType == AgentType.BPA_Agent) {
                                                                AgentsToSend.Add(thisID);
                                                            }
                                                        }
                                                        break;
                                                }
                                            }
                                        }
                                        foreach (string thisAgentID in AgentsToSend) {

                                            string theConnectedAgentIDLower = thisAgentID.ToLower();

                                            // A null or empty ConnectedAgentID keeps every agent.
                                            // Otherwise only an exact match with the lowered ID is
                                            // kept, so a caller must pass the agent ID in lower
                                            // case for it to match.
                                            if (string.IsNullOrEmpty(ConnectedAgentID) || theConnectedAgentIDLower == ConnectedAgentID) {

                                                Dictionary<string, TriggerConstruct> TriggersForThisAgent = null;
                                                if (!AgentTriggerAssignments.ContainsKey(theConnectedAgentIDLower)) {
                                                    TriggersForThisAgent = new Dictionary<string, TriggerConstruct>();
                                                    AgentTriggerAssignments.Add(theConnectedAgentIDLower, TriggersForThisAgent);
                                                }
                                                TriggersForThisAgent = AgentTriggerAssignments[theConnectedAgentIDLower];
                                                // Only the first occurrence is kept, so a trigger
                                                // reached through several workflows or groups
                                                // appears once per agent.
                                                if (!TriggersForThisAgent.ContainsKey(ActualTriggerInScope.ID))
                                                    TriggersForThisAgent.Add(ActualTriggerInScope.ID, ActualTriggerInScope);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The result maps each lower-cased agent ID to that agent's triggers, keyed by trigger
            // ID. Agents with no qualifying triggers have no entry.
            return AgentTriggerAssignments;
        }

        /// <summary>
        /// Iterate, the list of trigger assignments and send notifications to agents that need them
        /// </summary>
        private void SendAgentsTriggerAssignments() {

            //This is a list of the agent connections and messages we need to send to them.
            //We are using a list of tuples here as we will notify everyone AFTER we have finnished checking against the parent workflow
            List<Tuple<BPAExecutionServerSession, UpdateTriggerOnAgentRequestMessage>> AgentsNeedingNotification = new List<Tuple<BPAExecutionServerSession, UpdateTriggerOnAgentRequestMessage>>();
            Dictionary<string, Dictionary<string, TriggerConstruct>> TriggersToSendToAgents = null;

            // The lock covers building the messages only. Sending happens after it is released, so
            // slow sends do not hold the lock.
            lock (m_AgentTriggerAssignments) {

                TriggersToSendToAgents = m_AgentTriggerAssignments;

                //This is a lookup table of which triggers belong to which agents
                //Each agent
                foreach (string AgentID in TriggersToSendToAgents.Keys) {

                    //Find the agent in question.
                    BPAExecutionServerSession UpdatedAgentSession = m_WCFServer.GetSessionFromAgentID(AgentID);
                    // Agents without an authenticated session are skipped. Their assignments stay
                    // in the table.
                    if (UpdatedAgentSession != null && m_WCFServer.IsSessionAuthenticated(UpdatedAgentSession.SessionID)) {

                        UpdateTriggerOnAgentRequestMessage request = new UpdateTriggerOnAgentRequestMessage();
                        request.ConnectionID = UpdatedAgentSession.SessionID;
                        Tuple<BPAExecutionServerSession, UpdateTriggerOnAgentRequestMessage> thisNotficationPair = new Tuple<BPAExecutionServerSession, UpdateTriggerOnAgentRequestMessage>(UpdatedAgentSession, request);
                        AgentsNeedingNotification.Add(thisNotficationPair);

                        //The evaluation of expressions is done here, because there could be more that one trigger to evaluate for each agent. There are several cases where 
                        //a single parentless trigger applies to more than one client agent. The evaluation is done several times over, and we don't want to incur that 
                        //penalty, so we will just do it once here for each agent that we need to modifiy
                        Dictionary<string, TriggerConstruct> theTriggers = TriggersToSendToAgents[AgentID];

                        //Now get the actual trigger instance from the database and push the trigger to the client agent
                        foreach (TriggerConstruct tc in theTriggers.Values) {
                            TriggerConstruct newTriggerToAdd = tc;

                            newTriggerToAdd = EvaluateTriggerExpressions(tc);

                            // Each message carries the agent's full trigger list. An agent whose
                            // dictionary is empty gets a message with no triggers.
                            request.Triggers.Add(newTriggerToAdd);
                        }
                    }
                }
                TriggersToSendToAgents = null;
            }

            //Now go through the agents that need notification and send the required trigger data
            for (int i = 0; i < AgentsNeedingNotification.Count; i++) {

                Tuple<BPAExecutionServerSession, UpdateTriggerOnAgentRequestMessage> thisPair = AgentsNeedingNotification[i];
                BPAExecutionServerSession Session = thisPair.Item1;
                UpdateTriggerOnAgentRequestMessage request = thisPair.Item2;

                try {
                    m_WCFServer.UpdateTriggerOnAgentRequestAsync(request, Session);
                } catch (Exception e) {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Each trigger can either reference some variables, some constants, or have no values at all.
        /// This routine, binds incoming trigger against a copy of the new trigger, and then returns that copy.
        /// </summary>
        /// <param name="theTrigger">The trigger whose expressions are evaluated.</param>
        private TriggerConstruct EvaluateTriggerExpressions(TriggerConstruct theTrigger) {

            TriggerConstruct theOutputTrigger = null;

            //Get a snapshot of the properties of the current trigger
            List<string> PropertyNameList = new List<string>();
            List<string> PropertyValueList = new List<string>();

            //Determine the number of properties in the Trigger
            Type ThisTriggerType = theTrigger.GetType();
            PropertyInfo[] PropertyInfoArray = ThisTriggerType.GetProperties();

            //Loop through and extract the values, where the values have a percent in them
            foreach (PropertyInfo propInfo in PropertyInfoArray) {
                // Only readable and writable string properties are considered, because the
                // evaluated values are written back by reflection.
                if (propInfo.PropertyType == typeof(string)) {
                    if (propInfo.CanRead && propInfo.CanWrite) {
                        string theName = propInfo.Name;
                        string theValue = (string)propInfo.GetValue(theTrigger, null);

                        if (!string.IsNullOrWhiteSpace(theValue)) {
                            // Only values that contain '%' are collected, for example
                            // "C:\%Folder%\in". Values without it keep their copied text.
                            if (theValue.Contains("%")) {
                                PropertyNameList.Add(theName);
                                PropertyValueList.Add(theValue);
                            }
                        }
                    }
                }
            }

            //Decide if we have anything to do
            if (PropertyValueList.Count == 0)
                theOutputTrigger = theTrigger;

            //Create a new trigger for BindedTrigger
            //This will be an exact clone of the trigger
            //Unfortunately, however, we have to do this per type, to maintain
            //Xml Serialization
            else {

                BelveNex.Triggers.GenericBinder b = null;
                // Each trigger type is paired with its own construct and binder, so the copy keeps
                // its concrete type for XML serialization.
                switch (theTrigger.TriggerType) {
                    case TriggerType.Database:
                        theOutputTrigger = new DatabaseTriggerConstruct();
                        b = new BelveNex.Triggers.Stock.Binders.DatabaseBinder();
                        break;

                    case TriggerType.EventLog:
                        theOutputTrigger = new EventLogTriggerConstruct();
                        b = new BelveNex.Triggers.Stock.Binders.EventLogBinder();
                        break;

                    case TriggerType.File:
                        theOutputTrigger = new FileTriggerConstruct();
                        b = new BelveNex.Triggers.Stock.Binders.FileBinder();
                        break;

                    case TriggerType.Idle:
                        theOutputTrigger = new IdleTriggerConstruct();
                        b = new BelveNex.Triggers.Stock.Binders.IdleBinder();
                        break;

                    case TriggerType.KeyEvent:
                        theOutputTrigger = new KeyTriggerConstruct();
                        b = new BelveNex.Triggers.Stock.Binders.KeyEventBinder();
                        break;

                    case TriggerType.Performance:
                        theOutputTrigger = new PerformanceTriggerConstruct();
                        b = new BelveNex.Triggers.Stock.Binders.PerformanceBinder();
                        break;

                    case TriggerType.Process:
                        theOutputTrigger = new ProcessTriggerConstruct();
                        b = new BelveNex.Triggers.Stock.Binders.ProcessBinder();
                        break;

                    case TriggerType.Schedule:
                        theOutputTrigger = new ScheduleTriggerConstruct();
                        b = new BelveNex.Triggers.Stock.Binders.ScheduleBinder();
                        break;

                    case TriggerType.Service:
                        theOutputTrigger = new ServiceTriggerConstruct();
                        b = new BelveNex.Triggers.Stock.Binders.ServiceBinder();
                        break;

                    case TriggerType.SNMP:
                        theOutputTrigger = new SNMPTriggerConstruct();
                        b = new BelveNex.Triggers.Stock.Binders.SNMPBinder();
                        break;

                    case TriggerType.Startup:
                        theOutputTrigger = new StartupTriggerConstruct();
                        b = new BelveNex.Triggers.Stock.Binders.StartupBinder();
                        break;

                    case TriggerType.Window:
                        theOutputTrigger = new WindowTriggerConstruct();
                        b = new BelveNex.Triggers.Stock.Binders.WindowBinder();
                        break;

                    case TriggerType.WMI:
                        theOutputTrigger = new WMITriggerConstruct();
                        b = new BelveNex.Triggers.Stock.Binders.WMIBinder();
                        break;

                    case TriggerType.SharePoint:
                        theOutputTrigger = new SharePointTriggerConstruct();
                        b = new BelveNex.Triggers.Stock.Binders.SharePointBinder();
                        break;

                    case TriggerType.Email:
                        theOutputTrigger = new EmailTriggerConstruct();
                        b = new BelveNex.Triggers.Email.Binders.EmailBinder();
                        break;


                    default:
                        break;
                }


                // The binder loads every setting from the source and saves it into the new
                // instance. The source trigger is not changed by the later property writes.
                b.Load(theTrigger);
                b.Save(theOutputTrigger);


                //Determine the new values
                List<string> NewValues = m_WorkflowManager.EvaluateExpressions(PropertyValueList);

                //Assign the values back to the original properties
                for (int i = 0; i < PropertyNameList.Count; i++) {
                    string theProp = PropertyNameList[i];

                    foreach (PropertyInfo propInfo in PropertyInfoArray) {
                        if (propInfo.Name == theProp) {
                            // Values are written to the copy only, matched by property name.
                            propInfo.SetValue(theOutputTrigger, NewValues[i], null);
                        }
                    }
                }
            }
            return theOutputTrigger;
        }

        /// <summary>
        /// This routine evaluates the expressions of the supplied process and writes the results back to it.
        /// </summary>
        private void EvaluateProcessExpressions(ProcessConstruct theProcess, string WorkflowInstanceID) {

            //Get a snapshot of the properties of the current process
            List<string> Properties = new List<string>();
            // The order matters: index 0 is CommandLine, index 1 is EnvironmentVariables and index
            // 2 is WorkingDirectory, as read back below.
            Properties.Add(theProcess.CommandLine);
            Properties.Add(theProcess.EnvironmentVariables);
            Properties.Add(theProcess.WorkingDirectory);

            //Determine the new values
            List<string> DeterminedPropertyValues = m_WorkflowManager.EvaluateExpressions(WorkflowInstanceID, Properties);
            theProcess.CommandLine = DeterminedPropertyValues[0];
            theProcess.EnvironmentVariables = DeterminedPropertyValues[1];
            theProcess.WorkingDirectory = DeterminedPropertyValues[2];
        }
    }
}
