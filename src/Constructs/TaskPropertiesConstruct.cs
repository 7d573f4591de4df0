/*
 * Run-settings record for a task. Its plain properties map one-to-one onto fields, with no checks
 * or side effects. The constructor only tags the construct type, so a new record holds the field
 * defaults listed here.
 */
namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// How a task runs on its agent: priority and failure handling. The *PropertiesSpecified flags
    /// mark which groups of settings a record sets.
    /// </summary>
    public class TaskPropertiesConstruct : AutomationConstruct
    {
        #region Fields
        /// <summary>
        /// Defaults are WaitForever with a wait timeout of 0, and Alert on failure;
        /// PriorityWaitTimeOut is an int with no range check.
        /// </summary>
        private PriorityAction m_PriorityAction = PriorityAction.WaitForever;
        private int m_PriorityWaitTimeOut = 0;
        private TaskFailureAction m_TaskFailureAction = TaskFailureAction.Alert;

        /// <summary>
        /// All four flags start false, and no setter in this class sets one, so a caller that fills
        /// a group must also set its flag.
        /// </summary>
        private bool m_LogonPropertiesSpecified = false;
        private bool m_PriorityPropertiesSpecified = false;
        private bool m_ErrorNotificationPropertiesSpecified = false;
        private bool m_ExecutionPropertiesSpecified = false;
        #endregion

        #region Constructors
        public TaskPropertiesConstruct()
        {
            Type = ConstructType.TaskPropertiesConstruct;
        }
        #endregion

        #region Properties
        public PriorityAction PriorityAction { get => m_PriorityAction; set => m_PriorityAction = value; }
        public int PriorityWaitTimeOut { get => m_PriorityWaitTimeOut; set => m_PriorityWaitTimeOut = value; }
        public TaskFailureAction TaskFailureAction { get => m_TaskFailureAction; set => m_TaskFailureAction = value; }

        public bool LogonPropertiesSpecified { get => m_LogonPropertiesSpecified; set => m_LogonPropertiesSpecified = value; }
        public bool PriorityPropertiesSpecified { get => m_PriorityPropertiesSpecified; set => m_PriorityPropertiesSpecified = value; }
        public bool ErrorNotificationPropertiesSpecified { get => m_ErrorNotificationPropertiesSpecified; set => m_ErrorNotificationPropertiesSpecified = value; }
        public bool ExecutionPropertiesSpecified { get => m_ExecutionPropertiesSpecified; set => m_ExecutionPropertiesSpecified = value; }
        #endregion
    }
}
