/*
 * Holds one workflow's run settings as a plain data record with no logic. Each private field backs
 * one public read/write property. Four flags record which groups of settings the record actually
 * sets. The data manager stores an instance in its own table as XML through XmlSerializer. It
 * reads, by reflection, any property whose name a table lists as a filter column.
 */
using BelveNex.Utilities.v11;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// How a workflow runs: its default agent, concurrency and priority, retries, timeout and
    /// failure e-mail. The *PropertiesSpecified flags mark which groups of settings a record sets.
    /// </summary>
    public class WorkflowPropertiesConstruct : AutomationConstruct
    {
        #region Constants
        /// <summary>
        /// The parent ID of the server-wide workflow properties record.
        /// </summary>
        public const string _ID = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
        #endregion

        #region Fields
        /// <summary>
        /// These initializers are the values a new record starts with. XmlSerializer builds records
        /// through the parameterless constructor, so any setting absent from the stored XML keeps
        /// its initializer here.
        /// </summary>
        private string m_DefaultAgentID = string.Empty;
        private CountLimitationType m_ConcurrencyType = CountLimitationType.Unlimited;
        /// <summary>
        /// This starts at 1 even though the default concurrency type is Unlimited. Nothing in this
        /// class ties the two settings together.
        /// </summary>
        private int m_MaxWorkflowInstances = 1;
        private PriorityAction m_PriorityAction = PriorityAction.Enqueue;
        private int m_PriorityWaitTimeOut = 0;
        private WorkflowFailureAction m_WorkflowFailureAction = WorkflowFailureAction.Continue;
        private bool m_RetryOnFailure = false;
        private int m_RetryCount = 0;
        private int m_RetryDelay = 0;
        private bool m_ResumeFromFailure = false;
        private bool m_DisableOnFailure = false;
        /// <summary>
        /// With the defaults the timeout is off and zero. Its unit is held separately in
        /// m_TimeoutUnit and starts at minutes.
        /// </summary>
        private bool m_TimeoutEnabled = false;
        private int m_Timeout = 0;
        private TimeMeasure m_TimeoutUnit = TimeMeasure.Minutes;
        private string m_ErrorNotifyEmailFromAddress = string.Empty;
        private string m_ErrorNotifyEmailToAddress = string.Empty;

        /// <summary>
        /// All four flags default to false. Nothing here raises a flag from the other fields, so
        /// code that fills a group must also set that group's flag.
        /// </summary>
        private bool m_DefaultAgentPropertiesSpecified = false;
        private bool m_PriorityPropertiesSpecified = false;
        private bool m_TimeoutPropertiesSpecified = false;
        private bool m_ErrorNotificationPropertiesSpecified = false;
        #endregion

        #region Constructors
        /// <summary>
        /// This type is the one the data manager's TableOf(ConstructType) maps to
        /// workflowpropertiesconstructs, the same table its class list maps this class to. Queries
        /// by type and saves by class therefore meet in one table.
        /// </summary>
        public WorkflowPropertiesConstruct()
        {
            Type = ConstructType.WorkflowProperties;
        }
        #endregion

        #region Properties
        /// <summary>
        /// These properties pass values through without validation, so negative counts or empty IDs
        /// and addresses are kept as given. When Save writes a filter column named after one of
        /// them, enums go in as integers and booleans as 0 or 1.
        /// </summary>
        public string DefaultAgentID { get => m_DefaultAgentID; set => m_DefaultAgentID = value; }
        public CountLimitationType ConcurrencyType { get => m_ConcurrencyType; set => m_ConcurrencyType = value; }
        public int MaxWorkflowInstances { get => m_MaxWorkflowInstances; set => m_MaxWorkflowInstances = value; }
        public PriorityAction PriorityAction { get => m_PriorityAction; set => m_PriorityAction = value; }
        public int PriorityWaitTimeOut { get => m_PriorityWaitTimeOut; set => m_PriorityWaitTimeOut = value; }
        public WorkflowFailureAction WorkflowFailureAction { get => m_WorkflowFailureAction; set => m_WorkflowFailureAction = value; }
        public bool RetryOnFailure { get => m_RetryOnFailure; set => m_RetryOnFailure = value; }
        public int RetryCount { get => m_RetryCount; set => m_RetryCount = value; }
        public int RetryDelay { get => m_RetryDelay; set => m_RetryDelay = value; }
        public bool ResumeFromFailure { get => m_ResumeFromFailure; set => m_ResumeFromFailure = value; }
        public bool DisableOnFailure { get => m_DisableOnFailure; set => m_DisableOnFailure = value; }
        public bool TimeoutEnabled { get => m_TimeoutEnabled; set => m_TimeoutEnabled = value; }
        public int Timeout { get => m_Timeout; set => m_Timeout = value; }
        public TimeMeasure TimeoutUnit { get => m_TimeoutUnit; set => m_TimeoutUnit = value; }
        public string ErrorNotifyEmailFromAddress { get => m_ErrorNotifyEmailFromAddress; set => m_ErrorNotifyEmailFromAddress = value; }
        public string ErrorNotifyEmailToAddress { get => m_ErrorNotifyEmailToAddress; set => m_ErrorNotifyEmailToAddress = value; }

        public bool DefaultAgentPropertiesSpecified { get => m_DefaultAgentPropertiesSpecified; set => m_DefaultAgentPropertiesSpecified = value; }
        public bool PriorityPropertiesSpecified { get => m_PriorityPropertiesSpecified; set => m_PriorityPropertiesSpecified = value; }
        public bool TimeoutPropertiesSpecified { get => m_TimeoutPropertiesSpecified; set => m_TimeoutPropertiesSpecified = value; }
        public bool ErrorNotificationPropertiesSpecified { get => m_ErrorNotificationPropertiesSpecified; set => m_ErrorNotificationPropertiesSpecified = value; }
        #endregion
    }
}
