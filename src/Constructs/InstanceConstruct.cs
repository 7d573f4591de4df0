/*
 * Holds one logged run of a construct as separate settable fields, with no checks between them.
 * The constructor only sets the inherited Type to ConstructNewInstance; callers fill in the
 * identity, name, path, agent, timing and current-step fields.
 */
using System;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// One run (instance) of a construct as logged: where it ran, its span and its last result,
    /// and for a running task its current step.
    /// </summary>
    public class InstanceConstruct : AutomationConstruct
    {
        #region Fields
        /// <summary>
        /// IDs, names and paths start empty rather than null.
        /// </summary>
        private string m_InstanceID = string.Empty;
        private string m_TransactionID = string.Empty;
        private string m_WorkflowInstanceID = string.Empty;
        private string m_ConstructID = string.Empty;
        private string m_ConstructName = string.Empty;
        private string m_ConstructPath = string.Empty;
        /// <summary>
        /// Starts as UNDEFINED and records the kind of construct that ran. It is a separate field
        /// from the inherited Type, which the constructor sets to ConstructNewInstance.
        /// </summary>
        private ConstructType m_ConstructType = ConstructType.UNDEFINED;
        private string m_AgentID = string.Empty;
        private string m_AgentName = string.Empty;
        private string m_AgentPath = string.Empty;
        /// <summary>
        /// The three times start at DateTime.MinValue, earlier than any real time, and keep that
        /// value until they are assigned.
        /// </summary>
        private DateTime m_StartDateTime = DateTime.MinValue;
        private DateTime m_EndDateTime = DateTime.MinValue;
        private DateTime m_LastChanged = DateTime.MinValue;
        /// <summary>
        /// The current-step fields start at 0 and empty. Setting them changes no other field, not
        /// even LastChanged, so a caller must update each field it wants changed.
        /// </summary>
        private int m_CurrentStepNumber = 0;
        private string m_CurrentStepDescription = string.Empty;
        private string m_CurrentFunctionName = string.Empty;
        #endregion

        #region Constructors
        /// <summary>
        /// Sets the inherited Type only; the ConstructType property keeps its own UNDEFINED
        /// default.
        /// </summary>
        public InstanceConstruct()
        {
            Type = ConstructType.ConstructNewInstance;
        }
        #endregion

        #region Properties
        public string InstanceID { get => m_InstanceID; set => m_InstanceID = value; }
        public string TransactionID { get => m_TransactionID; set => m_TransactionID = value; }
        public string WorkflowInstanceID { get => m_WorkflowInstanceID; set => m_WorkflowInstanceID = value; }
        public string ConstructID { get => m_ConstructID; set => m_ConstructID = value; }
        public string ConstructName { get => m_ConstructName; set => m_ConstructName = value; }
        public string ConstructPath { get => m_ConstructPath; set => m_ConstructPath = value; }
        public ConstructType ConstructType { get => m_ConstructType; set => m_ConstructType = value; }
        public string AgentID { get => m_AgentID; set => m_AgentID = value; }
        public string AgentName { get => m_AgentName; set => m_AgentName = value; }
        public string AgentPath { get => m_AgentPath; set => m_AgentPath = value; }
        public DateTime StartDateTime { get => m_StartDateTime; set => m_StartDateTime = value; }
        public DateTime EndDateTime { get => m_EndDateTime; set => m_EndDateTime = value; }
        public DateTime LastChanged { get => m_LastChanged; set => m_LastChanged = value; }
        public int CurrentStepNumber { get => m_CurrentStepNumber; set => m_CurrentStepNumber = value; }
        public string CurrentStepDescription { get => m_CurrentStepDescription; set => m_CurrentStepDescription = value; }
        public string CurrentFunctionName { get => m_CurrentFunctionName; set => m_CurrentFunctionName = value; }
        #endregion
    }
}
