namespace BelveNex.Constructs.v11.Licensing
{
    /// <summary>
    /// What a licence key grants, as the licensing component reports it.
    /// </summary>
    public class LicenseKeyInfo
    {
        #region Fields
        private string m_LicenseKey = string.Empty;
        private string m_HardwareID = string.Empty;
        private bool m_IsKeyValid = false;
        private bool m_PrimaryExecutionServer = false;
        private int m_BPA_Agent = 0;
        private bool m_ProcessAgentsEnabled = false;
        #endregion

        #region Properties
        public string LicenseKey { get => m_LicenseKey; set => m_LicenseKey = value; }
        public string HardwareID { get => m_HardwareID; set => m_HardwareID = value; }
        public bool IsKeyValid { get => m_IsKeyValid; set => m_IsKeyValid = value; }
        /// <summary>
        /// True when the key licenses this server as the primary execution server.
        /// </summary>
        public bool PrimaryExecutionServer { get => m_PrimaryExecutionServer; set => m_PrimaryExecutionServer = value; }
        /// <summary>
        /// The number of agents the key licenses.
        /// </summary>
        public int BPA_Agent { get => m_BPA_Agent; set => m_BPA_Agent = value; }
        public bool ProcessAgentsEnabled { get => m_ProcessAgentsEnabled; set => m_ProcessAgentsEnabled = value; }
        #endregion
    }
}
