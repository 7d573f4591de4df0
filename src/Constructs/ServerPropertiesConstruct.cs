using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using BelveNex.BPAServer.DataManager.v11;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The settings all servers share, kept in the data store: triggering and workflow limits, step
    /// logging, log trimming (per log: keep rows younger than Count TimeFrame units; Never keeps
    /// all), the WCF certificate, notification settings and the server constants.
    /// </summary>
    public class ServerPropertiesConstruct : AutomationConstruct
    {
        #region Fields
        private string m_ServerID = string.Empty;
        private bool m_GlobalTriggering = true;
        private int m_MaximumRunningWorkflows = 0;
        private int m_WorkflowDelayAfterStartup = 0;
        private bool m_EnableStepLogging = false;
        private bool m_UseLowestCompletionState = false;
        private int m_LowestCompletionState = 0;

        private LogDatabaseTrimType m_TrimTimeFrame = LogDatabaseTrimType.Never;
        private int m_TrimCount = 30;
        private LogDatabaseTrimType m_InstancesTrimTimeFrame = LogDatabaseTrimType.Never;
        private int m_InstancesTrimCount = 30;
        private LogDatabaseTrimType m_TaskStepsTrimTimeFrame = LogDatabaseTrimType.Never;
        private int m_TaskStepsTrimCount = 30;
        private LogDatabaseTrimType m_AuditEventsTrimTimeFrame = LogDatabaseTrimType.Never;
        private int m_AuditEventsTrimCount = 30;

        private bool m_UseSSL = false;
        private StoreLocation m_CertStoreLocation = StoreLocation.LocalMachine;
        private StoreName m_CertStoreName = StoreName.My;
        private X509FindType m_CertSearchType = X509FindType.FindBySubjectName;
        private string m_CertSearchValue = string.Empty;

        private ConfigurationConstruct m_ConfigurationConstruct = new ConfigurationConstruct();
        private List<ConstantConstruct> m_Constants = new List<ConstantConstruct>();
        #endregion

        #region Properties
        public string ServerID { get => m_ServerID; set => m_ServerID = value; }
        /// <summary>
        /// Schedule triggers fire only while this is set.
        /// </summary>
        public bool GlobalTriggering { get => m_GlobalTriggering; set => m_GlobalTriggering = value; }
        /// <summary>
        /// The most workflow instances that run at once; 0 for no limit.
        /// </summary>
        public int MaximumRunningWorkflows { get => m_MaximumRunningWorkflows; set => m_MaximumRunningWorkflows = value; }
        /// <summary>
        /// Minutes after start before workflows are accepted; 0 accepts them at once.
        /// </summary>
        public int WorkflowDelayAfterStartup { get => m_WorkflowDelayAfterStartup; set => m_WorkflowDelayAfterStartup = value; }
        public bool EnableStepLogging { get => m_EnableStepLogging; set => m_EnableStepLogging = value; }
        /// <summary>
        /// When set, the server runs only constructs whose CompletionState is at least LowestCompletionState.
        /// </summary>
        public bool UseLowestCompletionState { get => m_UseLowestCompletionState; set => m_UseLowestCompletionState = value; }
        public int LowestCompletionState { get => m_LowestCompletionState; set => m_LowestCompletionState = value; }
        #endregion

        #region Log Trimming
        /// <summary>
        /// Execution events.
        /// </summary>
        public LogDatabaseTrimType TrimTimeFrame { get => m_TrimTimeFrame; set => m_TrimTimeFrame = value; }
        public int TrimCount { get => m_TrimCount; set => m_TrimCount = value; }
        public LogDatabaseTrimType InstancesTrimTimeFrame { get => m_InstancesTrimTimeFrame; set => m_InstancesTrimTimeFrame = value; }
        public int InstancesTrimCount { get => m_InstancesTrimCount; set => m_InstancesTrimCount = value; }
        public LogDatabaseTrimType TaskStepsTrimTimeFrame { get => m_TaskStepsTrimTimeFrame; set => m_TaskStepsTrimTimeFrame = value; }
        public int TaskStepsTrimCount { get => m_TaskStepsTrimCount; set => m_TaskStepsTrimCount = value; }
        public LogDatabaseTrimType AuditEventsTrimTimeFrame { get => m_AuditEventsTrimTimeFrame; set => m_AuditEventsTrimTimeFrame = value; }
        public int AuditEventsTrimCount { get => m_AuditEventsTrimCount; set => m_AuditEventsTrimCount = value; }
        #endregion

        #region Certificate
        /// <summary>
        /// When set, the WCF endpoints use the certificate found in CertStoreLocation/CertStoreName
        /// by CertSearchType and CertSearchValue.
        /// </summary>
        public bool UseSSL { get => m_UseSSL; set => m_UseSSL = value; }
        public StoreLocation CertStoreLocation { get => m_CertStoreLocation; set => m_CertStoreLocation = value; }
        public StoreName CertStoreName { get => m_CertStoreName; set => m_CertStoreName = value; }
        public X509FindType CertSearchType { get => m_CertSearchType; set => m_CertSearchType = value; }
        public string CertSearchValue { get => m_CertSearchValue; set => m_CertSearchValue = value; }
        #endregion

        #region Notification And Constants
        public ConfigurationConstruct ConfigurationConstruct { get => m_ConfigurationConstruct; set => m_ConfigurationConstruct = value; }
        /// <summary>
        /// The server constants every workflow sees.
        /// </summary>
        public List<ConstantConstruct> Constants { get => m_Constants; set => m_Constants = value; }
        #endregion
    }
}
