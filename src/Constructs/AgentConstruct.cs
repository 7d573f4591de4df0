namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// An agent: a machine that runs tasks, processes and conditions for the server.
    /// </summary>
    public class AgentConstruct : AutomationConstruct
    {
        #region Fields
        private AgentType m_AgentType = AgentType.Normal;
        private AgentUpgradeStep m_AgentUpgradeStep = AgentUpgradeStep.None;
        private string m_IDWhenLastConnected = string.Empty;
        private string m_SubstitutionID = string.Empty;
        private int m_UTCHourOffset = 0;
        private int m_UTCMinuteOffset = 0;
        private bool m_DST = false;
        #endregion

        #region Constructors
        public AgentConstruct()
        {
            Type = ConstructType.Agent;
        }
        #endregion

        #region Properties
        public AgentType AgentType { get => m_AgentType; set => m_AgentType = value; }
        public AgentUpgradeStep AgentUpgradeStep { get => m_AgentUpgradeStep; set => m_AgentUpgradeStep = value; }
        /// <summary>
        /// The agent ID the agent connected with last; differs from ID after the agent was re-registered.
        /// </summary>
        public string IDWhenLastConnected { get => m_IDWhenLastConnected; set => m_IDWhenLastConnected = value; }
        /// <summary>
        /// The agent or agent group that stands in for this agent; empty when none.
        /// </summary>
        public string SubstitutionID { get => m_SubstitutionID; set => m_SubstitutionID = value; }
        public int UTCHourOffset { get => m_UTCHourOffset; set => m_UTCHourOffset = value; }
        public int UTCMinuteOffset { get => m_UTCMinuteOffset; set => m_UTCMinuteOffset = value; }
        public bool DST { get => m_DST; set => m_DST = value; }
        #endregion
    }
}
