/*
 * Checks WCFCommunicationBridge end to end over net.tcp on loopback. Each test gets a bridge on a
 * free port, whose execution server is a transparent proxy that answers one trigger query, and a
 * client channel that acts as the management server. One test sends a management call through the
 * bridge to that proxy. The other posts a message from the bridge to management clients and polls
 * it from an opened bridge session.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using BelveNex.CommunicationBridge;
using BelveNex.Communications.Server;
using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.CommunicationBridge
{
    public class WCFCommunicationBridgeTests : IDisposable
    {
        #region Test Implementor
        /// <summary>An IExecutionServer that answers GetTriggersAssignedToAgentRequested with one schedule trigger named after the agent; any other call fails.</summary>
        private class TestImplementor : RealProxy
        {
            public TestImplementor() : base(typeof(IExecutionServer)) { }

            /// <summary>
            /// Every call on the transparent proxy arrives here as a message. A ReturnMessage built
            /// from an exception makes the proxied call throw it. For example, Args[0] "agent-1"
            /// yields one ScheduleTriggerConstruct named "trigger of agent-1".
            /// </summary>
            public override IMessage Invoke(IMessage theMessage)
            {
                IMethodCallMessage theCall = (IMethodCallMessage)theMessage;
                if (theCall.MethodName != nameof(IExecutionServer.GetTriggersAssignedToAgentRequested))
                    return new ReturnMessage(new NotImplementedException(), theCall);
                List<TriggerConstruct> theTriggers = new List<TriggerConstruct> { new ScheduleTriggerConstruct { Name = "trigger of " + theCall.Args[0] } };
                return new ReturnMessage(theTriggers, null, 0, theCall.LogicalCallContext, theCall);
            }
        }
        #endregion

        private readonly WCFCommunicationBridge m_Bridge = new WCFCommunicationBridge();
        private readonly ChannelFactory<ICommunicationBridgeService> m_Factory;
        private readonly ICommunicationBridgeService m_ManagementServer;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own bridge on a fresh
        /// port. Port and ExecutionServer are set before Init and Connect.
        /// </summary>
        public WCFCommunicationBridgeTests()
        {
            m_Bridge.Port = Communications.BPAExecutionServerWCFServerTests.FreePort();

            m_Bridge.ExecutionServer = (IExecutionServer)new TestImplementor().GetTransparentProxy();
            m_Bridge.Init();
            m_Bridge.Connect();

            // The address joins loopback, the bridge's port and its SERVICE_PATH, with no
            // transport security to match the bridge's side.
            m_Factory = new ChannelFactory<ICommunicationBridgeService>(new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:" + m_Bridge.Port + "/" + WCFCommunicationBridge.SERVICE_PATH);
            m_ManagementServer = m_Factory.CreateChannel();
        }

        /// <summary>
        /// Abort drops the client channel without a closing exchange; the bridge is then
        /// disconnected after each test.
        /// </summary>
        public void Dispose()
        {
            m_Factory.Abort();
            m_Bridge.Disconnect();
        }

        [Fact]
        public void ManagementServerCallReachesTheExecutionServer()
        {
            List<TriggerConstruct> theTriggers = m_ManagementServer.GetTriggersAssignedToAgentRequested("agent-1");

            Assert.Equal("trigger of agent-1", Assert.IsType<ScheduleTriggerConstruct>(Assert.Single(theTriggers)).Name);
        }

        [Fact]
        public void MessageToAllManagementClientsIsFetchedOnce()
        {
            // The session ID returned here is what the queries below poll with.
            string SessionID = m_ManagementServer.OpenBridgeSessionRequest();

            m_Bridge.SendMessageToAllClientsOfTypeRequested(new NotifyOfMetricsReportedRequestMessage { Metrics = new ExecutionServerMetrics { ConnectedAgentsCount = 2 } }, ClientType.Management);

            // The message was sent for ClientType.Management, and the test expects it to come back
            // marked ManagementConsole. The second query finding nothing shows it is handed out
            // once.
            BridgeMessage theMessage = Assert.Single(m_ManagementServer.QueryBridgeMessagesRequest(SessionID));
            Assert.Equal(ClientType.ManagementConsole, theMessage.ClientType);
            Assert.Equal(2, Assert.IsType<NotifyOfMetricsReportedRequestMessage>(theMessage.Message).Metrics.ConnectedAgentsCount);
            Assert.Empty(m_ManagementServer.QueryBridgeMessagesRequest(SessionID));
        }
    }
}
