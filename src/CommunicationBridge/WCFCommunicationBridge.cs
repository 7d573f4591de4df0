/*
 * Serves the inter-server WCF endpoint and buffers the messages meant for management clients, one
 * buffer per open management server session. Init builds a ServiceHost around one
 * CommunicationBridgeService instance that is given this bridge. Connect opens that host, and
 * Disconnect closes it and drops every session. Each send wraps the message in a BridgeMessage and
 * adds that same object to every open session's list. TakeMessages hands back a copy of a
 * session's list and then empties it. Every access to m_Sessions happens under a lock on the
 * dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml;

using BelveNex.Communications.Server;
using BelveNex.Messages.WCF;

namespace BelveNex.CommunicationBridge
{
    /// <summary>
    /// The communication bridge over WCF. Connect opens a NetTcp endpoint (no security) on Port,
    /// on all of the machine's addresses, that serves ICommunicationBridgeService: the management
    /// server's IExecutionServer calls go to ExecutionServer, and the messages sent to the
    /// management clients wait in each open management server session until that session fetches
    /// them with QueryBridgeMessagesRequest. Messages sent while no session is open are dropped.
    /// </summary>
    public class WCFCommunicationBridge : CommunicationBridgeBase
    {
        #region Constants
        public const string SERVICE_PATH = "BPACommunicationBridge";
        #endregion

        #region Private Fields
        /// <summary>
        /// Maps each session ID to the messages that session has not fetched yet.
        /// </summary>
        private readonly Dictionary<string, List<BridgeMessage>> m_Sessions = new Dictionary<string, List<BridgeMessage>>();
        private ServiceHost m_ServiceHost = null;
        #endregion

        #region Connection
        public override void Init()
        {
            NetTcpBinding theBinding = new NetTcpBinding(SecurityMode.None);
            // Workflows and variable data can be large.
            theBinding.MaxReceivedMessageSize = int.MaxValue;
            // Max quotas raise the XML reader limits together with MaxReceivedMessageSize, so
            // large messages can also be read.
            theBinding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;

            m_ServiceHost = new ServiceHost(new CommunicationBridgeService(this), new Uri("net.tcp://localhost:" + Port + "/" + SERVICE_PATH));
            m_ServiceHost.AddServiceEndpoint(typeof(ICommunicationBridgeService), theBinding, "");
        }

        /// <summary>
        /// Init must run first, because it builds the host that is handed on here.
        /// </summary>
        public override void Connect()
        {
            BPAExecutionServerWCFServer.OpenHost(m_ServiceHost);
        }

        public override void Disconnect()
        {
            // The null check lets Disconnect run even if Init never did.
            if (m_ServiceHost != null)
                m_ServiceHost.Close();
            lock (m_Sessions)
            {
                // Queued messages are discarded, and old session IDs then fault in TakeMessages.
                m_Sessions.Clear();
            }
        }
        #endregion

        #region To The Management Clients
        public override void SendMessageToAllClientsOfTypeRequested(MessageBase Message, ClientType theClientType)
        {
            // ClientConnectionID stays null here.
            Enqueue(new BridgeMessage { ClientType = theClientType, Message = Message });
        }

        public override void SendMessageToSpecificClientRequested(MessageBase Message, string ConnectionID)
        {
            // ClientType stays null here, which marks the message as meant for one connection.
            Enqueue(new BridgeMessage { ClientConnectionID = ConnectionID, Message = Message });
        }

        private void Enqueue(BridgeMessage theMessage)
        {
            lock (m_Sessions)
            {
                foreach (List<BridgeMessage> theQueue in m_Sessions.Values)
                {
                    theQueue.Add(theMessage);
                }
            }
        }
        #endregion

        #region Management Server Sessions
        internal string OpenSession()
        {
            string SessionID = Guid.NewGuid().ToString();
            lock (m_Sessions)
            {
                m_Sessions.Add(SessionID, new List<BridgeMessage>());
            }
            return SessionID;
        }

        internal void CloseSession(string SessionID)
        {
            lock (m_Sessions)
            {
                // Dictionary.Remove throws on a null key, so null is mapped to an empty string;
                // unknown IDs are ignored, so a repeated close does no harm.
                m_Sessions.Remove(SessionID ?? string.Empty);
            }
        }

        internal List<BridgeMessage> TakeMessages(string SessionID)
        {
            lock (m_Sessions)
            {
                List<BridgeMessage> theQueue;
                // The null check avoids ArgumentNullException from TryGetValue. A closed or
                // unknown session reaches the caller as a WCF fault.
                if (SessionID == null || !m_Sessions.TryGetValue(SessionID, out theQueue))
                    throw new FaultException("Unknown session ID: " + SessionID);
                // The copy comes before Clear so the returned list keeps its items. Both steps run
                // under the lock, so a concurrent Enqueue lands in this batch or the next one.
                List<BridgeMessage> theMessages = theQueue.ToList();
                theQueue.Clear();
                return theMessages;
            }
        }
        #endregion
    }
}
