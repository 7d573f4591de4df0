/*
 * Carries a snapshot of a workflow or workflow item instance as settable fields, holding names
 * alongside IDs. It has no constructor logic and no checks between fields, so Status, the times
 * and the variables are whatever a caller last set.
 */
using System;
using System.Collections.Generic;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A snapshot of a running (or finished) workflow or workflow item instance, as logged and as
    /// reported to the consoles.
    /// </summary>
    public class RunningWorkflowItemInstanceInfo
    {
        #region Fields
        /// <summary>
        /// The workflow, item, transaction, construct, agent and user IDs and names start empty,
        /// not null.
        /// </summary>
        private string m_WorkflowID = string.Empty;
        private string m_WorkflowName = string.Empty;
        private string m_WorkflowInstanceID = string.Empty;
        private string m_WorkflowInstanceName = string.Empty;
        private string m_WorkflowItemID = string.Empty;
        private string m_WorkflowItemInstanceID = string.Empty;
        private string m_TransactionID = string.Empty;
        private string m_ConstructID = string.Empty;
        private string m_ConstructName = string.Empty;
        /// <summary>
        /// Starts as UNDEFINED until the kind of the running construct is assigned.
        /// </summary>
        private ConstructType m_ConstructType = ConstructType.UNDEFINED;
        private string m_AgentID = string.Empty;
        private string m_AgentName = string.Empty;
        private string m_UserID = string.Empty;
        /// <summary>
        /// Starts as Unknown. The class does not tie Status to StartedAt or EndedAt, so a finished
        /// status can sit beside an EndedAt that was never set.
        /// </summary>
        private WorkFlowItemExecutionStatus m_Status = WorkFlowItemExecutionStatus.Unknown;
        private string m_Notes = string.Empty;
        /// <summary>
        /// Both times start at DateTime.MinValue, which compares earlier than any real time, until
        /// they are assigned.
        /// </summary>
        private DateTime m_StartedAt = DateTime.MinValue;
        private DateTime m_EndedAt = DateTime.MinValue;
        /// <summary>
        /// Starts as an empty list, so it reads as null only if a caller assigns null through the
        /// setter.
        /// </summary>
        private List<string> m_ItemVariables = new List<string>();
        /// <summary>
        /// Kept apart from ItemVariables; nothing in this class keeps the two in step.
        /// </summary>
        private string m_SerializedVariables = string.Empty;
        #endregion

        #region Properties
        public string WorkflowID { get => m_WorkflowID; set => m_WorkflowID = value; }
        public string WorkflowName { get => m_WorkflowName; set => m_WorkflowName = value; }
        public string WorkflowInstanceID { get => m_WorkflowInstanceID; set => m_WorkflowInstanceID = value; }
        public string WorkflowInstanceName { get => m_WorkflowInstanceName; set => m_WorkflowInstanceName = value; }
        public string WorkflowItemID { get => m_WorkflowItemID; set => m_WorkflowItemID = value; }
        public string WorkflowItemInstanceID { get => m_WorkflowItemInstanceID; set => m_WorkflowItemInstanceID = value; }
        public string TransactionID { get => m_TransactionID; set => m_TransactionID = value; }
        public string ConstructID { get => m_ConstructID; set => m_ConstructID = value; }
        public string ConstructName { get => m_ConstructName; set => m_ConstructName = value; }
        public ConstructType ConstructType { get => m_ConstructType; set => m_ConstructType = value; }
        public string AgentID { get => m_AgentID; set => m_AgentID = value; }
        public string AgentName { get => m_AgentName; set => m_AgentName = value; }
        public string UserID { get => m_UserID; set => m_UserID = value; }
        public WorkFlowItemExecutionStatus Status { get => m_Status; set => m_Status = value; }
        public string Notes { get => m_Notes; set => m_Notes = value; }
        public DateTime StartedAt { get => m_StartedAt; set => m_StartedAt = value; }
        public DateTime EndedAt { get => m_EndedAt; set => m_EndedAt = value; }
        /// <summary>
        /// The getter returns the list itself, so a caller that adds to it changes this snapshot.
        /// The setter stores the reference it is given without copying it.
        /// </summary>
        public List<string> ItemVariables { get => m_ItemVariables; set => m_ItemVariables = value; }
        /// <summary>
        /// The item's variables (VariableListDataConstruct.Base64Serialization).
        /// </summary>
        public string SerializedVariables { get => m_SerializedVariables; set => m_SerializedVariables = value; }
        #endregion
    }
}
