namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// An agent's settings; ParentID is the agent (or the server-wide record's parent). The
    /// *PropertiesSpecified flags mark which groups of settings a record sets.
    /// </summary>
    public class AgentPropertiesConstruct : AutomationConstruct
    {
        #region Fields
        private bool m_EnableStepLogging = false;
        private bool m_MonitorAgentConnection = true;
        private int m_AgentUpgradeTimeout = 30;
        private bool m_UseLowestCompletionState = false;
        private int m_LowestCompletionState = 0;
        private CredentialsArrayList m_Credentials = new CredentialsArrayList();

        private bool m_DefaultUserPropertiesSpecified = false;
        private bool m_IndicatorsPropertiesSpecified = false;
        private bool m_SNMPPropertiesSpecified = false;
        private bool m_SystemPropertiesSpecified = false;
        private bool m_SMTPPropertiesSpecified = false;
        private bool m_ProxyPropertiesSpecified = false;
        private bool m_StagingPropertiesSpecified = false;
        #endregion

        #region Constructors
        public AgentPropertiesConstruct()
        {
            Type = ConstructType.AgentPropertiesConstruct;
        }
        #endregion

        #region Properties
        public bool EnableStepLogging { get => m_EnableStepLogging; set => m_EnableStepLogging = value; }
        /// <summary>
        /// When set, the items running on the agent fail as soon as it disconnects.
        /// </summary>
        public bool MonitorAgentConnection { get => m_MonitorAgentConnection; set => m_MonitorAgentConnection = value; }
        /// <summary>
        /// Minutes an agent upgrade may take.
        /// </summary>
        public int AgentUpgradeTimeout { get => m_AgentUpgradeTimeout; set => m_AgentUpgradeTimeout = value; }
        /// <summary>
        /// When set, the agent runs only constructs whose CompletionState is at least LowestCompletionState.
        /// </summary>
        public bool UseLowestCompletionState { get => m_UseLowestCompletionState; set => m_UseLowestCompletionState = value; }
        public int LowestCompletionState { get => m_LowestCompletionState; set => m_LowestCompletionState = value; }
        public CredentialsArrayList Credentials { get => m_Credentials; set => m_Credentials = value; }

        public bool DefaultUserPropertiesSpecified { get => m_DefaultUserPropertiesSpecified; set => m_DefaultUserPropertiesSpecified = value; }
        public bool IndicatorsPropertiesSpecified { get => m_IndicatorsPropertiesSpecified; set => m_IndicatorsPropertiesSpecified = value; }
        public bool SNMPPropertiesSpecified { get => m_SNMPPropertiesSpecified; set => m_SNMPPropertiesSpecified = value; }
        public bool SystemPropertiesSpecified { get => m_SystemPropertiesSpecified; set => m_SystemPropertiesSpecified = value; }
        public bool SMTPPropertiesSpecified { get => m_SMTPPropertiesSpecified; set => m_SMTPPropertiesSpecified = value; }
        public bool ProxyPropertiesSpecified { get => m_ProxyPropertiesSpecified; set => m_ProxyPropertiesSpecified = value; }
        public bool StagingPropertiesSpecified { get => m_StagingPropertiesSpecified; set => m_StagingPropertiesSpecified = value; }
        #endregion
    }
}
