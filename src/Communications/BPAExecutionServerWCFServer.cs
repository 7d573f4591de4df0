/*
 * Runs the agent-facing WCF service and owns the session table that every call after the first
 * goes through. Callers must set ServerImplementor and whichever service hosts they use before
 * Open, since Open starts only the non-null hosts and every incoming call dereferences
 * ServerImplementor. One instance serves all calls in parallel. m_Sessions is only touched under a
 * lock on itself, and each session's AgentMessageQueue under a lock on that queue. Lookups return
 * copies or single sessions, so callers never iterate the shared list. Nothing here removes
 * messages from a queue once added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF;

namespace BelveNex.Communications.Server
{
    /// <summary>
    /// The agents' WCF service. It keeps the session table: OpenSessionRequest creates a session
    /// and, when the ServerImplementor accepts it, keeps it and returns its ID as the response's
    /// ConnectionID; every later call is matched to its session by the request's ConnectionID
    /// (unknown IDs are refused) and handed with it to the ServerImplementor.
    /// The server's own requests to an agent (…RequestAsync, SendFileFragmentRequest,
    /// UpgradeAgentRequest) wait in the session's AgentMessageQueue until the agent asks for them
    /// with QueryAgentMessageQueueRequest / QueryAgentMessagesRequest.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, AddressFilterMode = AddressFilterMode.Any, UseSynchronizationContext = false)]
    public class BPAExecutionServerWCFServer : IBPAExecutionServerWCFService
    {
        #region Constants
        /// <summary>
        /// A floor, not a fixed size: if the pool's minimum worker count is 4 it is raised to 32,
        /// and if it is already 64 it stays 64. The I/O thread minimum is never changed.
        /// </summary>
        private const int MIN_POOL_THREADS = 32;
        #endregion

        #region Private Fields
        /// <summary>
        /// Holds sessions in the order they were accepted; GetSessionFromAgentID relies on that
        /// order to find an agent's newest session. Entries leave only through CloseSessionRequest.
        /// </summary>
        private readonly List<BPAExecutionServerSession> m_Sessions = new List<BPAExecutionServerSession>();
        #endregion

        #region Public Properties
        /// <summary>
        /// Must be set before any call arrives, because every service operation here dereferences
        /// it without a null check.
        /// </summary>
        public IBPAExecutionServer ServerImplementor { get; set; }
        /// <summary>
        /// Any of the three hosts may be left null; Open and Close skip the null ones.
        /// </summary>
        public ServiceHost TCPServiceHost { get; set; }
        public ServiceHost HTTPServiceHost { get; set; }
        public ServiceHost RESTServiceHost { get; set; }
        #endregion

        #region Open / Close
        /// <summary>
        /// Opens TCP, then HTTP, then REST. If one fails, the exception stops the loop, so hosts
        /// already open stay open and the later ones are not attempted.
        /// </summary>
        public void Open()
        {
            foreach (ServiceHost theHost in new[] { TCPServiceHost, HTTPServiceHost, RESTServiceHost })
            {
                if (theHost != null)
                    OpenHost(theHost);
            }
        }

        /// <summary>
        /// Opens the host on a thread of its own: Mono's Open leaves an ambient transaction on the
        /// calling thread, in which that thread's later database connections would enlist.
        /// </summary>
        public static void OpenHost(ServiceHost theHost)
        {
            // Mono's WCF listeners park pool threads in blocking waits; without spare pool threads
            // the HTTP listener's own I/O waits seconds for a thread.
            int nWorkerThreads, nIOThreads;
            // SetMinThreads is process-wide and is applied on every OpenHost call. Math.Max keeps
            // it from ever lowering a minimum that is already higher.
            ThreadPool.GetMinThreads(out nWorkerThreads, out nIOThreads);
            ThreadPool.SetMinThreads(Math.Max(nWorkerThreads, MIN_POOL_THREADS), nIOThreads);

            // Captured by the lambda and read only after Join, so the thread's write is visible
            // here without further synchronization.
            Exception theFailure = null;
            Thread theThread = new Thread(() =>
            {
                try
                {
                    theHost.Open();
                }
                catch (Exception e)
                {
                    theFailure = e;
                }
            });
            theThread.Start();
            // Join keeps the call synchronous: the caller still waits for Open to finish, only on
            // another thread. A failure is rethrown below, so the caller sees the same exception
            // object.
            theThread.Join();
            if (theFailure != null)
                throw theFailure;
        }

        /// <summary>
        /// Closes in the same order as Open; an exception from one host's Close leaves the later
        /// hosts open.
        /// </summary>
        public void Close()
        {
            foreach (ServiceHost theHost in new[] { TCPServiceHost, HTTPServiceHost, RESTServiceHost })
            {
                if (theHost != null)
                    theHost.Close();
            }
        }
        #endregion

        #region Session Table
        /// <summary>
        /// Uses an ordinal, case-sensitive match, and returns null when no session has this ID.
        /// </summary>
        public BPAExecutionServerSession GetSessionFromSessionID(string SessionID)
        {
            lock (m_Sessions)
            {
                return m_Sessions.FirstOrDefault(s => s.SessionID == SessionID);
            }
        }

        /// <summary>
        /// The agent's newest session (an agent that reconnects opens a new one).
        /// </summary>
        public BPAExecutionServerSession GetSessionFromAgentID(string AgentID)
        {
            lock (m_Sessions)
            {
                // Agent IDs match ignoring case, unlike session IDs. Because sessions are appended
                // as they are accepted, LastOrDefault picks the newest of an agent's sessions.
                // Sessions whose Agent is still null are skipped.
                return m_Sessions.LastOrDefault(s => s.Agent != null && String.Equals(s.Agent.ID, AgentID, StringComparison.OrdinalIgnoreCase));
            }
        }

        public List<BPAExecutionServerSession> GetSessionsFromClientType(ClientType theClientType)
        {
            lock (m_Sessions)
            {
                // ToList copies under the lock so the caller can iterate without holding it,
                // though the session objects in the copy are still the shared ones.
                return m_Sessions.Where(s => s.ClientType == theClientType).ToList();
            }
        }

        public bool IsSessionAuthenticated(string SessionID)
        {
            BPAExecutionServerSession theSession = GetSessionFromSessionID(SessionID);
            // Returns false both for unknown IDs and for known sessions not yet marked
            // Authenticated.
            return theSession != null && theSession.Authenticated;
        }

        public List<ConnectionInformation> GetConnectedAgentInformationList()
        {
            lock (m_Sessions)
            {
                // Only sessions with an Agent set appear, so a session that is open but has no
                // Agent yet is left out. The list is a snapshot taken under the lock.
                return m_Sessions.Where(s => s.Agent != null).Select(s => new ConnectionInformation
                {
                    ConnectionID = s.SessionID,
                    AgentID = s.Agent.ID,
                    AgentName = s.Agent.Name,
                    ClientType = s.ClientType,
                    ClientVersion = s.ClientVersion,
                    ClientIP = s.ClientIP,
                    ClientHostname = s.ClientHostname,
                    Authenticated = s.Authenticated
                }).ToList();
            }
        }

        /// <summary>
        /// A null request or a ConnectionID not in the table raises FaultException, which reaches
        /// the client as a fault, so ServerImplementor is never called without a session.
        /// </summary>
        private BPAExecutionServerSession FindSession(MessageBase Request)
        {
            BPAExecutionServerSession theSession = (Request == null) ? null : GetSessionFromSessionID(Request.ConnectionID);
            if (theSession == null)
                throw new FaultException("Unknown session ID: " + (Request == null ? null : Request.ConnectionID));
            return theSession;
        }
        #endregion

        #region Server To Agent (queued for the agent)
        /// <summary>
        /// Locks the queue, not m_Sessions, so enqueuing for one agent never waits on session
        /// lookups; anything reading the queue must lock the same list. The session need not still
        /// be in m_Sessions.
        /// </summary>
        private void Enqueue(MessageBase Request, BPAExecutionServerSession theSession)
        {
            lock (theSession.AgentMessageQueue)
            {
                theSession.AgentMessageQueue.Add(Request);
            }
        }

        /// <summary>
        /// Despite the Async name, nothing is sent: the message waits in the queue until the
        /// agent's next poll, and the agent's answer comes back later through the matching Response
        /// operation.
        /// </summary>
        public void RunTaskOnAgentRequestAsync(RunTaskOnAgentRequestMessage Request, BPAExecutionServerSession theSession)
        {
            Enqueue(Request, theSession);
        }
        public void StopTaskOnAgentRequestAsync(StopTaskOnAgentRequestMessage Request, BPAExecutionServerSession theSession)
        {
            Enqueue(Request, theSession);
        }
        public void PauseTaskOnAgentRequestAsync(PauseTaskOnAgentRequestMessage Request, BPAExecutionServerSession theSession)
        {
            Enqueue(Request, theSession);
        }
        public void ResumeTaskOnAgentRequestAsync(ResumeTaskOnAgentRequestMessage Request, BPAExecutionServerSession theSession)
        {
            Enqueue(Request, theSession);
        }
        public void RunProcessOnAgentRequestAsync(RunProcessOnAgentRequestMessage Request, BPAExecutionServerSession theSession)
        {
            Enqueue(Request, theSession);
        }
        public void StopProcessOnAgentRequestAsync(StopProcessOnAgentRequestMessage Request, BPAExecutionServerSession theSession)
        {
            Enqueue(Request, theSession);
        }
        public void PauseProcessOnAgentRequestAsync(PauseProcessOnAgentRequestMessage Request, BPAExecutionServerSession theSession)
        {
            Enqueue(Request, theSession);
        }
        public void ResumeProcessOnAgentRequestAsync(ResumeProcessOnAgentRequestMessage Request, BPAExecutionServerSession theSession)
        {
            Enqueue(Request, theSession);
        }
        public void UpdateAgentPropertiesOnAgentRequestAsync(UpdateAgentPropertiesOnAgentRequestMessage Request, BPAExecutionServerSession theSession)
        {
            Enqueue(Request, theSession);
        }
        public void UpdateTriggerOnAgentRequestAsync(UpdateTriggerOnAgentRequestMessage Request, BPAExecutionServerSession theSession)
        {
            Enqueue(Request, theSession);
        }
        public void NotifyOfLicenseChangedRequestAsync(NotifyOfLicenseChangedRequestMessage Request, BPAExecutionServerSession theSession)
        {
            Enqueue(Request, theSession);
        }
        public void RenameAgentRequestAsync(RenameAgentRequestMessage Request, BPAExecutionServerSession theSession)
        {
            Enqueue(Request, theSession);
        }
        /// <summary>
        /// The copy keeps the incoming ConnectionID and MessageID, so the queued message still
        /// names the sender's connection and message.
        /// </summary>
        public void SendFileFragmentRequest(SendFileFragmentRequestMessage Request, BPAExecutionServerSession theSession)
        {
            // The sender drops the fragment's bytes once this returns, so the queue keeps a copy.
            Enqueue(new SendFileFragmentRequestMessage { ConnectionID = Request.ConnectionID, MessageID = Request.MessageID, FileID = Request.FileID, Filename = Request.Filename, FragmentID = Request.FragmentID, TotalFragments = Request.TotalFragments, Base64Bytes = Request.Base64Bytes }, theSession);
        }
        /// <summary>
        /// Queues the caller's own message object, not a copy, so changes the caller makes to it
        /// afterwards show up in the queue.
        /// </summary>
        public void UpgradeAgentRequest(UpgradeAgentRequestMessage Request, BPAExecutionServerSession theSession)
        {
            Enqueue(Request, theSession);
        }
        #endregion

        #region IBPAExecutionServerWCFService - Session
        public OpenSessionResponseMessage OpenSessionRequest(OpenSessionRequestMessage Request)
        {
            // A new GUID string is assigned on each call, before the implementor sees the session.
            BPAExecutionServerSession theSession = new BPAExecutionServerSession();
            theSession.SessionID = Guid.NewGuid().ToString();
            theSession.ClientType = Request.ClientType;
            theSession.ClientVersion = Request.ClientVersion;
            theSession.User = Request.Username;

            // OperationContext.Current is only available during a WCF call. The as-cast leaves
            // null when the property is not a RemoteEndpointMessageProperty, and then ClientIP and
            // ClientHostname stay null.
            RemoteEndpointMessageProperty theEndpoint = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            if (theEndpoint != null)
            {
                theSession.ClientIP = theEndpoint.Address;
                try
                {
                    // The reverse DNS lookup runs inside the call, so a slow resolver delays the
                    // session's opening. When it fails, the hostname falls back to the address
                    // text, leaving both fields equal.
                    theSession.ClientHostname = Dns.GetHostEntry(theEndpoint.Address).HostName;
                }
                catch (Exception)
                {
                    theSession.ClientHostname = theEndpoint.Address;
                }
            }

            // The session goes by ref so the implementor may fill it in, replace it or set it to
            // null.
            OpenSessionResponseMessage theResponse = ServerImplementor.OpenSessionRequest(Request, ref theSession);

            // The session is kept only if the response exists, the session was not nulled and
            // authentication succeeded. Otherwise the response is returned untouched and the
            // session is dropped.
            if (theResponse != null && theSession != null && theResponse.AuthenticationResultCode == AuthenticationResult.Succeeded)
            {
                lock (m_Sessions)
                {
                    m_Sessions.Add(theSession);
                }
                // Set after the session is in the table, so the client that receives this ID can
                // use it at once. The client must send it back as ConnectionID on every later
                // request.
                theResponse.ConnectionID = theSession.SessionID;
            }
            return theResponse;
        }

        public AuthenticateResponseMessage AuthenticateRequest(AuthenticateRequestMessage Request)
        {
            return ServerImplementor.AuthenticateRequest(Request, FindSession(Request));
        }

        public void CloseSessionRequest(MessageBase Request)
        {
            // FindSession faults for an unknown ID before anything is removed, so closing the same
            // session twice fails the second time.
            BPAExecutionServerSession theSession = FindSession(Request);
            lock (m_Sessions)
            {
                m_Sessions.Remove(theSession);
            }
            // The implementor is told after removal, so calls with this ID already fail while it
            // cleans up. The session object, queue included, is still handed to it.
            ServerImplementor.CloseSessionRequest(theSession);
        }
        #endregion

        #region IBPAExecutionServerWCFService - Agent Requests
        /// <summary>
        /// Each agent request follows one pattern: resolve the session from ConnectionID, then
        /// return the implementor's response for that session.
        /// </summary>
        public NotifyOfTriggerFiringResponseMessage NotifyOfTriggerFiringRequest(NotifyOfTriggerFiringRequestMessage Request)
        {
            return ServerImplementor.NotifyOfTriggerFiringRequest(Request, FindSession(Request));
        }
        public NotifyOfTaskRunCompletedResponseMessage NotifyOfTaskRunCompletedRequest(NotifyOfTaskRunCompletedRequestMessage Request)
        {
            return ServerImplementor.NotifyOfTaskRunCompletedRequest(Request, FindSession(Request));
        }
        public NotifyOfProcessRunCompletedResponseMessage NotifyOfProcessRunCompletedRequest(NotifyOfProcessRunCompletedRequestMessage Request)
        {
            return ServerImplementor.NotifyOfProcessRunCompletedRequest(Request, FindSession(Request));
        }
        public UpdateInstanceStatusResponseMessage UpdateInstanceStatusRequest(UpdateInstanceStatusRequestMessage Request)
        {
            return ServerImplementor.UpdateInstanceStatusRequest(Request, FindSession(Request));
        }
        public QueryAgentMessageQueueResponseMessage QueryAgentMessageQueueRequest(QueryAgentMessageQueueRequestMessage Request)
        {
            return ServerImplementor.QueryAgentMessageQueueRequest(Request, FindSession(Request));
        }
        /// <summary>
        /// Takes the same request type as QueryAgentMessageQueueRequest; the two differ only in
        /// response shape, typed lists or one MessageBase list.
        /// </summary>
        public QueryAgentMessagesResponseMessage QueryAgentMessagesRequest(QueryAgentMessageQueueRequestMessage Request)
        {
            return ServerImplementor.QueryAgentMessagesRequest(Request, FindSession(Request));
        }
        public NotifyOfStepLoggingEventResponseMessage NotifyOfStepLoggingEventRequest(NotifyOfStepLoggingEventRequestMessage Request)
        {
            return ServerImplementor.NotifyOfStepLoggingEventRequest(Request, FindSession(Request));
        }
        public GetTriggersForAgentResponseMessage GetTriggersForAgentRequest(GetTriggersForAgentRequestMessage Request)
        {
            return ServerImplementor.GetTriggersForAgentRequest(Request, FindSession(Request));
        }
        public NotifyOfMetricsReportedResponseMessage NotifyOfMetricsReportedRequest(NotifyOfMetricsReportedRequestMessage Request)
        {
            return ServerImplementor.NotifyOfMetricsReportedRequest(Request, FindSession(Request));
        }
        #endregion

        #region IBPAExecutionServerWCFService - Agent Responses
        /// <summary>
        /// Agent answers return nothing to the agent, but an unknown ConnectionID still faults
        /// before the implementor is reached.
        /// </summary>
        public void UpdateTriggerOnAgentResponse(UpdateTriggerOnAgentResponseMessage Response)
        {
            ServerImplementor.UpdateTriggerOnAgentResponse(Response, FindSession(Response));
        }
        public void UpdateAgentPropertiesOnAgentResponse(UpdateAgentPropertiesOnAgentResponseMessage Response)
        {
            ServerImplementor.UpdateAgentPropertiesOnAgentResponse(Response, FindSession(Response));
        }
        public void RunTaskOnAgentResponse(RunTaskOnAgentResponseMessage Response)
        {
            ServerImplementor.RunTaskOnAgentResponse(Response, FindSession(Response));
        }
        public void StopTaskOnAgentResponse(StopTaskOnAgentResponseMessage Response)
        {
            ServerImplementor.StopTaskOnAgentResponse(Response, FindSession(Response));
        }
        public void PauseTaskOnAgentResponse(PauseTaskOnAgentResponseMessage Response)
        {
            ServerImplementor.PauseTaskOnAgentResponse(Response, FindSession(Response));
        }
        public void ResumeTaskOnAgentResponse(ResumeTaskOnAgentResponseMessage Response)
        {
            ServerImplementor.ResumeTaskOnAgentResponse(Response, FindSession(Response));
        }
        public void RunProcessOnAgentResponse(RunProcessOnAgentResponseMessage Response)
        {
            ServerImplementor.RunProcessOnAgentResponse(Response, FindSession(Response));
        }
        public void StopProcessOnAgentResponse(StopProcessOnAgentResponseMessage Response)
        {
            ServerImplementor.StopProcessOnAgentResponse(Response, FindSession(Response));
        }
        public void PauseProcessOnAgentResponse(PauseProcessOnAgentResponseMessage Response)
        {
            ServerImplementor.PauseProcessOnAgentResponse(Response, FindSession(Response));
        }
        public void ResumeProcessOnAgentResponse(ResumeProcessOnAgentResponseMessage Response)
        {
            ServerImplementor.ResumeProcessOnAgentResponse(Response, FindSession(Response));
        }
        public void RenameAgentResponse(RenameAgentResponseMessage Response)
        {
            ServerImplementor.RenameAgentResponse(Response, FindSession(Response));
        }
        public void UpgradeAgentResponse(UpgradeAgentResponseMessage Response)
        {
            ServerImplementor.UpgradeAgentResponse(Response, FindSession(Response));
        }
        #endregion
    }
}
