/*
 * Serializable record of one workflow item's run inside a running workflow instance. It holds its
 * identifiers, the agent IDs considered for it, timing, progress, output, error lists and
 * variables. Setting Status stamps the update time, sets the start and end times by status, and
 * raises a status-changed event; the workflow instance relays that event upward. CleanUp drops
 * references and unhooks listeners once the record is no longer needed. The data contract
 * attributes define which values cross the service boundary, and members left at their default
 * value are not written.
 */
using System;
using System.Collections.Generic;

using System.Runtime.Serialization;
using BelveNex.Constructs.v11;
using BelveNex.Utilities.v11;

namespace BelveNex.BPAServer.Execution
{
    [DataContract(Namespace = "http://www.contracts.example", Name = "RunningWorkflowItemInstance")]
    public class RunningWorkFlowItemInstance
    {
        #region Delegates

        /// <summary>
        /// Receives the instance and the status it held before the change; the new status is read
        /// from the instance itself.
        /// </summary>
        public delegate void OnWorkflowItemInstanceStatusChangedEvent(RunningWorkFlowItemInstance WorkflowItemInstance, WorkFlowItemExecutionStatus OldStatus);
        #endregion


        #region Member Variables
        /// <summary>
        /// Each instance gets its own identifier from InfoManager.NewGUID at construction, and the
        /// setter of ID can replace it later.
        /// </summary>
        private string m_ID = InfoManager.NewGUID();
        private string m_TransactionID;
        private string m_RunningWorkFlowInstanceID;
        private string m_RunningWorkFlowItemID;
        private string m_RunningConstructID;
        /// <summary>
        /// Left unset by both constructors; it is only filled through RetryInstanceID.
        /// </summary>
        private string m_RetryInstanceID; //if an error occurs, the item instance associated to the wfi instance...

        private DateTime m_StatusUpdatedAt;
        /// <summary>
        /// Start and end times begin at InfoManager's minimum date and are only moved by the Status
        /// setter.
        /// </summary>
        private DateTime m_StartedAt = InfoManager.GetMinDateTime();
        private DateTime m_EndedAt = InfoManager.GetMinDateTime();
       
        private WorkFlowItemExecutionStatus m_Status = WorkFlowItemExecutionStatus.NotRun;
        private string m_StatusText;
        private uint m_ProgressPercentage;
        private bool m_CanLog = true;

        private string m_Name;
        private ConstructType m_ConstructType;
        
        private string m_AgentID = String.Empty;
        private string m_AgentSessionID = @"@@@";
        private string m_TriggeringAgentID;
        private string m_LastInlineConditionAgentID;
        private string m_PreviousExecutionAgentID;
        private string m_DefaultAgentID;
        private string m_VariableAgentID;

        private string m_Output = String.Empty;
        private List<String> m_IgnoredErrors = new List<string>();
        private List<ConstructExecutionResult> m_PotentialErrors = new List<ConstructExecutionResult>();
        
        private bool m_RegisterInstance = true;

        private List<String> m_ItemVariables = new List<string>();
        private VariableListDataConstruct m_VariableData = new VariableListDataConstruct();
        
        /// <summary>
        /// These three references to live runtime objects are marked NonSerialized. CleanUp sets
        /// them back to null.
        /// </summary>
        [NonSerialized]
        private AutomationConstruct m_RunningConstruct = null;
        [NonSerialized]
        private AutomationConstruct m_Agent = null;
        [NonSerialized]
        private AgentPropertiesConstruct m_AgentProperties = null;

        #endregion

        #region Delegate Events

        /// <summary>
        /// Raised from the Status setter after the times are updated, so handlers see the new
        /// StartedAt and EndedAt.
        /// </summary>
        public event OnWorkflowItemInstanceStatusChangedEvent OnWorkflowItemInstanceStatusChanged;
        #endregion

        #region Constructors/Destructors

        /// <summary>
        /// Full constructor used when an item is scheduled inside a known workflow instance; the
        /// status starts as NotRun.
        /// </summary>
        public RunningWorkFlowItemInstance(string NewRunningWorkFlowInstanceID, string NewWorkFlowItemID, string pRunningConstructID, string ConstructName, ConstructType Type, string AgentID)
        {
            m_RunningWorkFlowInstanceID = NewRunningWorkFlowInstanceID;
            m_RunningWorkFlowItemID = NewWorkFlowItemID;
            m_RunningConstructID = pRunningConstructID;
            m_Name = ConstructName;
            m_ConstructType = Type;

            m_AgentID = AgentID;
        }

        /// <summary>
        /// Builds a record that carries only a name, type and status text. Workflow, item and
        /// construct IDs stay null, and AgentID stays String.Empty.
        /// </summary>
        public RunningWorkFlowItemInstance(string ConstructName, ConstructType TypeOfConstruct, string StatusText)
        {
            m_Name = ConstructName;
            m_StatusText = StatusText;
            m_ConstructType = TypeOfConstruct;
        }

        /// <summary>
        /// Nulls strings and object references and clears, but keeps, the two error lists. It also
        /// removes every status-change subscriber, so later Status changes notify no one.
        /// TransactionID, RetryInstanceID, ItemVariables and VariableData are left as they are.
        /// </summary>
        public void CleanUp()
        {
            m_ID = null;
            m_RunningWorkFlowInstanceID = null;
            m_RunningWorkFlowItemID = null;
            m_RunningConstructID = null;
            m_Name = null;
            m_StatusText = null;
            m_AgentID = null;
            m_TriggeringAgentID = null;
            m_LastInlineConditionAgentID = null;
            m_PreviousExecutionAgentID = null;
            m_DefaultAgentID = null;
            m_VariableAgentID = null;
            m_Output = null;

            m_RunningConstruct = null;
            m_Agent = null;
            m_AgentProperties = null;

            m_IgnoredErrors.Clear();
            m_PotentialErrors.Clear();

            OnWorkflowItemInstanceStatusChanged = null;
        }

        #endregion

        #region Properties

        [DataMember]
        public string ID
        {
            get { return m_ID; }
            set { m_ID = value; }
        }
        
        [DataMember]
        public string TransactionID
        {
            get { return m_TransactionID; }
            set { m_TransactionID = value; }
        }

        /// <summary>
        /// With EmitDefaultValue set to false, a null, zero or false value is omitted from the
        /// serialized form instead of being written.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string RunningConstructID
        {
            get { return m_RunningConstructID; }
            set { m_RunningConstructID = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string RunningWorkFlowItemID
        {
            get { return m_RunningWorkFlowItemID; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string RunningWorkFlowInstanceID
        {
            get { return m_RunningWorkFlowInstanceID; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string RetryInstanceID
        {
            get { return m_RetryInstanceID; }
            set { m_RetryInstanceID = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string Name
        {
            get { return m_Name; }
        }
        
        [DataMember]
        public ConstructType ConstructType
        {
            get { return m_ConstructType; }
        }

        [DataMember(EmitDefaultValue = false)]
        public WorkFlowItemExecutionStatus Status
        {
            get { return m_Status; }
            // Each assignment restamps StatusUpdatedAt and raises the event, even when the new
            // value equals the old one.
            set 
            {
                WorkFlowItemExecutionStatus OldStatus = m_Status;
                m_StatusUpdatedAt = DateTime.UtcNow;

                m_Status = value;

                switch (m_Status)
                {
                    //These do not start execution
                    case WorkFlowItemExecutionStatus.NotRun:
                    // Waiting states keep the previous times, so re-queuing an item does not reset
                    // its StartedAt.
                    case WorkFlowItemExecutionStatus.Queued:
                    case WorkFlowItemExecutionStatus.WaitingForAgent:
                        break;

                    //These mean we're startIng execution
                    case WorkFlowItemExecutionStatus.Running:
                        // Running, then Completed at a later time, gives EndedAt minus StartedAt
                        // as the run time. A second Running overwrites StartedAt.
                        m_StartedAt = m_StatusUpdatedAt;
                        break;

                    //These mean we're no longer in execution
                    case WorkFlowItemExecutionStatus.Completed:
                    case WorkFlowItemExecutionStatus.Failure:
                    case WorkFlowItemExecutionStatus.Paused:
                        // Pausing records an end time. A later Running moves StartedAt but leaves
                        // this EndedAt in place until the next ending status.
                        m_EndedAt = m_StatusUpdatedAt;
                        break;
                    // Any status not listed here leaves StartedAt and EndedAt untouched.
                    case WorkFlowItemExecutionStatus.Manual:
                    case WorkFlowItemExecutionStatus.Skipped:
                    case WorkFlowItemExecutionStatus.Retry:
                        m_EndedAt = m_StatusUpdatedAt;
                        break;

                    //These mean an item completlely skipped execution
                    case WorkFlowItemExecutionStatus.Completed_NoExecution:
                        // Start and end are the same moment, so an item that never executed shows
                        // zero duration.
                        m_StartedAt = m_StatusUpdatedAt;
                        m_EndedAt = m_StatusUpdatedAt;
                        break;
                }

                // Listeners get the prior status, so they can tell transitions apart, such as
                // Running to Completed versus Queued to Completed_NoExecution.
                if (OnWorkflowItemInstanceStatusChanged != null)
                    OnWorkflowItemInstanceStatusChanged(this, OldStatus);
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public string StatusText
        {
            get { return m_StatusText; }
            set { m_StatusText = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public DateTime StatusUpdatedAt
        {
            get { return m_StatusUpdatedAt; }
        }

        [DataMember(EmitDefaultValue = false)]
        public DateTime EndedAt
        {
            get { return m_EndedAt; }
        }

        [DataMember(EmitDefaultValue = false)]
        public DateTime StartedAt
        {
            get { return m_StartedAt; }
        }

        [DataMember(EmitDefaultValue = false)]
        public uint ProgressPercentage
        {
            get { return m_ProgressPercentage; }
            set { m_ProgressPercentage = value; }
        }

        //A console application, for example, which the CanLog property would be false.
        [DataMember(EmitDefaultValue = false)]
        public bool CanLog
        {
            get { return m_CanLog; }
            set { m_CanLog = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string AgentID
        {
            get { return m_AgentID; }
            set { m_AgentID = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string AgentSessionID
        {
            get { return m_AgentSessionID; }
            set { m_AgentSessionID = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string TriggeringAgentID
        {
            get { return m_TriggeringAgentID; }
            set { m_TriggeringAgentID = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string LastInlineConditionAgentID
        {
            get { return m_LastInlineConditionAgentID; }
            set { m_LastInlineConditionAgentID = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string PreviousExecutionAgentID
        {
            get { return m_PreviousExecutionAgentID; }
            set { m_PreviousExecutionAgentID = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string DefaultAgentID
        {
            get { return m_DefaultAgentID; }
            set { m_DefaultAgentID = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string VariableAgentID
        {
            get { return m_VariableAgentID; }
            set { m_VariableAgentID = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public AutomationConstruct RunningConstruct
        {
            get { return m_RunningConstruct; }
            set
            {
                m_RunningConstruct = value;
                // A non-null construct replaces the instance's Name with the construct's name;
                // assigning null leaves Name unchanged.
                if (RunningConstruct != null)
                    m_Name = m_RunningConstruct.Name;
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public AutomationConstruct Agent
        {
            get { return m_Agent; }
            set { m_Agent = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public AgentPropertiesConstruct AgentProperties
        {
            get { return m_AgentProperties; }
            set { m_AgentProperties = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string Output
        {
            get { return m_Output; }
            set { m_Output = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public List<String> IgnoredErrors
        {
            // Returns the stored list itself, so callers' additions change this instance's data
            // directly.
            get { return m_IgnoredErrors; }
            set { m_IgnoredErrors = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public List<ConstructExecutionResult> PotentialErrors
        {
            get { return m_PotentialErrors; }
            set { m_PotentialErrors = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public bool RegisterInstance
        {
            get { return m_RegisterInstance; }
            set { m_RegisterInstance = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public List<String> ItemVariables
        {
            get { return m_ItemVariables; }
            set { m_ItemVariables = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public VariableListDataConstruct VariableData
        {
            get { return m_VariableData; }
            set { m_VariableData = value; }
        }

        #endregion
    }
}
