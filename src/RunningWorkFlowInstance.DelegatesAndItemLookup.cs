/*
 * Part of the running workflow instance that declares the callback shapes it uses to report item
 * and workflow events and to fetch agents, item properties and construct types from outside. It
 * works out which workflow items should start, either on a first run or when one named trigger
 * fires, by walking the workflow's parentless constructs and parentless triggers. It looks up
 * items by ID across the ordinary and trigger maps. It relays each item instance's status change
 * upward with this workflow instance attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

using System.ServiceModel;
using BelveNex.Constructs.v11;

namespace BelveNex.BPAServer.Execution
{
    public partial class RunningWorkFlowInstance
    {
        #region Delegates
        /// <summary>
        /// The first group of delegates reports item and workflow lifecycle changes (fail, pause,
        /// resume, stop, end). The OnGet and OnUpdate delegates let the instance ask its host for
        /// agent groups, item properties, agent IDs and construct types instead of reaching storage
        /// itself.
        /// </summary>
        public delegate void OnWorkflowItemInstanceFailedEvent(AutomationObjectRunResult RunResult);
        public delegate void OnWorkflowItemInstancePausedEvent(RunningWorkFlowInstance WorkflowInstance, RunningWorkFlowItemInstance WorkflowItemInstance, string AgentID);
        public delegate void OnWorkflowItemInstanceResumedEvent(RunningWorkFlowInstance WorkflowInstance, RunningWorkFlowItemInstance WorkflowItemInstance, string AgentID);
        public delegate void OnWorkflowItemInstanceStoppedEvent(RunningWorkFlowInstance WorkflowInstance, RunningWorkFlowItemInstance WorkflowItemInstance, string AgentID);
        public delegate void OnWorkflowItemInstanceEndedEvent(RunningWorkFlowInstance WorkflowInstance, RunningWorkFlowItemInstance WorkflowItemInstance, int ErrorCode, string ErrorText);
        public delegate void OnWorkflowInstanceEndedEvent(RunningWorkFlowInstance WorkflowInstance, string WorkflowItemID, string WorkflowItemName, AutomationObjectRunResult RunResult);
        public delegate void OnWorkflowInstancePausedEvent(RunningWorkFlowInstance WorkflowInstance, string WorkflowItemID, string WorkflowItemName);
        public delegate void OnWorkflowInstanceResumedEvent(RunningWorkFlowInstance WorkflowInstance, string WorkflowItemID, string WorkflowItemName);
        public delegate AgentGroupConstruct OnGetAgentGroupEvent(string AgentGroupID);
        public delegate WorkflowItemPropertiesConstruct OnGetWorkflowItemPropertiesEvent(string WorkflowItemID);
        public delegate WorkflowItemPropertiesConstruct OnGetCompositeWorkflowItemPropertiesEvent(string WorkflowItemID, string WorkflowID);
        public delegate string OnGetAgentIDFromAgentNameEvent(string AgentName);
        public delegate void OnUpdateWorkflowItemPropertiesEvent(WorkflowItemPropertiesConstruct theWorkflowItemProperties);
        public delegate ConstructType OnGetConstructTypeByIDEvent(string constructID);
        #endregion

        /// <summary>
        /// Will get the executable work flow items for a trigger
        /// </summary>
        private List<WorkFlowItemConstruct> GetTriggeredExecutableWorkFlowItems(string WorkflowTriggerID)
        {
            // Shared result list for both branches; children reached from more than one trigger
            // are added once because of the Contains checks.
            List<WorkFlowItemConstruct> TriggeredExecutableWorkFlowItems = new List<WorkFlowItemConstruct>();

            //if the WorkflowTriggerID is empty, then we know for sure that there is no
            //need to look for a specific trigger...            
            if (String.IsNullOrEmpty(WorkflowTriggerID))
            {
                //get parentless constructs... these are the constructs which are not dependent
                //on anything else... so all of these should be executed...
                List<WorkFlowItemConstruct> ParentlessConstructs = m_WorkFlow.GetParentlessConstructs();
                // With no trigger given, every construct that has no parent is started directly,
                // with no Enabled check.
                TriggeredExecutableWorkFlowItems.AddRange(ParentlessConstructs);

                //get parentless triggers... these are the start of the chain of executable items...
                List<WorkFlowItemConstruct> ParentlessTriggers = m_WorkFlow.GetParentlessTriggers();
                
                // A parentless trigger that waits indefinitely is not run itself; its children are
                // queued instead. Any other trigger is queued as an item in its own right.
                foreach (WorkFlowItemConstruct Parentless in ParentlessTriggers)
                {
                    if (DoesTriggerWaitIndefinitely(Parentless.ConstructID))
                    {
                        List<WorkFlowItemConstruct> ParentlessTriggerChildConstructs = m_WorkFlow.GetChildConstructs(Parentless, true);
                        foreach (WorkFlowItemConstruct Child in ParentlessTriggerChildConstructs)
                        {
                            // Contains uses the construct type's equality, so a child shared by
                            // two waiting triggers appears once.
                            if (!TriggeredExecutableWorkFlowItems.Contains(Child))
                                TriggeredExecutableWorkFlowItems.Add(Child);
                        }
                    }
                    else
                    {
                        // Added without a duplicate check, unlike the children above.
                        TriggeredExecutableWorkFlowItems.Add(Parentless);
                    }
                }
            }
            else
            {
                // With a trigger ID, parentless constructs are not added; only the children of the
                // matching trigger can start.
                List<WorkFlowItemConstruct> ParentlessTriggers = m_WorkFlow.GetParentlessTriggers();
                
                foreach (WorkFlowItemConstruct Parentless in ParentlessTriggers)
                {
                    // Only indefinitely waiting triggers can be fired by ID, so an ID that matches
                    // a non-waiting trigger yields an empty list.
                    if (DoesTriggerWaitIndefinitely(Parentless.ConstructID))
                    {
                        // Case-insensitive match on the item ID, while the wait check above uses
                        // ConstructID. For example, "ab12" matches a trigger whose ID is "AB12".
                        if (Parentless.ID.ToUpper() == WorkflowTriggerID.ToUpper())
                        {
                            // A disabled matching trigger contributes nothing, and the method
                            // returns an empty list.
                            if (Parentless.Enabled)
                            {
                                List<WorkFlowItemConstruct> ParentlessTriggerChildConstructs = m_WorkFlow.GetChildConstructs(Parentless, true);
                                foreach (WorkFlowItemConstruct Child in ParentlessTriggerChildConstructs)
                                {
                                    if (!TriggeredExecutableWorkFlowItems.Contains(Child))
                                        TriggeredExecutableWorkFlowItems.Add(Child);
                                }
                            }
                        }
                    }
                }
            }

            // May be empty, for example when no trigger matches WorkflowTriggerID.
            return TriggeredExecutableWorkFlowItems;
        }

        private List<WorkFlowItemConstruct> GetFirstExecutableWorkFlowItems()
        {
            // The start of a run is the empty-trigger case of the lookup above.
            return GetTriggeredExecutableWorkFlowItems(String.Empty);
        }

        private bool WorkFlowItemRequiresAgent(WorkFlowItemConstruct WorkFlowItem)
        {
            bool result = false;

            // Only Group, Trigger and LogoutBelvenexSession items count as needing an agent. Every
            // other construct type returns false.
            if ((((WorkFlowItem.ConstructType == ConstructType.Group) || (WorkFlowItem.ConstructType == ConstructType.Trigger))
                || (WorkFlowItem.ConstructType == ConstructType.LogoutBelvenexSession))
               )
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Ordinary items are searched before trigger items, so an ID present in both maps resolves
        /// to the ordinary item. Returns null when neither map has the ID.
        /// </summary>
        private WorkFlowItemConstruct GetWorkflowItemByID(string WorkflowItemID)
        {
            if (m_WorkFlow.ItemIDToItem.ContainsKey(WorkflowItemID))
                return m_WorkFlow.ItemIDToItem[WorkflowItemID];
            else if (m_WorkFlow.TriggerItemIDToTriggerItem.ContainsKey(WorkflowItemID))
                return m_WorkFlow.TriggerItemIDToTriggerItem[WorkflowItemID];
            else
                return null;      
        }

        /// <summary>
        /// Handler attached to each item instance's status event. It forwards the item and its
        /// previous status, adding this workflow instance as the first argument so listeners know
        /// which run the item belongs to.
        /// </summary>
        private void RunningItemInstance_OnInstanceStatusChanged(RunningWorkFlowItemInstance WorkFlowItemInstance, WorkFlowItemExecutionStatus OldStatus)
        {
            if (OnWorkflowItemInstanceStatusChanged != null)
                OnWorkflowItemInstanceStatusChanged(this, WorkFlowItemInstance, OldStatus);
        }
    }
}
