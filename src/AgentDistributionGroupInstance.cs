/*
 * Holds the bookkeeping for one dispatch of an agent group. It keeps the workflow, workflow item
 * and group identifiers and the group construct itself. Two maps are keyed by workflow item
 * instance ID: one gives the agent chosen for that instance, the other its run result. It also
 * keeps the list of agent IDs the group resolved to. The constructor allocates the three
 * collections and gives each new object a fresh GUID string as its ID, while Clear empties and
 * releases them and nulls every reference, so after Clear the collection properties must be
 * reassigned before use.
 */
using System;
using System.Collections.Generic;
using BelveNex.Constructs.v11;

namespace BelveNex.BPAServer.Execution
{
    /// <summary>
    /// Encapsulates information about execution of a top-level group of agents.
    /// For instance, if you select Agent Group X, which happens to have Agent Groups A, D, E, and Agent Y
    /// inside of it, then this class helps track the dispatch process for resolving down into those
    /// </summary>
    public class AgentDistributionGroupInstance
    {
        /// <summary>
        /// Each object starts with its own GUID string; the ID setter can replace it, and Clear
        /// sets it to null.
        /// </summary>
        private string m_ID = System.Guid.NewGuid().ToString(); // Unique instance
        private string m_WorkflowID = string.Empty;
        private string m_WorkflowItemID = string.Empty;
        private string m_AgentGroupID = string.Empty; // Type of group being executed (could have been assigned to many WorkflowItemConstructs)
        private AgentGroupConstruct m_AgentGroup = null;

        /// <summary>
        /// Maps a workflow item instance ID to an agent ID; by Dictionary rules, Add with an
        /// existing key throws, while the indexer overwrites.
        /// </summary>
        private Dictionary<string, string> m_WorkflowItemInstanceIDToAgentID = null;
        private Dictionary<string, AutomationObjectRunResultType> m_WorkflowItemInstanceIDToRunResult = null;
        private List<string> m_ResolvedAgentIDs = null;

        private int m_TotalAgentsInGroup = 0;
        /// <summary>
        /// Starts at -1, outside any zero-based index, until a caller assigns it.
        /// </summary>
        private int m_StartingIndex = -1;

        public string ID { get => m_ID; set => m_ID = value; }
        public string WorkflowID { get => m_WorkflowID; set => m_WorkflowID = value; }
        public string WorkflowItemID { get => m_WorkflowItemID; set => m_WorkflowItemID = value; }
        public string AgentGroupID { get => m_AgentGroupID; set => m_AgentGroupID = value; }
        public AgentGroupConstruct AgentGroup { get => m_AgentGroup; set => m_AgentGroup = value; }
        public Dictionary<string, string> WorkflowItemInstanceIDToAgentID { get => m_WorkflowItemInstanceIDToAgentID; set => m_WorkflowItemInstanceIDToAgentID = value; }
        public Dictionary<string, AutomationObjectRunResultType> WorkflowItemInstanceIDToRunResult { get => m_WorkflowItemInstanceIDToRunResult; set => m_WorkflowItemInstanceIDToRunResult = value; }
        public List<string> ResolvedAgentIDs { get => m_ResolvedAgentIDs; set => m_ResolvedAgentIDs = value; }
        public int TotalAgentsInGroup { get => m_TotalAgentsInGroup; set => m_TotalAgentsInGroup = value; }
        public int StartingIndex { get => m_StartingIndex; set => m_StartingIndex = value; }

        /// <summary>
        /// Allocates the collections so callers can add to them at once; the string fields keep
        /// their empty-string defaults and the group construct stays null.
        /// </summary>
        public AgentDistributionGroupInstance()
        {
            m_WorkflowItemInstanceIDToAgentID = new Dictionary<string, string>();
            m_WorkflowItemInstanceIDToRunResult = new Dictionary<string, AutomationObjectRunResultType>();
            m_ResolvedAgentIDs = new List<string>();
        }

        /// <summary>
        /// Each collection is emptied before being dropped, so other code still holding the same
        /// list or dictionary sees it empty too. Afterwards every reference getter, ID included,
        /// returns null, and the null checks let Clear run twice without throwing.
        /// </summary>
        public void Clear()
        {
            m_ID = null;
            m_WorkflowID = null;
            m_WorkflowItemID = null;
            m_AgentGroupID = null;
            m_AgentGroup = null;

            if (m_ResolvedAgentIDs != null)
            {
                m_ResolvedAgentIDs.Clear();
                m_ResolvedAgentIDs = null;
            }

            if (m_WorkflowItemInstanceIDToAgentID != null)
            {
                m_WorkflowItemInstanceIDToAgentID.Clear();
                m_WorkflowItemInstanceIDToAgentID = null;
            }

            if (m_WorkflowItemInstanceIDToRunResult != null)
            {
                m_WorkflowItemInstanceIDToRunResult.Clear();
                m_WorkflowItemInstanceIDToRunResult = null;
            }
        }
    }
}
