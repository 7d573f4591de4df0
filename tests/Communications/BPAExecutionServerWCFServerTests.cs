/*
 * Runs BPAExecutionServerWCFServer behind real TCP, HTTP and REST service hosts on free loopback
 * ports, with a test implementor in place of the execution server. Agents are WCF client channels
 * built per binding. Requests flow from the channel through the server, which keeps sessions, to
 * the implementor. The server also queues messages for a session, and agents collect them by
 * polling. The tests cover opening a session, fetching queued tasks once over either binding,
 * metrics reaching the session, and refusal of an unknown ConnectionID. FreePort is shared with
 * the communication bridge tests.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using BelveNex.Communications.Server;
using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Communications
{
    public class BPAExecutionServerWCFServerTests : IDisposable
    {
        #region Test Implementor
        /// <summary>Answers OpenSession, drains the queue as ExecutionServer.AgentMessagesAndCommBridgeEvents.cs does, and answers QueryAgentMessageQueue without looking at the session.</summary>
        private class TestImplementor : IBPAExecutionServer
        {
            /// <summary>
            /// The session comes by ref and is given the agent with ID = ClientID. That is what
            /// GetSessionFromAgentID("agent-1") later finds. The reply "answered agent-1" shows the
            /// call went through this implementor.
            /// </summary>
            public OpenSessionResponseMessage OpenSessionRequest(OpenSessionRequestMessage Request, ref BPAExecutionServerSession theSession)
            {
                theSession.Agent = new AgentConstruct { ID = Request.ClientID };
                return new OpenSessionResponseMessage { AgentName = "answered " + Request.ClientID, AuthenticationResultCode = AuthenticationResult.Succeeded };
            }
            public QueryAgentMessagesResponseMessage QueryAgentMessagesRequest(QueryAgentMessageQueueRequestMessage Request, BPAExecutionServerSession theSession)
            {
                QueryAgentMessagesResponseMessage theResponse = new QueryAgentMessagesResponseMessage();
                // Copying and clearing under one lock on the queue keeps a message queued
                // meanwhile from slipping in between AddRange and Clear. Such a message would
                // otherwise be lost, or be handed out twice. So a query made right after returns
                // empty.
                lock (theSession.AgentMessageQueue)
                {
                    theResponse.Messages.AddRange(theSession.AgentMessageQueue);
                    theSession.AgentMessageQueue.Clear();
                }
                return theResponse;
            }
            /// <summary>
            /// The members that throw make any call the tests do not expect fail instead of passing
            /// silently.
            /// </summary>
            public AuthenticateResponseMessage AuthenticateRequest(AuthenticateRequestMessage Request, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public void CloseSessionRequest(BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public NotifyOfTriggerFiringResponseMessage NotifyOfTriggerFiringRequest(NotifyOfTriggerFiringRequestMessage Request, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public NotifyOfTaskRunCompletedResponseMessage NotifyOfTaskRunCompletedRequest(NotifyOfTaskRunCompletedRequestMessage Request, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public NotifyOfProcessRunCompletedResponseMessage NotifyOfProcessRunCompletedRequest(NotifyOfProcessRunCompletedRequestMessage Request, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public UpdateInstanceStatusResponseMessage UpdateInstanceStatusRequest(UpdateInstanceStatusRequestMessage Request, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            /// <summary>
            /// This answers an empty response for any session. When the call in
            /// UnknownSessionIsRefused faults, the refusal must therefore come from the server
            /// before this point.
            /// </summary>
            public QueryAgentMessageQueueResponseMessage QueryAgentMessageQueueRequest(QueryAgentMessageQueueRequestMessage Request, BPAExecutionServerSession theSession) => new QueryAgentMessageQueueResponseMessage();
            public NotifyOfStepLoggingEventResponseMessage NotifyOfStepLoggingEventRequest(NotifyOfStepLoggingEventRequestMessage Request, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public GetTriggersForAgentResponseMessage GetTriggersForAgentRequest(GetTriggersForAgentRequestMessage Request, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public void UpdateTriggerOnAgentResponse(UpdateTriggerOnAgentResponseMessage Response, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public NotifyOfMetricsReportedResponseMessage NotifyOfMetricsReportedRequest(NotifyOfMetricsReportedRequestMessage Request, BPAExecutionServerSession theSession)
            {
                // The cast throws InvalidCastException if the reported metrics are of another
                // type; the test sends AgentMetrics.
                theSession.LatestMetrics = (AgentMetrics)Request.Metrics;
                return new NotifyOfMetricsReportedResponseMessage();
            }
            public void UpdateAgentPropertiesOnAgentResponse(UpdateAgentPropertiesOnAgentResponseMessage Response, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public void RunTaskOnAgentResponse(RunTaskOnAgentResponseMessage Response, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public void StopTaskOnAgentResponse(StopTaskOnAgentResponseMessage Response, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public void PauseTaskOnAgentResponse(PauseTaskOnAgentResponseMessage Response, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public void ResumeTaskOnAgentResponse(ResumeTaskOnAgentResponseMessage Response, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public void RunProcessOnAgentResponse(RunProcessOnAgentResponseMessage Response, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public void StopProcessOnAgentResponse(StopProcessOnAgentResponseMessage Response, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public void PauseProcessOnAgentResponse(PauseProcessOnAgentResponseMessage Response, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public void ResumeProcessOnAgentResponse(ResumeProcessOnAgentResponseMessage Response, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public void RenameAgentResponse(RenameAgentResponseMessage Response, BPAExecutionServerSession theSession) => throw new NotImplementedException();
            public void UpgradeAgentResponse(UpgradeAgentResponseMessage Response, BPAExecutionServerSession theSession) => throw new NotImplementedException();
        }
        #endregion

        /// <summary>
        /// xUnit creates a new instance for each test and calls Dispose after it, so every test
        /// gets its own server, host and ports.
        /// </summary>
        private readonly BPAExecutionServerWCFServer m_Server = new BPAExecutionServerWCFServer();
        private readonly BPAExecutionServerWCFServerHost m_Host;

        /// <summary>
        /// The host's three service hosts are read only after Init and handed to the server before
        /// Open is called. All three ports come from FreePort, so no fixed port is needed.
        /// </summary>
        public BPAExecutionServerWCFServerTests()
        {
            m_Server.ServerImplementor = new TestImplementor();
            m_Host = new BPAExecutionServerWCFServerHost(m_Server) { TCPServicePort = FreePort(), HTTPServicePort = FreePort(), RESTServicePort = FreePort() };
            m_Host.Init();
            m_Server.TCPServiceHost = m_Host.TCPServiceHost;
            m_Server.HTTPServiceHost = m_Host.HTTPServiceHost;
            m_Server.RESTServiceHost = m_Host.RESTServiceHost;
            m_Server.Open();
        }

        public void Dispose() { m_Server.Close(); }

        /// <summary>
        /// Binding a listener to port 0 makes the operating system choose an unused port. The port
        /// is read from LocalEndpoint, then the listener is stopped so a service can take the port.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener theListener = new TcpListener(IPAddress.Loopback, 0);
            theListener.Start();
            int nPort = ((IPEndPoint)theListener.LocalEndpoint).Port;
            theListener.Stop();
            return nPort;
        }

        /// <summary>
        /// Builds a client channel at loopback, the given port and the host's SERVICE_PATH, so the
        /// same contract can be reached through any binding and scheme. A new ChannelFactory is
        /// made on each call.
        /// </summary>
        private static IBPAExecutionServerWCFService Agent(Binding theBinding, string Scheme, int Port)
        {
            return new ChannelFactory<IBPAExecutionServerWCFService>(theBinding, Scheme + "://127.0.0.1:" + Port + "/" + BPAExecutionServerWCFServerHost.SERVICE_PATH).CreateChannel();
        }

        [Fact]
        public void AgentOpensSessionAndFetchesQueuedTaskOnce()
        {
            IBPAExecutionServerWCFService theAgent = Agent(new NetTcpBinding(SecurityMode.None), "net.tcp", m_Host.TCPServicePort);
            OpenSessionResponseMessage theOpened = theAgent.OpenSessionRequest(new OpenSessionRequestMessage { ClientType = ClientType.ExecutionAgent, ClientID = "agent-1" });
            Assert.Equal("answered agent-1", theOpened.AgentName);

            // The session is looked up by the agent ID that OpenSessionRequest stored. Its
            // SessionID is the ConnectionID the agent got back, which identifies the agent on
            // later requests.
            BPAExecutionServerSession theSession = m_Server.GetSessionFromAgentID("agent-1");
            Assert.Equal(theSession.SessionID, theOpened.ConnectionID);
            // The task does not reach the agent directly; it comes back on the agent's next
            // QueryAgentMessagesRequest.
            m_Server.RunTaskOnAgentRequestAsync(new RunTaskOnAgentRequestMessage { InstanceID = "instance-1", ConnectionID = theSession.SessionID }, theSession);

            QueryAgentMessageQueueRequestMessage theQuery = new QueryAgentMessageQueueRequestMessage { ConnectionID = theOpened.ConnectionID };
            RunTaskOnAgentRequestMessage theTask = Assert.IsType<RunTaskOnAgentRequestMessage>(Assert.Single(theAgent.QueryAgentMessagesRequest(theQuery).Messages));
            Assert.Equal("instance-1", theTask.InstanceID);
            // The first query emptied the queue, so the same query returns nothing the second
            // time.
            Assert.Empty(theAgent.QueryAgentMessagesRequest(theQuery).Messages);

            // This message carries no ConnectionID; the session argument decides where it goes.
            // The HTTP client asks with the ConnectionID opened over TCP and still gets it, so the
            // session is not tied to the binding it was opened on.
            m_Server.RunTaskOnAgentRequestAsync(new RunTaskOnAgentRequestMessage { InstanceID = "instance-2" }, theSession);
            IBPAExecutionServerWCFService theHTTPAgent = Agent(new BasicHttpBinding(), "http", m_Host.HTTPServicePort);
            Assert.Equal("instance-2", ((RunTaskOnAgentRequestMessage)Assert.Single(theHTTPAgent.QueryAgentMessagesRequest(theQuery).Messages)).InstanceID);
        }

        [Fact]
        public void AgentMetricsReachTheSession()
        {
            IBPAExecutionServerWCFService theAgent = Agent(new NetTcpBinding(SecurityMode.None), "net.tcp", m_Host.TCPServicePort);
            OpenSessionResponseMessage theOpened = theAgent.OpenSessionRequest(new OpenSessionRequestMessage { ClientType = ClientType.ExecutionAgent, ClientID = "agent-2" });
            // The implementor copies the metrics onto the session that ConnectionID names. The
            // test reads them back through the agent ID: TotalCPUPercentage 42 in, 42 out.
            theAgent.NotifyOfMetricsReportedRequest(new NotifyOfMetricsReportedRequestMessage { ConnectionID = theOpened.ConnectionID, MetricsSource = MetricsSource.Agent, Metrics = new AgentMetrics { TotalCPUPercentage = 42 } });
            Assert.Equal(42, m_Server.GetSessionFromAgentID("agent-2").LatestMetrics.TotalCPUPercentage);
        }

        [Fact]
        public void UnknownSessionIsRefused()
        {
            IBPAExecutionServerWCFService theAgent = Agent(new NetTcpBinding(SecurityMode.None), "net.tcp", m_Host.TCPServicePort);
            // A random GUID matches no open session. ThrowsAny accepts FaultException or any type
            // derived from it, such as a typed FaultException<T>.
            Assert.ThrowsAny<FaultException>(() => theAgent.QueryAgentMessageQueueRequest(new QueryAgentMessageQueueRequestMessage { ConnectionID = Guid.NewGuid().ToString() }));
        }
    }
}
