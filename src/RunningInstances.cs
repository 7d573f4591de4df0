/*
 * Holds the runtime bookkeeping for one execution of a process or of a task, plus a queued result
 * message. RunningProcessInstance and RunningTaskInstance carry the same identity, agent,
 * variable, connection, timing and run-mode data. They differ only in pointing at a
 * ProcessConstruct with a ProcessInstanceState or at a TaskConstruct with a TaskInstanceState.
 * PendingMessage ties an instance ID to an AutomationObjectRunResult and a PendingMessageType.
 * Each type has CleanUp to drop its references once a caller is finished with it.
 */
using System;


using BelveNex.Constructs.v11;
using BelveNex.Utilities.v11;

namespace BelveNex.BPAServer.Execution
{
    public class RunningProcessInstance
    {
        /// <summary>
        /// Every new object gets its own ID from InfoManager.NewGUID at construction, and a caller
        /// may overwrite it through the setter.
        /// </summary>
        private string m_InstanceID = InfoManager.NewGUID();
        public string InstanceID { get { return m_InstanceID; } set { m_InstanceID = value; } }

        private string m_TransactionID = string.Empty;
        // pointer to outside info that also relates to this instance
        public string TransactionID { get { return m_TransactionID; } set { m_TransactionID = value; } }

        private AgentConstruct m_Agent = null;
        public AgentConstruct Agent { get { return m_Agent; } set { m_Agent = value; } }

        private VariableListDataConstruct m_VariableData = null;
        public VariableListDataConstruct VariableData { get { return m_VariableData; } set { m_VariableData = value; } }

        private AgentPropertiesConstruct m_AgentProperties = null;
        public AgentPropertiesConstruct AgentProperties { get { return m_AgentProperties; } set { m_AgentProperties = value; } }

        private string m_SenderConnectionID = string.Empty;
        /// <summary>
        /// The two connection IDs are declared out of order next to each other's fields, but each
        /// property reads and writes its own matching field.
        /// </summary>
        public string DestinationConnectionID { get { return m_DestinationConnectionID; } set { m_DestinationConnectionID = value; } }

        private string m_DestinationConnectionID = string.Empty;
        public string SenderConnectionID { get { return m_SenderConnectionID; } set { m_SenderConnectionID = value; } }

        /// <summary>
        /// Stamped once in UTC when the object is constructed, and there is no setter, so AddedAt
        /// cannot be moved later.
        /// </summary>
        private DateTime m_AddedAt = DateTime.UtcNow;
        public DateTime AddedAt { get { return m_AddedAt; } }

        /// <summary>
        /// StartedAt and EndedAt hold whatever InfoManager.GetMinDateTime returns until a caller
        /// assigns a real time.
        /// </summary>
        private DateTime m_StartedAt = InfoManager.GetMinDateTime();
        public DateTime StartedAt { get { return m_StartedAt; } set { m_StartedAt = value; } }

        private DateTime m_EndedAt = InfoManager.GetMinDateTime();
        public DateTime EndedAt { get { return m_EndedAt; } set { m_EndedAt = value; } }

        /// <summary>
        /// Defaults to true, so an instance counts as a manual run unless a caller sets this to
        /// false.
        /// </summary>
        private bool m_ManualRun = true;
        public bool ManualRun { get { return m_ManualRun; } set { m_ManualRun = value; } }

        private ProcessInstanceState m_InstanceState = ProcessInstanceState.Ready;
        public ProcessInstanceState InstanceState { get { return m_InstanceState; } set { m_InstanceState = value; } }

        private ProcessConstruct m_Process = null;
        public ProcessConstruct Process { get { return m_Process; } set { m_Process = value; } }

        /// <summary>
        /// Releases the agent, variables, properties and process, and nulls the ID and connection
        /// strings. Afterward those properties read null rather than the empty string they started
        /// with. TransactionID, the timestamps, ManualRun and InstanceState keep their values.
        /// </summary>
        public void CleanUp()
        {
            m_InstanceID = null;
            m_Agent = null;
            m_VariableData = null;
            m_AgentProperties = null;
            m_SenderConnectionID = null;
            m_DestinationConnectionID = null;
            m_Process = null;
        }
    }

    public class RunningTaskInstance
    {
        private string m_InstanceID = InfoManager.NewGUID();
        public string InstanceID { get { return m_InstanceID; } set { m_InstanceID = value; } }

        private string m_TransactionID = string.Empty;
        // pointer to outside info that also relates to this instance
        public string TransactionID { get { return m_TransactionID; } set { m_TransactionID = value; } }

        private AgentConstruct m_Agent = null;
        public AgentConstruct Agent { get { return m_Agent; } set { m_Agent = value; } }

        private VariableListDataConstruct m_VariableData = null;
        public VariableListDataConstruct VariableData { get { return m_VariableData; } set { m_VariableData = value; } }

        private AgentPropertiesConstruct m_AgentProperties = null;
        public AgentPropertiesConstruct AgentProperties { get { return m_AgentProperties; } set { m_AgentProperties = value; } }

        private string m_SenderConnectionID = string.Empty;
        public string DestinationConnectionID { get { return m_DestinationConnectionID; } set { m_DestinationConnectionID = value; } }

        private string m_DestinationConnectionID = string.Empty;
        public string SenderConnectionID { get { return m_SenderConnectionID; } set { m_SenderConnectionID = value; } }

        private DateTime m_AddedAt = DateTime.UtcNow;
        public DateTime AddedAt { get { return m_AddedAt; } }

        private DateTime m_StartedAt = InfoManager.GetMinDateTime();
        public DateTime StartedAt { get { return m_StartedAt; } set { m_StartedAt = value; } }

        private DateTime m_EndedAt = InfoManager.GetMinDateTime();
        public DateTime EndedAt { get { return m_EndedAt; } set { m_EndedAt = value; } }

        private bool m_ManualRun = true;
        public bool ManualRun { get { return m_ManualRun; } set { m_ManualRun = value; } }

        /// <summary>
        /// Starts at TaskInstanceState.Ready, mirroring the Ready default of the process instance.
        /// </summary>
        private TaskInstanceState m_InstanceState = TaskInstanceState.Ready;
        public TaskInstanceState InstanceState { get { return m_InstanceState; } set { m_InstanceState = value; } }

        private TaskConstruct m_Task = null;
        public TaskConstruct Task { get { return m_Task; } set { m_Task = value; } }

        /// <summary>
        /// Same clearing as the process version, with Task released in place of Process.
        /// TransactionID, times, ManualRun and state are left as they are.
        /// </summary>
        public void CleanUp()
        {
            m_InstanceID = null;
            m_Agent = null;
            m_VariableData = null;
            m_AgentProperties = null;
            m_SenderConnectionID = null;
            m_DestinationConnectionID = null;
            m_Task = null;
        }
    }

    public struct PendingMessage
    {
        public string RunningWorkFlowItemInstanceID;
        public AutomationObjectRunResult Result;
        public PendingMessageType Type;
        /// <summary>
        /// Because PendingMessage is a struct, CleanUp clears only the copy it is called on, and a
        /// copy held in a collection or elsewhere keeps its ID and Result. Type is not reset.
        /// </summary>
        public void CleanUp()
        {
            RunningWorkFlowItemInstanceID = null;
            Result = null;
        }
    }
}
