using System;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// What an audit event records.
    /// </summary>
    public enum AuditEventType
    {
        ClientConnect = 0,
        ClientDisconnect,
        ClientConnectAttempt,
        Rename,
        Add,
        AgentUpgrade
    }

    /// <summary>
    /// One audited event (a client connecting or refused, an agent added, renamed or upgraded):
    /// when, what, on which construct (ConstructID, Name), by whom and over which connection.
    /// </summary>
    public class AuditEventConstruct : ObjectConstruct
    {
        #region Fields
        private DateTime m_EventDateTime = DateTime.UtcNow;
        private AuditEventType m_EventType = AuditEventType.ClientConnect;
        private string m_ConstructID = string.Empty;
        private string m_UserName = string.Empty;
        private string m_ConnectionID = string.Empty;
        private string m_Description = string.Empty;
        #endregion

        #region Properties
        public DateTime EventDateTime { get => m_EventDateTime; set => m_EventDateTime = value; }
        public AuditEventType EventType { get => m_EventType; set => m_EventType = value; }
        public string ConstructID { get => m_ConstructID; set => m_ConstructID = value; }
        public string UserName { get => m_UserName; set => m_UserName = value; }
        public string ConnectionID { get => m_ConnectionID; set => m_ConnectionID = value; }
        public string Description { get => m_Description; set => m_Description = value; }
        #endregion
    }
}
