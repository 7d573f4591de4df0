/*
 * Holds the outcome of running one automation object: fixed instance ID, result data and result
 * kind set at construction, plus settable agent ID, text, workflow item index and variable list.
 * When no result data is given, the constructor derives a "True"/"False" string from the result
 * kind, so ResultData is never null or empty afterwards.
 */
using System.Collections.Generic;

using BelveNex.BPAServer.DataManager.v11;
using BelveNex.Constructs.v11;

namespace BelveNex.BPAServer.Execution
{
    public class AutomationObjectRunResult
    {
        /// <summary>
        /// Stays -1 until a caller assigns the index of the workflow item.
        /// </summary>
        private int m_WorkFlowItemIndex = -1;
        private string m_InstanceID = string.Empty;
        private string m_AgentID = string.Empty;
        private string m_ResultData = null;
        private string m_Text = string.Empty;
        private AutomationObjectRunResultType m_Result = AutomationObjectRunResultType.None;
        private VariableListDataConstruct m_VariableData = null;

        /// <summary>
        /// Public field left null here; nothing in this class fills or reads it.
        /// </summary>
        public Dictionary<string, string> ConditionParameterDictionary = null;

        public AutomationObjectRunResult(string NewInstanceID, AutomationObjectRunResultType NewResult, string NewResultData, VariableListDataConstruct NewVariableData)
        {
            m_InstanceID = NewInstanceID;
            m_Result = NewResult;
            m_ResultData = NewResultData;
            m_VariableData = NewVariableData;

            // Only missing data is derived: ConditionTrue with null gives "True", None with ""
            // gives "False", while supplied data such as "42" is kept even if it disagrees with
            // the result kind.
            if (string.IsNullOrEmpty(m_ResultData))
            {
                if (NewResult == AutomationObjectRunResultType.ConditionTrue)
                    m_ResultData = "True";
                else
                    m_ResultData = "False";
            }
        }

        public string AgentID
        {
            get
            {
                return m_AgentID;
            }
            set
            {
                m_AgentID = value;
            }
        }

        /// <summary>
        /// Read-only, so the value fixed in the constructor is final.
        /// </summary>
        public string ResultData
        {
            get
            {
                return m_ResultData;
            }
        }

        public string InstanceID
        {
            get
            {
                return m_InstanceID;
            }
        }

        public string Text
        {
            get
            {
                return m_Text;
            }
            set
            {
                m_Text = value;
            }
        }

        public AutomationObjectRunResultType Result
        {
            get
            {
                return m_Result;
            }
            // Changing Result later does not recompute ResultData, so a derived "True"/"False" can
            // stop matching the result kind.
            set
            {
                m_Result = value;
            }
        }

        public int WorkFlowItemIndex
        {
            get
            {
                return m_WorkFlowItemIndex;
            }
            set
            {
                m_WorkFlowItemIndex = value;
            }
        }

        public VariableListDataConstruct VariableData
        {
            get
            {
                return m_VariableData;
            }
            set
            {
                m_VariableData = value;
            }
        }
    }
}
