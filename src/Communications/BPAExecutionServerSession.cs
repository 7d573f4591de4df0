using System.Collections.Generic;

using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF;

namespace BelveNex.Communications.Server
{
    /// <summary>
    /// One client's session with the server, created by OpenSessionRequest and kept by
    /// BPAExecutionServerWCFServer until CloseSessionRequest. The messages the server sends the
    /// agent wait in AgentMessageQueue until the agent asks for them.
    /// </summary>
    public class BPAExecutionServerSession
    {
        #region Public Properties
        public string SessionID { get; set; }
        public ClientType ClientType { get; set; }
        public string ClientVersion { get; set; }
        public string ClientIP { get; set; }
        public string ClientHostname { get; set; }
        public string User { get; set; }
        public bool Isx64 { get; set; }
        public bool Authenticated { get; set; }
        public AgentConstruct Agent { get; set; }
        public List<MessageBase> AgentMessageQueue { get; } = new List<MessageBase>();
        public AgentMetrics LatestMetrics { get; set; }
        #endregion
    }
}
