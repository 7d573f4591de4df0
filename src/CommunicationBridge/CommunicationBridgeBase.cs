using System.Collections.Generic;

using BelveNex.Constructs.v11;
using BelveNex.Communications.Server;
using BelveNex.Messages.WCF;

namespace BelveNex.CommunicationBridge
{
    /// <summary>
    /// The execution server's link to the management server. The execution server hands itself
    /// (ExecutionServer), the inter-server Port and its ServerProperties to the bridge, then calls
    /// Init and Connect on start and Disconnect on stop. The management server's requests reach
    /// the ExecutionServer through the bridge; the execution server's notifications for the
    /// management clients go out through SendMessageToAllClientsOfTypeRequested and
    /// SendMessageToSpecificClientRequested.
    /// </summary>
    public abstract class CommunicationBridgeBase
    {
        #region Public Properties
        public IExecutionServer ExecutionServer { get; set; }
        public int Port { get; set; }
        public ServerPropertiesConstruct ServerProperties { get; set; }
        #endregion

        #region Connection
        public abstract void Init();
        public abstract void Connect();
        public abstract void Disconnect();
        #endregion

        #region To The Management Clients
        /// <summary>
        /// Sends the message to every management client of the given type.
        /// </summary>
        public abstract void SendMessageToAllClientsOfTypeRequested(MessageBase Message, ClientType theClientType);

        /// <summary>
        /// Sends the message to the one management client with the given connection ID.
        /// </summary>
        public abstract void SendMessageToSpecificClientRequested(MessageBase Message, string ConnectionID);
        #endregion

        #region From The Execution Server
        public virtual List<ConnectionInformation> GetConnectedAgentInfoListRequested()
        {
            return ExecutionServer.GetConnectedAgentInfoListRequested();
        }
        #endregion
    }
}
