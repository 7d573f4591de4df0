/*
 * Holds one logged execution event as plain settable fields. The constructor sets the inherited
 * Type to ConstructExecutionEvent, and callers fill in every other value.
 */
using System;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// One logged execution event of a construct instance: its span and result.
    /// </summary>
    public class ExecutionEventConstruct : AutomationConstruct
    {
        #region Fields
        /// <summary>
        /// All ID strings start empty rather than null, so an ID that was never assigned reads as
        /// an empty string.
        /// </summary>
        private string m_InstanceID = string.Empty;
        private string m_TransactionID = string.Empty;
        private string m_WorkflowInstanceID = string.Empty;
        private string m_ConstructID = string.Empty;
        private string m_AgentID = string.Empty;
        /// <summary>
        /// Both times start at DateTime.MinValue, which compares earlier than any real time, and
        /// keep that value until they are assigned.
        /// </summary>
        private DateTime m_StartDateTime = DateTime.MinValue;
        private DateTime m_EndDateTime = DateTime.MinValue;
        #endregion

        #region Constructors
        /// <summary>
        /// Sets only the inherited Type; nothing else in this class reads or changes it.
        /// </summary>
        public ExecutionEventConstruct()
        {
            Type = ConstructType.ConstructExecutionEvent;
        }
        #endregion

        #region Properties
        public string InstanceID { get => m_InstanceID; set => m_InstanceID = value; }
        public string TransactionID { get => m_TransactionID; set => m_TransactionID = value; }
        public string WorkflowInstanceID { get => m_WorkflowInstanceID; set => m_WorkflowInstanceID = value; }
        public string ConstructID { get => m_ConstructID; set => m_ConstructID = value; }
        public string AgentID { get => m_AgentID; set => m_AgentID = value; }
        public DateTime StartDateTime { get => m_StartDateTime; set => m_StartDateTime = value; }
        public DateTime EndDateTime { get => m_EndDateTime; set => m_EndDateTime = value; }
        #endregion
    }
}
