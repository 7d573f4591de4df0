using BelveNex.Messages.WCF;

namespace BelveNex.Communications.Server
{
    /// <summary>
    /// What the server tells its management clients about one connected agent.
    /// </summary>
    public class ConnectionInformation
    {
        #region Public Properties
        public string ConnectionID { get; set; }
        public string AgentID { get; set; }
        public string AgentName { get; set; }
        public ClientType ClientType { get; set; }
        public string ClientVersion { get; set; }
        public string ClientIP { get; set; }
        public string ClientHostname { get; set; }
        public bool Authenticated { get; set; }
        #endregion
    }
}
