/*
 * Holds the state every stored construct shares: its kind, whether it is enabled or empty, its
 * folder path, its staging level and the result and counters of its last run. The XmlInclude and
 * KnownType attributes list the derived classes, so XmlSerializer and DataContractSerializer can
 * write and read a subclass through a member or list typed as AutomationConstruct, such as
 * ConstructCollection. A derived class the list leaves out cannot be read back through the base
 * type. Agent, agent group and properties constructs set Type in their constructors, and
 * AutomationObjectInfoConstruct copies it from another construct.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using BelveNex.Triggers;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// Base of the constructs the data manager stores and hands out (GetRecord, ConstructCollection):
    /// their kind, state and the result of their last run.
    /// </summary>
    [XmlInclude(typeof(AgentConstruct)), KnownType(typeof(AgentConstruct))]
    [XmlInclude(typeof(AgentGroupConstruct)), KnownType(typeof(AgentGroupConstruct))]
    [XmlInclude(typeof(AutomationObjectInfoConstruct)), KnownType(typeof(AutomationObjectInfoConstruct))]
    [XmlInclude(typeof(FolderConstruct)), KnownType(typeof(FolderConstruct))]
    [XmlInclude(typeof(IWorkFlowItemConstruct)), KnownType(typeof(IWorkFlowItemConstruct))]
    [XmlInclude(typeof(TaskConstruct)), KnownType(typeof(TaskConstruct))]
    [XmlInclude(typeof(ProcessConstruct)), KnownType(typeof(ProcessConstruct))]
    [XmlInclude(typeof(WorkFlowConstruct)), KnownType(typeof(WorkFlowConstruct))]
    [XmlInclude(typeof(TriggerConstruct)), KnownType(typeof(TriggerConstruct))]
    [XmlInclude(typeof(ScheduleTriggerConstruct)), KnownType(typeof(ScheduleTriggerConstruct))]
    [XmlInclude(typeof(DatabaseTriggerConstruct)), KnownType(typeof(DatabaseTriggerConstruct))]
    [XmlInclude(typeof(EmailTriggerConstruct)), KnownType(typeof(EmailTriggerConstruct))]
    [XmlInclude(typeof(EventLogTriggerConstruct)), KnownType(typeof(EventLogTriggerConstruct))]
    [XmlInclude(typeof(FileTriggerConstruct)), KnownType(typeof(FileTriggerConstruct))]
    [XmlInclude(typeof(IdleTriggerConstruct)), KnownType(typeof(IdleTriggerConstruct))]
    [XmlInclude(typeof(KeyTriggerConstruct)), KnownType(typeof(KeyTriggerConstruct))]
    [XmlInclude(typeof(PerformanceTriggerConstruct)), KnownType(typeof(PerformanceTriggerConstruct))]
    [XmlInclude(typeof(ProcessTriggerConstruct)), KnownType(typeof(ProcessTriggerConstruct))]
    [XmlInclude(typeof(ServiceTriggerConstruct)), KnownType(typeof(ServiceTriggerConstruct))]
    [XmlInclude(typeof(SharePointTriggerConstruct)), KnownType(typeof(SharePointTriggerConstruct))]
    [XmlInclude(typeof(SNMPTriggerConstruct)), KnownType(typeof(SNMPTriggerConstruct))]
    [XmlInclude(typeof(StartupTriggerConstruct)), KnownType(typeof(StartupTriggerConstruct))]
    [XmlInclude(typeof(WindowTriggerConstruct)), KnownType(typeof(WindowTriggerConstruct))]
    [XmlInclude(typeof(WMITriggerConstruct)), KnownType(typeof(WMITriggerConstruct))]
    [XmlInclude(typeof(UserConstruct)), KnownType(typeof(UserConstruct))]
    [XmlInclude(typeof(UserGroupConstruct)), KnownType(typeof(UserGroupConstruct))]
    [XmlInclude(typeof(ItemPermissionsConstruct)), KnownType(typeof(ItemPermissionsConstruct))]
    [XmlInclude(typeof(SystemPermissionsConstruct)), KnownType(typeof(SystemPermissionsConstruct))]
    [XmlInclude(typeof(WorkflowPropertiesConstruct)), KnownType(typeof(WorkflowPropertiesConstruct))]
    [XmlInclude(typeof(WorkflowItemPropertiesConstruct)), KnownType(typeof(WorkflowItemPropertiesConstruct))]
    [XmlInclude(typeof(AgentPropertiesConstruct)), KnownType(typeof(AgentPropertiesConstruct))]
    [XmlInclude(typeof(TaskPropertiesConstruct)), KnownType(typeof(TaskPropertiesConstruct))]
    [XmlInclude(typeof(ServerPropertiesConstruct)), KnownType(typeof(ServerPropertiesConstruct))]
    [XmlInclude(typeof(InstanceConstruct)), KnownType(typeof(InstanceConstruct))]
    [XmlInclude(typeof(ExecutionEventConstruct)), KnownType(typeof(ExecutionEventConstruct))]
    [XmlInclude(typeof(BPASystemConstruct)), KnownType(typeof(BPASystemConstruct))]
    public class AutomationConstruct : ObjectConstruct
    {
        #region Fields
        // Stays UNDEFINED unless a derived constructor or caller sets it; BPASystemConstruct and
        // the no-argument AutomationObjectInfoConstruct constructor leave it unset.
        private ConstructType m_Type = ConstructType.UNDEFINED;
        // New constructs start enabled; AutomationObjectInfoConstruct copies this flag along with
        // the identity fields.
        private bool m_Enabled = true;
        private bool m_Empty = false;
        private string m_Path = string.Empty;
        // Zero passes an agent's staging check only when its LowestCompletionState is zero or
        // less; with LowestCompletionState 2, a construct at 1 is not run and one at 2 or 3 is.
        private int m_CompletionState = 0;
        // The three timestamps start at DateTime.MinValue, so a construct that has never run or
        // been modified keeps that value until one is assigned.
        private DateTime m_LastModifiedOn = DateTime.MinValue;
        private DateTime m_StartedOn = DateTime.MinValue;
        private DateTime m_EndedOn = DateTime.MinValue;
        // ResultCode, ResultText and the two counters start at zero and empty; nothing in this
        // class updates them.
        private int m_ResultCode = 0;
        private string m_ResultText = string.Empty;
        private int m_SuccessCount = 0;
        private int m_FailureCount = 0;
        #endregion

        #region Properties
        // Aliases in ConstructType share values with their kind, so comparing this property with
        // TaskConstruct or TASK matches Task alike.
        public ConstructType Type { get => m_Type; set => m_Type = value; }
        public bool Enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// True when the construct holds nothing to run (e.g. a task without steps).
        /// </summary>
        public bool Empty { get => m_Empty; set => m_Empty = value; }
        /// <summary>
        /// The folder path of the construct, as the data manager's GetPath gives it.
        /// </summary>
        public string Path { get => m_Path; set => m_Path = value; }
        /// <summary>
        /// The construct's development stage; an agent may require a lowest one (staging).
        /// </summary>
        public int CompletionState { get => m_CompletionState; set => m_CompletionState = value; }
        // AutomationObjectInfoConstruct copies none of these run fields, so an info copy always
        // shows the defaults here, not the source construct's last run.
        public DateTime LastModifiedOn { get => m_LastModifiedOn; set => m_LastModifiedOn = value; }
        public DateTime StartedOn { get => m_StartedOn; set => m_StartedOn = value; }
        public DateTime EndedOn { get => m_EndedOn; set => m_EndedOn = value; }
        public int ResultCode { get => m_ResultCode; set => m_ResultCode = value; }
        public string ResultText { get => m_ResultText; set => m_ResultText = value; }
        // SuccessCount and FailureCount are independent counters; this class neither adds them up
        // nor keeps them in step with ResultCode.
        public int SuccessCount { get => m_SuccessCount; set => m_SuccessCount = value; }
        public int FailureCount { get => m_FailureCount; set => m_FailureCount = value; }
        #endregion
    }
}
