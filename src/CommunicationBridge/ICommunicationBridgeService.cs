using System.Collections.Generic;
using System.ServiceModel;

using BelveNex.Communications.Server;
using BelveNex.Messages.WCF;

namespace BelveNex.CommunicationBridge
{
    /// <summary>
    /// The WCF contract of the inter-server endpoint that WCFCommunicationBridge opens: every
    /// IExecutionServer method, and the session and poll operations through which the management
    /// server fetches the messages the execution server sends its clients.
    /// </summary>
    [ServiceContract(Namespace = "http://www.contracts.example")]
    public interface ICommunicationBridgeService : IExecutionServer
    {
        #region Management Server Session
        /// <summary>
        /// Starts a session; messages sent from now on wait in it until fetched. Returns its ID.
        /// </summary>
        [OperationContract]
        string OpenBridgeSessionRequest();
        [OperationContract]
        void CloseBridgeSessionRequest(string SessionID);
        /// <summary>
        /// Returns the messages waiting in the session and empties it.
        /// </summary>
        [OperationContract]
        List<BridgeMessage> QueryBridgeMessagesRequest(string SessionID);
        #endregion
    }

    /// <summary>
    /// One message for the management server to hand on: to all of its clients of ClientType, or,
    /// when ClientType is null, to its client with ClientConnectionID.
    /// </summary>
    public class BridgeMessage
    {
        #region Public Properties
        public ClientType? ClientType { get; set; }
        public string ClientConnectionID { get; set; }
        public MessageBase Message { get; set; }
        #endregion
    }
}
