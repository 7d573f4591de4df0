/*
 * Handles the agent session messages of the execution server: opening a session, authenticating an
 * agent, closing a session, and accepting notifications that a trigger fired. The two open-session
 * handlers and the authenticate handler first fill in a missing connection ID, client name and
 * client ID from one another. They then check the license and agent limits, may register an
 * unknown agent, and load the agent record into the caller's session object. Refusals are built by
 * ConfigOpenSessionResponseMessage from a ConnectionRefusedReason, and admin consoles learn of
 * agent events through m_CommBridge. Trigger notifications pass license, enabled-agent and
 * exclusion-period checks before workflows start and the condition result is posted to
 * m_WorkflowManager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using BelveNex.Constructs.v11;
using BelveNex.Constructs.v11.Licensing;
using BelveNex.Triggers.Stock.Runtime.Instances;
using BelveNex.Triggers.Stock.Binders.Schedule;

using BelveNex.Messages.WCF;


using BelveNex.Communications.Server;
using BelveNex.Communications.CredentialBroker;

using BelveNex.Utilities.v11;
using BelveNex.Utilities.Database;

namespace BelveNex.BPAServer.Execution
{
    public partial class ExecutionServer : BelveNex.BPAServer.Execution.ServerBase, IBPAExecutionServer, IExecutionServer
    {
        #region WCF Message Handlers
        /// <summary>
        /// Opens a session for an execution or process agent and holds the m_DataManager lock
        /// through the license and registration checks. Its count check runs only when more agents
        /// are registered than the license allows, and then the client ID must appear in the list
        /// from GetLicensedAgentIDs. theSession is passed by ref and gets its Agent set once the
        /// record is loaded.
        /// </summary>
        public OpenSessionResponseMessage OpenSessionRequest_Old(OpenSessionRequestMessage Request, ref BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            OpenSessionResponseMessage theResponse = new OpenSessionResponseMessage();
            // The defaults are applied before the license check, so every early return below
            // starts from a response already shaped by the request.
            SetDefaultResponseMessage(Request, theResponse);

            ClientType theClientType;                                                           //Expected Client Type:  ExecutionAgent
            string theClientName = String.Empty;                                                //Expected Client Name:  AgentID
            string theClientID = String.Empty;                                                  //Expected Client ID:    AgentID
            string theConnectionID = String.Empty;                                              //Expected Connection ID
            string theClientVersion = String.Empty;                                             //Expected Client Version
            string theMessageID = String.Empty;                                                 //Expected Message ID


            ConnectionRefusedReason theConnectionRefusedReason = ConnectionRefusedReason.None;

            // A failed license check is reported as AgentCapacity, and it happens before any
            // request field is read.
            if (!this.IsValidLicense())
            {
                theConnectionRefusedReason = ConnectionRefusedReason.AgentCapacity;
                this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                return theResponse;
            }

            try
            {
                theClientType = Request.ClientType;
                theClientName = Request.ClientName;
                theClientID = Request.ClientID;
                theClientVersion = Request.ClientVersion;
                theConnectionID = Request.ConnectionID;
                theMessageID = Request.MessageID;

                // Fallback chain: an empty connection ID becomes a new GUID, an empty name takes
                // the connection ID, and an empty ID takes the name. A request with all three
                // empty ends up using one GUID string for all three. Only the empty string is
                // compared for the connection ID, so a null one stays null and flows into the name
                // and ID.
                if (theConnectionID == String.Empty)
                    theConnectionID = System.Guid.NewGuid().ToString();

                if (String.IsNullOrEmpty(theClientName))
                    theClientName = theConnectionID;

                if (String.IsNullOrEmpty(theClientID))
                    theClientID = theClientName;


                AgentConstruct theAgent;

                // Everything from the license lookup to agent registration runs while holding this
                // lock, which serializes it against any other code that locks m_DataManager.
                lock (m_DataManager)
                {
                    // Client types other than ExecutionAgent and ProcessAgent match no case, so
                    // they skip every license and registration check and go straight to the record
                    // lookup.
                    switch (theClientType)
                    {
                        case ClientType.ExecutionAgent:
                        case ClientType.ProcessAgent:
                            {
                                LicenseKeyInfo theLicenseKeyInfo = null;
                                // The license info and the full agent list are fetched on two
                                // parallel tasks. Both are waited on before either result is read,
                                // so the captured locals are filled in by the time they are used.
                                Task theLicenseInfoTask = Task.Factory.StartNew(() =>
                                {
                                    m_LicenseManager.GetLicenseKeyInfo(ref theLicenseKeyInfo);
                                }, TaskCreationOptions.PreferFairness);

                                ConstructCollection Agents = null;
                                Task theGetAllAgentsTask = Task.Factory.StartNew(() =>
                                {
                                    Agents = m_DataManager.GetAllRecordsForConstructType(ConstructType.Agent);
                                }, TaskCreationOptions.PreferFairness);

                                theLicenseInfoTask.Wait();
                                theGetAllAgentsTask.Wait();

                                // BPA_Agent is used as the licensed maximum number of agents, and
                                // the count of stored agent records is compared against it.
                                int nMaxNumberOfAgents = theLicenseKeyInfo.BPA_Agent;
                                int nNumberOfRegisteredAgents = Agents.Count;

                                // Any agent is refused with FeatureNotLicensed when the license
                                // does not mark this server as the primary execution server.
                                if (!theLicenseKeyInfo.PrimaryExecutionServer)
                                {
                                    theConnectionRefusedReason = ConnectionRefusedReason.FeatureNotLicensed;
                                    this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                    return theResponse;
                                }

                                // Process agents also need ProcessAgentsEnabled in the license,
                                // while execution agents skip this test.
                                if (theClientType == ClientType.ProcessAgent)
                                {
                                    if (!theLicenseKeyInfo.ProcessAgentsEnabled)
                                    {
                                        theConnectionRefusedReason = ConnectionRefusedReason.FeatureNotLicensed;
                                        this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                        return theResponse;
                                    }
                                }


                                #region Agent Count Check
                                // The check only applies when registered agents exceed the
                                // maximum. For example, with a maximum of 5 and 7 registered,
                                // GetLicensedAgentIDs(5) supplies the allowed IDs, and the client
                                // passes only if its ID matches one of them ignoring case. With
                                // exactly 5 registered, no client is refused here.
                                if (nNumberOfRegisteredAgents > nMaxNumberOfAgents)
                                {
                                    List<string> theLicensedAgentIDs = this.GetLicensedAgentIDs(nMaxNumberOfAgents);

                                    bool licensed = false;

                                    foreach (string licAgentID in theLicensedAgentIDs)
                                    {
                                        if (licAgentID.ToLower() == theClientID.ToLower())
                                        {
                                            licensed = true;
                                            break;
                                        }
                                    }

                                    if (!licensed)
                                    {
                                        theConnectionRefusedReason = ConnectionRefusedReason.ExceedsLicencedAgentCount;
                                        this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                        return theResponse;
                                    }
                                }
                                #endregion

                                // ValidateAgentID takes the ID and name by ref, so the values used
                                // from here on are the ones it leaves behind. An unrecognized
                                // agent goes down the registration path.
                                if (!ValidateAgentID(ref theClientID, ref theClientName))
                                {
                                    #region Auto-Register Agent
                                    theConnectionRefusedReason = ConnectionRefusedReason.UnrecognizedClient;

                                    // The client must ask for registration. Otherwise it is
                                    // refused as UnrecognizedClient.
                                    if(Request.AttemptRegistration == false)
                                    {
                                        this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                        return theResponse;
                                    }

                                    try
                                    {
                                        // RegisterNewAgentRequest can rewrite theClientID by ref.
                                        // The notification and the later GetRecord both use the ID
                                        // it leaves.
                                        AgentCreationResult theAgentCreationResult = RegisterNewAgentRequest(theClientName, ref theClientID, theClientType, Request.Username, Request.Password);

                                        switch (theAgentCreationResult)
                                        {
                                            case AgentCreationResult.Success:
                                                if (theClientType == ClientType.ExecutionAgent || theClientType == ClientType.ProcessAgent)
                                                {
                                                    NotifyOfAgentEventRequestMessage theNotifyRequest = new NotifyOfAgentEventRequestMessage();
                                                    theNotifyRequest.AgentEvent = AgentEventType.Connected;
                                                    theNotifyRequest.AgentID = theClientID;

                                                    try
                                                    {
                                                        // The admin-console notification runs on a task that
                                                        // is not awaited, so the session carries on at once.
                                                        // The surrounding catch covers starting the task,
                                                        // not errors inside it.
                                                        Task theSendNotificationToClientTask = Task.Factory.StartNew(() =>
                                                        {
                                                            m_CommBridge.SendMessageToAllClientsOfTypeRequested(theNotifyRequest, ClientType.AdminConsole);
                                                        });
                                                    }
                                                    catch (Exception theException)
                                                    {
                                                    }
                                                }
                                                theConnectionRefusedReason = ConnectionRefusedReason.None;
                                                break;
                                            // Each failed registration result is turned into its
                                            // own refused response: NameInUse into NameRegistered,
                                            // IDInUse into FeatureNotLicensed,
                                            // InsufficientPermissions into
                                            // NoPermissionToRegisterAgentID, and anything else
                                            // into RegistrationFailed.
                                            case AgentCreationResult.NameInUse:
                                                theConnectionRefusedReason = ConnectionRefusedReason.NameRegistered;
                                                this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                                return theResponse;
                                            case AgentCreationResult.IDInUse:
                                                theConnectionRefusedReason = ConnectionRefusedReason.FeatureNotLicensed;
                                                this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                                return theResponse;
                                            case AgentCreationResult.InsufficientPermissions:
                                                theConnectionRefusedReason = ConnectionRefusedReason.NoPermissionToRegisterAgentID;
                                                this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                                return theResponse;
                                            default:
                                                theConnectionRefusedReason = ConnectionRefusedReason.RegistrationFailed;
                                                this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                                return theResponse;
                                        }
                                    }
                                    catch
                                    {
                                        // Any exception thrown while registering is reported as
                                        // RegistrationFailed rather than the generic ServerError
                                        // of the outer catch.
                                        theConnectionRefusedReason = ConnectionRefusedReason.RegistrationFailed;
                                        this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                        return theResponse;
                                    }

                                    #endregion
                                }
                            }
                            break;
                    }
                }

                // The record is read with the final client ID. If no agent comes back, the
                // property access below throws and the outer catch answers with ServerError.
                theAgent = (AgentConstruct)m_DataManager.GetRecord(theClientID, ConstructType.Agent);
                // The session gets the agent before the upgrade update and timer cleanup. If
                // either of those throws, the session still holds the agent even though the
                // response is a refusal.
                theSession.Agent = theAgent;


                // A connecting agent is marked Upgraded, and the record is written back only when
                // the step actually changes.
                if (theAgent.AgentUpgradeStep != AgentUpgradeStep.Upgraded)
                {
                    theAgent.AgentUpgradeStep = AgentUpgradeStep.Upgraded;
                    m_DataManager.UpdateRecord(theAgent, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
                }


                // A pending upgrade timer for this agent is stopped, detached from
                // theAgentUpgradeTimer_Elapsed, disposed and removed from the map under the map's
                // own lock. Stopping comes first so the timer stops raising Elapsed before it is
                // torn down.
                lock (m_AgentIDToUpgradeTimer)
                {
                    if (m_AgentIDToUpgradeTimer.ContainsKey(theAgent.ID))
                    {
                        System.Timers.Timer theUpgradeTimer = m_AgentIDToUpgradeTimer[theAgent.ID];

                        theUpgradeTimer.Stop();
                        theUpgradeTimer.Elapsed -= theAgentUpgradeTimer_Elapsed;
                        theUpgradeTimer.Dispose();

                        m_AgentIDToUpgradeTimer.Remove(theAgent.ID);
                    }
                }


                // Only this path sets the agent ID and name and marks authentication as succeeded.
                theResponse.AgentID = theAgent.ID;
                theResponse.AgentName = theAgent.Name;

                theResponse.AuthenticationResultCode = AuthenticationResult.Succeeded;
            }
            catch (Exception theException)
            {
                // Any unexpected exception, including a missing agent record, becomes a
                // ServerError refusal.
                theConnectionRefusedReason = ConnectionRefusedReason.ServerError;
                this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                return theResponse;
            }

            return theResponse;
        }
        /// <summary>
        /// Open a new client session
        /// Validate AgentID or generate a new one
        /// Load Agent 
        /// Register a new agent
        /// </summary>
        /// <param name="Request"></param>
        /// <param name="theSession"></param>
        /// <returns></returns>
        public OpenSessionResponseMessage OpenSessionRequest(OpenSessionRequestMessage Request, ref BPAExecutionServerSession theSession)
        {
            // Follows the same steps as OpenSessionRequest_Old but without the m_DataManager lock,
            // and with a different limit for known and new agents.
            WCFDebuggingFunnel();

            OpenSessionResponseMessage theResponse = new OpenSessionResponseMessage();
            SetDefaultResponseMessage(Request, theResponse);

            ClientType theClientType;                                                           //Expected Client Type:  ExecutionAgent
            string theClientName = String.Empty;                                                //Expected Client Name:  AgentID
            string theClientID = String.Empty;                                                  //Expected Client ID:    AgentID
            string theConnectionID = String.Empty;                                              //Expected Connection ID
            string theClientVersion = String.Empty;                                             //Expected Client Version
            string theMessageID = String.Empty;                                                 //Expected Message ID


            ConnectionRefusedReason theConnectionRefusedReason = ConnectionRefusedReason.None;

            // A failed license check is reported as AgentCapacity, and it happens before any
            // request field is read.
            if (!this.IsValidLicense())    
            {
                theConnectionRefusedReason = ConnectionRefusedReason.AgentCapacity;
                this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                return theResponse;
            }
            else    
            {
                try
                {
                    theClientType = Request.ClientType;
                    theClientName = Request.ClientName;
                    theClientID = Request.ClientID;
                    theClientVersion = Request.ClientVersion;
                    theConnectionID = Request.ConnectionID;
                    theMessageID = Request.MessageID;

                    // Fallback chain: an empty connection ID becomes a new GUID, an empty name
                    // takes the connection ID, and an empty ID takes the name. A null connection
                    // ID is not replaced, because only the empty string is compared.
                    if (theConnectionID == String.Empty)            
                    {
                        theConnectionID = System.Guid.NewGuid().ToString();
                    }

                    if (String.IsNullOrEmpty(theClientName))            
                    {
                        theClientName = theConnectionID;
                    }

                    if (String.IsNullOrEmpty(theClientID))          
                    {
                        theClientID = theClientName;
                    }


                    AgentConstruct theAgent;

                    // Only ExecutionAgent and ProcessAgent go through the checks below. Every
                    // other client type goes straight to the record lookup.
                    switch (theClientType)
                    {
                        case ClientType.ExecutionAgent:
                        case ClientType.ProcessAgent:
                            {
                                LicenseKeyInfo theLicenseKeyInfo = null;
                                // The license info and agent list are fetched in parallel, and
                                // both tasks are waited on before their captured results are read.
                                Task theLicenseInfoTask = Task.Factory.StartNew(() =>
                                {
                                    m_LicenseManager.GetLicenseKeyInfo(ref theLicenseKeyInfo);
                                }, TaskCreationOptions.PreferFairness);

                                ConstructCollection Agents = null;
                                Task theGetAllAgentsTask = Task.Factory.StartNew(() =>
                                {
                                    Agents = m_DataManager.GetAllRecordsForConstructType(ConstructType.Agent);
                                }, TaskCreationOptions.PreferFairness);

                                theLicenseInfoTask.Wait();
                                theGetAllAgentsTask.Wait();

                                int nMaxNumberOfAgents = theLicenseKeyInfo.BPA_Agent;
                                int nNumberOfRegisteredAgents = Agents.Count;
                                // The connected-agent count comes from the WCF server's live list
                                // and limits known agents. The registered count limits new ones.
                                int nNumberOfConnectedAgents = m_WCFServer.GetConnectedAgentInformationList().Count;

                                //chk1 primary server
                                if (!theLicenseKeyInfo.PrimaryExecutionServer)
                                {
                                    theConnectionRefusedReason = ConnectionRefusedReason.FeatureNotLicensed;
                                    this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                    return theResponse;
                                }

                                //ProcessAgent
                                if (theClientType == ClientType.ProcessAgent)
                                {
                                    if (!theLicenseKeyInfo.ProcessAgentsEnabled)
                                    {
                                        theConnectionRefusedReason = ConnectionRefusedReason.FeatureNotLicensed;
                                        this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                        return theResponse;
                                    }
                                }


                                //chk2 run out of client license count
                                #region Agent Count Check
                                if (ValidateAgentID(ref theClientID, ref theClientName))    
                                {
                                    // A known agent is refused once the connected count reaches
                                    // the maximum. For example, with a maximum of 3, a fourth
                                    // connection is refused while 3 are connected and allowed
                                    // while 2 are.
                                    if (nNumberOfConnectedAgents >= nMaxNumberOfAgents)
                                    {
                                        theConnectionRefusedReason = ConnectionRefusedReason.ExceedsLicencedAgentCount;
                                        this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                        return theResponse;
                                    }
                                }
                                else    
                                {
                                    //Check if we're even configured to attempt autoregistration 
                                    if (Request.AttemptRegistration == false)    
                                    {
                                        // An unknown agent that did not ask to register is refused
                                        // before the registered count is even checked.
                                        theConnectionRefusedReason = ConnectionRefusedReason.UnrecognizedClient;
                                        this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                        return theResponse;
                                    }

                                    // A new agent is limited by stored records, not live
                                    // connections. With a maximum of 3 and 3 registered,
                                    // registration is refused even if none of them is connected.
                                    if (nNumberOfRegisteredAgents >= nMaxNumberOfAgents)    
                                    {
                                        // we have reached our License Count for the number of clients we are allowed to have.
                                        theConnectionRefusedReason = ConnectionRefusedReason.ExceedsLicencedAgentCount;
                                        this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                        return theResponse;
                                    }

                                    try
                                    {
                                        // theClientID can be rewritten by ref, and the
                                        // notification and GetRecord below use the new value.
                                        AgentCreationResult theAgentCreationResult = RegisterNewAgentRequest(theClientName, ref theClientID, theClientType, Request.Username, Request.Password);

                                        switch (theAgentCreationResult)
                                        {
                                            case AgentCreationResult.Success:
                                                if (theClientType == ClientType.ExecutionAgent || theClientType == ClientType.ProcessAgent)
                                                {
                                                    NotifyOfAgentEventRequestMessage theNotifyRequest = new NotifyOfAgentEventRequestMessage();
                                                    theNotifyRequest.AgentEvent = AgentEventType.Connected;
                                                    theNotifyRequest.AgentID = theClientID;

                                                    try
                                                    {
                                                        // The Connected notification to admin consoles is
                                                        // not awaited, and the catch covers only starting
                                                        // the task.
                                                        Task theSendNotificationToClientTask = Task.Factory.StartNew(() =>
                                                        {
                                                            m_CommBridge.SendMessageToAllClientsOfTypeRequested(theNotifyRequest, ClientType.AdminConsole);
                                                        });
                                                    }
                                                    catch (Exception theException)
                                                    {
                                                    }
                                                }
                                                theConnectionRefusedReason = ConnectionRefusedReason.None;
                                                break;
                                            // Failed registration results map to their own refusal
                                            // reasons, with IDInUse reported as
                                            // FeatureNotLicensed.
                                            case AgentCreationResult.NameInUse:
                                                theConnectionRefusedReason = ConnectionRefusedReason.NameRegistered;
                                                this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                                return theResponse;
                                            case AgentCreationResult.IDInUse:
                                                theConnectionRefusedReason = ConnectionRefusedReason.FeatureNotLicensed;
                                                this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                                return theResponse;
                                            case AgentCreationResult.InsufficientPermissions:
                                                theConnectionRefusedReason = ConnectionRefusedReason.NoPermissionToRegisterAgentID;
                                                this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                                return theResponse;
                                            default:
                                                theConnectionRefusedReason = ConnectionRefusedReason.RegistrationFailed;
                                                this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                                return theResponse;
                                        }
                                    }
                                    catch
                                    {
                                        // Exceptions thrown while registering become
                                        // RegistrationFailed.
                                        theConnectionRefusedReason = ConnectionRefusedReason.RegistrationFailed;
                                        this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                                        return theResponse;
                                    }

                                }
                                #endregion
                            }
                            break;
                    }

                    // If the lookup yields no agent, the dereference below throws and the outer
                    // catch reports ServerError.
                    theAgent = (AgentConstruct)m_DataManager.GetRecord(theClientID, ConstructType.Agent);
                    theSession.Agent = theAgent;


                    // The agent is marked Upgraded and saved only when its step differs.
                    if (theAgent.AgentUpgradeStep != AgentUpgradeStep.Upgraded)
                    {
                        theAgent.AgentUpgradeStep = AgentUpgradeStep.Upgraded;
                        m_DataManager.UpdateRecord(theAgent, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
                    }


                    // Removes any pending upgrade timer for this agent: stop, unhook the handler,
                    // dispose, then drop the map entry, all under the map's lock.
                    lock (m_AgentIDToUpgradeTimer)
                    {
                        if (m_AgentIDToUpgradeTimer.ContainsKey(theAgent.ID))
                        {
                            System.Timers.Timer theUpgradeTimer = m_AgentIDToUpgradeTimer[theAgent.ID];

                            theUpgradeTimer.Stop();
                            theUpgradeTimer.Elapsed -= theAgentUpgradeTimer_Elapsed;
                            theUpgradeTimer.Dispose();

                            m_AgentIDToUpgradeTimer.Remove(theAgent.ID);
                        }
                    }


                    // The agent ID, name and Succeeded result are set only on this path.
                    theResponse.AgentID = theAgent.ID;
                    theResponse.AgentName = theAgent.Name;

                    theResponse.AuthenticationResultCode = AuthenticationResult.Succeeded;
                }
                catch (Exception theException)
                {
                    // Unexpected exceptions, including a missing agent record, are answered with
                    // ServerError.
                    theConnectionRefusedReason = ConnectionRefusedReason.ServerError;
                    this.ConfigOpenSessionResponseMessage(ref theResponse, theConnectionRefusedReason);
                    return theResponse;
                }

                return theResponse;
            }
        }

        /// <summary>
        /// Authenticates an agent connection, fills the session's client version and Agent, sets
        /// the agent's time-zone values, and returns the agent properties and license info.
        /// theSession.Authenticated becomes true only when the try block completes. After that come
        /// the connection log, the default subscription and a Licensed notification to admin
        /// consoles.
        /// </summary>
        public AuthenticateResponseMessage AuthenticateRequest(AuthenticateRequestMessage Request, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            AuthenticateResponseMessage theResponse = new AuthenticateResponseMessage();
            SetDefaultResponseMessage(Request, theResponse);

            // With an invalid license the default response is returned as is. No refusal reason is
            // set and the session is left unauthenticated.
            if (!this.IsValidLicense())
            {
                return theResponse; //Don't return agent status info for non-licensed agents.
            }

            ClientType theClientType;                                                           //Expected Client Type:  ExecutionAgent
            string theClientName = String.Empty;                                                //Expected Client Name:  AgentID
            string theClientID = String.Empty;                                                  //Expected Client ID:    AgentID
            string theConnectionID = String.Empty;                                              //Expected Connection ID
            string theClientVersion = String.Empty;                                             //Expected Client Version
            string theMessageID = String.Empty;                                                 //Expected Message ID

            ConnectionRefusedReason theConnectionRefusedReason = ConnectionRefusedReason.None;

            try
            {
                theClientType = Request.ClientType;
                theClientName = Request.ClientName;
                theClientID = Request.ClientID;
                theClientVersion = Request.ClientVersion;
                theConnectionID = Request.ConnectionID;
                theMessageID = Request.MessageID;

                // Same fallback chain as session opening: connection ID, then name, then ID. A
                // null connection ID is not replaced.
                if (theConnectionID == String.Empty)
                    theConnectionID = System.Guid.NewGuid().ToString();

                if (String.IsNullOrEmpty(theClientName))
                    theClientName = theConnectionID;

                if (String.IsNullOrEmpty(theClientID))
                    theClientID = theClientName;


                AgentConstruct theAgent;

                // The version and registration checks run under the m_DataManager lock.
                lock (m_DataManager)
                {
                    switch (theClientType)
                    {
                        case ClientType.ExecutionAgent:
                        case ClientType.ProcessAgent:

                            // Execution agents must report exactly the one version string compared
                            // here. Any other value logs a failed connection attempt and returns
                            // AgentUpgradeRequired. The version is stored on the session before
                            // the comparison, so a refused session still carries it.
                            if (theClientType == ClientType.ExecutionAgent)
                            {
                                theSession.ClientVersion = theClientVersion;

                                if (theClientVersion != "22.1.0.64")
                                {
                                    //Send a client connection attempt has failed to the logs.
                                    BelveNex.Constructs.v11.AgentConstruct theAgentConstruct = new AgentConstruct();
                                    theAgentConstruct.ID = theClientID;
                                    theAgentConstruct.Name = theClientName;
                                    m_LoggingManager.LogClientConnectAttempt(ClientType.ExecutionAgent, theAgentConstruct, theConnectionID, theSession.ClientIP, theSession.User, theSession.ClientHostname, "", "agent is the wrong version.");

                                    theConnectionRefusedReason = ConnectionRefusedReason.AgentUpgradeRequired;

                                    // ConfigOpenSessionResponseMessage takes a ref
                                    // OpenSessionResponseMessage, so a throwaway one is configured
                                    // and its five result fields are copied into the authenticate
                                    // response.
                                    OpenSessionResponseMessage theOpenSessionResponse = new OpenSessionResponseMessage();
                                    this.ConfigOpenSessionResponseMessage(ref theOpenSessionResponse, theConnectionRefusedReason);

                                    theResponse.ResponseErrorText = theOpenSessionResponse.ResponseErrorText;
                                    theResponse.Authority = theOpenSessionResponse.Authority;
                                    theResponse.Version = theOpenSessionResponse.Version;
                                    theResponse.ResponseResult = theOpenSessionResponse.ResponseResult;
                                    theResponse.AuthenticationResultCode = theOpenSessionResponse.AuthenticationResultCode;

                                    return theResponse;
                                }
                            }

                            // Process agents are not version-checked. The session is simply given
                            // the same version string.
                            if(theClientType == ClientType.ProcessAgent)
                            theSession.ClientVersion = "22.1.0.64";

                            // Unlike session opening, no registration is attempted here. An
                            // unknown agent is refused only when AttemptRegistration is false.
                            // Otherwise execution continues to the record lookup with the
                            // unvalidated ID.
                            if (!ValidateAgentID(ref theClientID, ref theClientName)) 
                            {

                                theConnectionRefusedReason = ConnectionRefusedReason.UnrecognizedClient;

                                if (Request.AttemptRegistration == false)
                                {
                                    //Send a failed auth message to the console 

                                    BelveNex.Constructs.v11.AgentConstruct theAgentConstruct = new AgentConstruct();
                                    theAgentConstruct.ID = theClientID;
                                    theAgentConstruct.Name = theClientName;
                                    // The failed attempt is logged before the refusal is built.
                                    // The refusal is built the same way as the version refusal
                                    // above.
                                    m_LoggingManager.LogClientConnectAttempt(ClientType.ExecutionAgent, theAgentConstruct, theConnectionID, theSession.ClientIP, theSession.User, theSession.ClientHostname, "", "agent is note registered.");

                                    OpenSessionResponseMessage theOpenSessionResponse = new OpenSessionResponseMessage();
                                    this.ConfigOpenSessionResponseMessage(ref theOpenSessionResponse, theConnectionRefusedReason);

                                    theResponse.ResponseErrorText = theOpenSessionResponse.ResponseErrorText;
                                    theResponse.Authority = theOpenSessionResponse.Authority;
                                    theResponse.Version = theOpenSessionResponse.Version;
                                    theResponse.ResponseResult = theOpenSessionResponse.ResponseResult;
                                    theResponse.AuthenticationResultCode = theOpenSessionResponse.AuthenticationResultCode;

                                    return theResponse;
                                }
                            }
                            break;
                    }
                }

                // A missing record makes the next property access throw, which the catch turns
                // into a ServerError.
                theAgent = (AgentConstruct)m_DataManager.GetRecord(theClientID, ConstructType.Agent);
                theSession.Agent = theAgent;

                // When the request's hour offset is -50, the server's own local zone supplies the
                // offset and DST flag. The offset is split into whole hours and minutes, so an
                // offset of -3:30 gives Hours -3 and Minutes -30. Otherwise the request's three
                // values are copied onto the agent object.
                if (Request.UTCHourOffset == -50)
                {
                    TimeZoneInfo theTimeZone = TimeZoneInfo.Local;
                    DateTime theTime = DateTime.Now;

                    theAgent.UTCHourOffset = theTimeZone.GetUtcOffset(theTime).Hours;
                    theAgent.UTCMinuteOffset = theTimeZone.GetUtcOffset(theTime).Minutes;
                    theAgent.DST = theTimeZone.IsDaylightSavingTime(theTime);
                }
                else
                {
                    theAgent.UTCHourOffset = Request.UTCHourOffset;
                    theAgent.UTCMinuteOffset = Request.UTCMinuteOffset;
                    theAgent.DST = Request.DST;

                }

                AgentPropertiesConstruct theAgentProperties = null;

                // The composite properties for this agent are fetched. Step logging is then forced
                // to the server-wide setting, whatever the agent's own properties say.
                theAgentProperties = GetCompositeAgentProperties(theClientID, null, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", null);

                theAgentProperties.EnableStepLogging = m_ServerProperties.EnableStepLogging;

                theResponse.AgentID = theAgent.ID;
                theResponse.AgentName = theAgent.Name;
                theResponse.AgentProperties = theAgentProperties;
                theResponse.AuthenticationResultCode = AuthenticationResult.Succeeded;
                // Success sets the authority to Agent and the version to the server's
                // SERVER_VERSION constant.
                theResponse.Authority = AuthenticatingAuthority.Agent;
                theResponse.Version = SERVER_VERSION;

                // The current license info is fetched again here and sent back to the agent.
                LicenseKeyInfo theLicenseKeyInfo = null;
                m_LicenseManager.GetLicenseKeyInfo(ref theLicenseKeyInfo);
                theResponse.LicenseKeyInfo = theLicenseKeyInfo;

                // This is set last in the try block, so any exception above leaves the session
                // unauthenticated.
                theSession.Authenticated = true;
            }
            catch (Exception theException)
            {
                // Exceptions are answered with ServerError, copied over from a throwaway
                // open-session response as above.
                theConnectionRefusedReason = ConnectionRefusedReason.ServerError;
                OpenSessionResponseMessage theErrorResponse = new OpenSessionResponseMessage();
                this.ConfigOpenSessionResponseMessage(ref theErrorResponse, theConnectionRefusedReason);

                theResponse.ResponseErrorText = theErrorResponse.ResponseErrorText;
                theResponse.Authority = theErrorResponse.Authority;
                theResponse.Version = theErrorResponse.Version;
                theResponse.ResponseResult = theErrorResponse.ResponseResult;
                theResponse.AuthenticationResultCode = theErrorResponse.AuthenticationResultCode;

                return theResponse;
            }

            // Reached only on success, because every failure path returns earlier. The connect is
            // logged with the session's agent, and a default log subscription is added for the
            // session ID.
            if (m_LoggingManager != null)
            {
                m_LoggingManager.LogClientConnect(theClientType, theSession.Agent, theSession.SessionID, theSession.ClientIP, null, theSession.ClientHostname, Request.OSUser);
                m_LoggingManager.AddDefaultSubscription(theSession.SessionID);
            }

            // The Licensed event is sent to admin consoles synchronously, and any exception from
            // sending it is swallowed.
            if (theClientType == ClientType.ExecutionAgent || theClientType == ClientType.ProcessAgent)
            {
                NotifyOfAgentEventRequestMessage theNotifyRequest = new NotifyOfAgentEventRequestMessage();
                theNotifyRequest.AgentEvent = AgentEventType.Licensed;
                theNotifyRequest.AgentID = theSession.Agent.ID;

                try
                {
                    m_CommBridge.SendMessageToAllClientsOfTypeRequested(theNotifyRequest, ClientType.AdminConsole);
                }
                catch (Exception theException)
                {
                }
            }

            return theResponse;
        }
        /// <summary>
        /// Ends a session: a null session is ignored. Otherwise the disconnect is logged, the
        /// session's log subscription is removed, and admin consoles get a Disconnected event. The
        /// event goes out for every client type, and its agent ID is null when no agent was ever
        /// attached to the session.
        /// </summary>
        public void CloseSessionRequest(BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            if (theSession == null)
                return;

            if (m_LoggingManager != null)
            {
                m_LoggingManager.LogClientDisconnect(theSession.ClientType, theSession.Agent, theSession.SessionID, theSession.ClientIP, theSession.User, theSession.ClientHostname, "");
                m_LoggingManager.RemoveSubscription(theSession.SessionID);
            }

            NotifyOfAgentEventRequestMessage theNotifyRequest = new NotifyOfAgentEventRequestMessage();

            theNotifyRequest.AgentEvent = AgentEventType.Disconnected;
            theNotifyRequest.AgentID = theSession.Agent?.ID;

            try
            {
                m_CommBridge.SendMessageToAllClientsOfTypeRequested(theNotifyRequest, ClientType.AdminConsole);
            }
            catch (Exception theException)
            {
            }
        }

        /// <summary>
        /// Handles an agent's report that a trigger fired. It returns early without acting if the
        /// license is invalid, the agent is disabled, or the current time falls inside one of the
        /// agent's exclusion periods. Otherwise it starts the trigger's workflows, directly or
        /// through a queue, and posts the condition result. The response always carries only the
        /// defaults.
        /// </summary>
        public NotifyOfTriggerFiringResponseMessage NotifyOfTriggerFiringRequest(NotifyOfTriggerFiringRequestMessage Request, BPAExecutionServerSession theSession)
        {
            WCFDebuggingFunnel();

            NotifyOfTriggerFiringResponseMessage theResponse = new NotifyOfTriggerFiringResponseMessage();
            SetDefaultResponseMessage(Request, theResponse);

            try
            {
                // The license check runs inside the try, so an exception it throws goes to
                // HandleServerException instead of escaping.
                if (!IsValidLicense())  
                {
                    return theResponse; //Don't start Triggers for non-licensed agents.
                }

                if (!IsAgentEnabled(Request.AgentID))   
                {
                    return theResponse;
                }

                #region Handle Exlusion Items
                // Exclusion periods are read for the reporting agent's ID, not for the trigger.
                List<ExclusionPeriod> listExclusionPeriods = m_DataManager.GetAllItemExclusionsForItem(Request.AgentID, ConstructType.Agent);
                // The time starts at DateTime.MinValue and keeps that value when there is no
                // session. With a session it is the current UTC time shifted by the agent's stored
                // offset, so 14:00 UTC with an offset of -5 hours and 0 minutes becomes 09:00. A
                // session without an Agent throws here and ends up in the catch.
                DateTime utcTime = DateTime.MinValue;


                if (theSession != null)
                {
                    //base the exclusion period decision on the time of the agent of the triggering time
                    utcTime = DateTime.UtcNow;
                    utcTime = utcTime.AddHours(theSession.Agent.UTCHourOffset);
                    utcTime = utcTime.AddMinutes(theSession.Agent.UTCMinuteOffset);
                }


                // The first exclusion period that covers the computed time returns at once, before
                // any workflow starts or any result is posted.
                foreach (ExclusionPeriod theExclusionPeriod in listExclusionPeriods)
                {
                    ScheduleExclusion theScheduleExclusion = ScheduleExclusion.FromExclusionPeriod(theExclusionPeriod);

                    bool bExcludeRun = ScheduleInstance.IsInsideExcludeSchedule(utcTime, theScheduleExclusion, new[] { InfoManager.HolidayFile });
                    if (bExcludeRun)
                    {
                        return theResponse;
                    }
                }
                #endregion

                #region TriggerFiredNotification


                Dictionary<String, String> TriggerParameterDictionary = null;
                Dictionary<String, String> ConditionParameterDictionary = new Dictionary<string, string>();

                // Both dictionaries are parsed separately from the same string, so adding RESULT
                // to the condition dictionary leaves the trigger dictionary untouched. With no
                // parameters the trigger dictionary stays null and the condition dictionary is
                // empty.
                if(Request.TriggerParameters != null && Request.TriggerParameters.Length > 0)
                {
                    TriggerParameterDictionary = TriggerParamStringToDictionary(Request.TriggerParameters);
                    ConditionParameterDictionary = TriggerParamStringToDictionary(Request.TriggerParameters);
                }

                // The USE_BLOCKINGCOLLECTION_FOR_TRIGGERS flag picks the path. When it is false,
                // workflows start on this call. Otherwise a notification stamped with local time
                // is added to m_TriggerNotificationQueue.
                if(!USE_BLOCKINGCOLLECTION_FOR_TRIGGERS)
                {
                    StartWorkflowsByTriggerID(Request.TriggerID, TriggerParameterDictionary, Request.AgentID);

                }
                else
                {
                    TriggerFiredNotification theNotification = new TriggerFiredNotification();
                    theNotification.TriggerID = Request.TriggerID;
                    theNotification.TriggerParameters = TriggerParameterDictionary;
                    theNotification.TriggeringAgentID = Request.AgentID;
                    theNotification.Timestamp = DateTime.Now;

                    m_TriggerNotificationQueue.Add(theNotification);
                }

                #region AutomationObjectRunResult

                // The run result is translated into a result type plus a numeric RESULT code.
                // Warning gives Warning and "3", Succeeded gives "1", Skipped "2",
                // NotCorrectConditionStatus gives NotDetermined and "4", Error "0", and anything
                // else gives None and "-1".
                int resultCode = 0;
                AutomationObjectRunResultType Result;
                switch (Request.Result)
                {
                    case ConditionalObjectRunResult.Error:
                        Result = AutomationObjectRunResultType.Error;
                        resultCode = 0;
                        break;
                    case ConditionalObjectRunResult.Warning:
                        Result = AutomationObjectRunResultType.Warning;
                        resultCode = 3;
                        break;
                    case ConditionalObjectRunResult.Succeeded:
                        Result = AutomationObjectRunResultType.Succeeded;
                        resultCode = 1;
                        break;
                    case ConditionalObjectRunResult.Skipped:
                        Result = AutomationObjectRunResultType.Skipped;
                        resultCode = 2;
                        break;
                    case ConditionalObjectRunResult.NotCorrectConditionStatus:
                        Result = AutomationObjectRunResultType.NotDetermined;
                        resultCode = 4;
                        break;
                    default:
                        Result = AutomationObjectRunResultType.None;
                        resultCode = -1;
                        break;
                }

                // If the parsed parameters already contain a RESULT key, Add throws. Workflows
                // have already been started or queued by then, but the result is not posted.
                ConditionParameterDictionary.Add("RESULT", resultCode.ToString());

                // The result is tied to the request's instance ID and agent ID. Its text is
                // replaced only when the request supplies non-null ResultText.
                AutomationObjectRunResult result = new AutomationObjectRunResult(Request.InstanceID, Result, String.Empty, null);
                result.ConditionParameterDictionary = ConditionParameterDictionary;
                result.AgentID = Request.AgentID;

               
                if (Request.ResultText != null)
                {
                    result.Text = Request.ResultText;
                }

                // The result is posted after the trigger has been handled, so the workflow manager
                // receives it whichever trigger path ran.
                m_WorkflowManager.PostAutomationObjectResult(result);
                #endregion

                #endregion
            }
            catch (Exception theException)
            {
                // Any exception is handed to HandleServerException with this server's event log
                // source, and the default response is still returned.
                BelveNex.Utilities.v11.ExceptionManager.HandleServerException(m_EventLogSourceName, theException);
            }

            return theResponse;
        }

        #endregion

    }
}
