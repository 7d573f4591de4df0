/*
 * Groups an item ID and an item instance ID with the agent IDs and variable list of a parent, as
 * plain get/set properties. All strings start empty and the variable list starts null, so callers
 * fill only what they have.
 */
using BelveNex.Constructs.v11;

namespace BelveNex.BPAServer.Execution
{
    public class EmbeddedWorkflowParameters
    {
        private string m_ItemID = string.Empty;
        private string m_ItemInstanceID = string.Empty;
        /// <summary>
        /// An empty string, not null, stands for "no agent recorded" in all three parent agent ID
        /// fields.
        /// </summary>
        private string m_ParentPreviousExecutionAgentID = string.Empty;
        private string m_ParentTriggeringAgentID = string.Empty;
        private string m_ParentLastInlineConditionAgentID = string.Empty;
        /// <summary>
        /// Null until set, so consumers must handle a missing parent variable list.
        /// </summary>
        private VariableListDataConstruct m_ParentVariableData = null;

        public string ItemID
        {
            get { return m_ItemID; }
            set { m_ItemID = value; }
        }

        public string ItemInstanceID
        {
            get { return m_ItemInstanceID; }
            set { m_ItemInstanceID = value; }
        }

        public string ParentPreviousExecutionAgentID
        {
            get { return m_ParentPreviousExecutionAgentID; }
            set { m_ParentPreviousExecutionAgentID = value; }
        }

        public string ParentTriggeringAgentID
        {
            get { return m_ParentTriggeringAgentID; }
            set { m_ParentTriggeringAgentID = value; }
        }

        public string ParentLastInlineConditionAgentID
        {
            get { return m_ParentLastInlineConditionAgentID; }
            set { m_ParentLastInlineConditionAgentID = value; }
        }

        public VariableListDataConstruct ParentVariableData
        {
            get { return m_ParentVariableData; }
            set { m_ParentVariableData = value; }
        }
    }
}
