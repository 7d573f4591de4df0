/*
 * Exercises the ExecutionServer that all tests of the WorkflowManager collection share through the
 * SharedServer fixture, from the side of agents and the management server. Each instance of the
 * class stores a new agent whose name holds a random GUID, so tests sharing one server and
 * database can pick out their own agent and audit lines. Sessions are put straight into the
 * server's session table with ServerRig.Connect instead of going through OpenSession. Several
 * tests first show that a public request is refused, then call the private method behind it with
 * ServerRig.Call and check the work it does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.Communications.Server;
using BelveNex.Constructs.v11;
using BelveNex.Constructs.v11.Licensing;
using BelveNex.Messages.WCF;
using BelveNex.Utilities.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Server
{
    /// <summary>
    /// What agents and the management server ask of the server as the program joins it; gated
    /// requests are taken up behind the licence gate.
    /// </summary>
    [Collection("WorkflowManager")]
    public class AgentAndManagementTests
    {
        /// <summary>
        /// Passed as the server argument of updates, renames and property lookups.
        /// </summary>
        private const string SERVER_ID = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
        private readonly ServerRig m_Rig;
        private readonly IBPAServerDataManager m_Data;
        /// <summary>
        /// The random name keeps the LIKE search on audit events to this test's agent.
        /// </summary>
        private readonly AgentConstruct m_Agent = new AgentConstruct { Name = "Agent " + Guid.NewGuid().ToString("N"), ParentID = "{A5B6AF52-5DAC-45a0-8B26-602E3E3BBC59}" };

        public AgentAndManagementTests(SharedServer theShared)
        {
            m_Rig = theShared.Rig;
            // Read by reflection from the server's private field.
            m_Data = m_Rig.Get<IBPAServerDataManager>("m_DataManager");
            m_Data.CreateRecord(m_Agent);
        }

        /// <summary>
        /// Looked up by reflection on every use.
        /// </summary>
        private BPAExecutionServerWCFServer WCFServer => m_Rig.Get<BPAExecutionServerWCFServer>("m_WCFServer");

        [Fact]
        public void AgentFetchesItsQueuedMessagesOnceAndClosesItsSessionOverTcp()
        {
            BPAExecutionServerSession theSession = m_Rig.Connect(m_Agent);
            WCFServer.RunTaskOnAgentRequestAsync(new RunTaskOnAgentRequestMessage { InstanceID = "i1" }, theSession);

            // AsAgent runs the lambda on its own thread through a TCP channel and hands back the
            // two counts.
            int[] theCounts = m_Rig.AsAgent(theAgent =>
            {
                // The first fetch returns the queued run-task message; the second returning none
                // shows that a fetch empties the queue.
                int theFirst = theAgent.QueryAgentMessagesRequest(new QueryAgentMessageQueueRequestMessage { ConnectionID = theSession.SessionID }).Messages.OfType<RunTaskOnAgentRequestMessage>().Count();
                int theSecond = theAgent.QueryAgentMessagesRequest(new QueryAgentMessageQueueRequestMessage { ConnectionID = theSession.SessionID }).Messages.Count;
                theAgent.CloseSessionRequest(new MessageBase { ConnectionID = theSession.SessionID });
                return new[] { theFirst, theSecond };
            });

            Assert.Equal(new[] { 1, 0 }, theCounts);
            // After CloseSession the server finds no session for the agent's ID.
            Assert.Null(WCFServer.GetSessionFromAgentID(m_Agent.ID));
            // The audit is written in the background, so it is polled; the pattern needs the
            // agent's name followed somewhere by "disconnected".
            ServerRig.WaitFor(() => m_Rig.Database.Values("SELECT COUNT(*) FROM auditevents WHERE Data LIKE @p0", "%" + m_Agent.Name + "%disconnected%") != "0", "the disconnection audited (written in the background)");
        }

        [Fact]
        public void AgentAuthenticatingOverTcpIsRefusedForTheLicenceAndStaysUnauthenticated()
        {
            BPAExecutionServerSession theSession = m_Rig.Connect(m_Agent);
            // Cleared so the test can show that the refused request does not set it again.
            theSession.Authenticated = false;

            AuthenticateResponseMessage theResponse = m_Rig.AsAgent(theAgent => theAgent.AuthenticateRequest(new AuthenticateRequestMessage { ConnectionID = theSession.SessionID, MessageID = "m1", ClientType = ClientType.ExecutionAgent, ClientID = m_Agent.ID, ClientName = m_Agent.Name, ClientVersion = "22.1.0.64" }));

            Assert.Equal(AuthenticationResult.Failed, theResponse.AuthenticationResultCode);
            // The reply carries the request's MessageID, so the client can match it.
            Assert.Equal("m1", theResponse.MessageID);
            Assert.Null(theResponse.AgentProperties);
            Assert.False(theSession.Authenticated);
        }

        [Fact]
        public void AgentKnownByNameIsTakenForItsRecordAndGetsItsCompositeProperties()
        {
            // MonitorAgentConnection is stored false, yet the composite read below must report
            // true, while LowestCompletionState must come through as stored.
            m_Data.CreateRecord(new AgentPropertiesConstruct { ParentID = m_Agent.ID, StagingPropertiesSpecified = true, UseLowestCompletionState = true, LowestCompletionState = 2, MonitorAgentConnection = false });

            // The array is passed as the method's arguments, and reflection writes its ref or out
            // values back into it; the upper-cased name shows the lookup ignores case.
            object[] theIDAndName = { m_Agent.Name.ToUpper(), string.Empty };
            Assert.True((bool)m_Rig.Call("ValidateAgentID", theIDAndName));
            // Afterwards the array holds the stored ID and the name as stored.
            Assert.Equal(new object[] { m_Agent.ID, m_Agent.Name }, theIDAndName);

            // Call treats a null argument as matching any parameter type.
            AgentPropertiesConstruct theProperties = (AgentPropertiesConstruct)m_Rig.Call("GetCompositeAgentProperties", m_Agent.ID, null, SERVER_ID, null);
            Assert.Equal(m_Agent.ID, theProperties.ParentID);
            Assert.Equal(2, theProperties.LowestCompletionState);
            Assert.True(theProperties.MonitorAgentConnection);
        }

        [Fact]
        public void MetricsThatAConnectedAgentReportsReachManagementBehindTheLicence()
        {
            BPAExecutionServerSession theSession = m_Rig.Connect(m_Agent);
            m_Rig.Server.NotifyOfMetricsReportedRequest(new NotifyOfMetricsReportedRequestMessage { Metrics = new AgentMetrics { TotalCPUPercentage = 42 } }, theSession);
            // The public request keeps nothing on the session.
            Assert.Null(theSession.LatestMetrics);

            // Behind the licence, the report is kept on the agent's session.
            theSession.LatestMetrics = new AgentMetrics { TotalCPUPercentage = 42 };
            // GetAllAgentMetricsRequested reads the value from the session of each connected
            // agent.
            Assert.Equal(42, m_Rig.Server.GetAllAgentMetricsRequested().Single(m => m.AgentID == m_Agent.ID).TotalCPUPercentage);
        }

        [Fact]
        public void TriggerOfAWorkflowIsAssignedToItsAgentWhateverTheCaseOfTheAgentID()
        {
            TriggerConstruct theTrigger = new TriggerConstruct { Name = "File", Wait = true, TriggerType = TriggerType.File };
            m_Data.CreateRecord(theTrigger);
            WorkFlowConstruct theWorkflow = new WorkFlowConstruct { Name = "W", ParentID = "{589D12C2-1282-4466-B7E3-FE547509AF31}" };
            theWorkflow.Triggers.Add(new WorkFlowTriggerConstruct { ID = "T", ConstructID = theTrigger.ID, TriggerType = TriggerType.File, AgentID = m_Agent.ID });
            m_Data.CreateRecord(theWorkflow);

            // The argument is wrapped in an array because passing a lone null to a params
            // parameter makes the whole argument array null. The computed assignment replaces the
            // server's own map.
            ServerRig.Set(m_Rig.Server, "m_AgentTriggerAssignments", m_Rig.Call("DetermineAgentTriggerAssignment", new object[] { null }));

            // The ID is upper-cased to show that the lookup ignores case.
            Assert.Contains(m_Rig.Server.GetTriggersAssignedToAgentRequested(m_Agent.ID.ToUpper()), t => t.ID == theTrigger.ID);
        }

        [Fact]
        public void OfflineAgentIsRenamedBehindTheLicence()
        {
            AgentConstruct theRenamed = new AgentConstruct { ID = m_Agent.ID, Name = "Renamed " + m_Agent.Name };
            // The public request returns null and leaves the stored name unchanged.
            Assert.Null(m_Rig.Server.RenameAgentRequested(theRenamed, SERVER_ID, "c1"));
            Assert.Equal(m_Agent.Name, m_Data.GetRecord(m_Agent.ID, ConstructType.Agent).Name);

            m_Rig.Call("RenameAgent", m_Agent.ID, theRenamed.Name, SERVER_ID, "c1");
            Assert.Equal(theRenamed.Name, m_Data.GetRecord(m_Agent.ID, ConstructType.Agent).Name);
        }

        [Fact]
        public void StartUpIntegrityCheckEnablesADisabledAdministratorAndCiphersAnOldPassword()
        {
            UserConstruct theAdministrator = m_Data.GetUserByUsername("Administrator");
            theAdministrator.Enabled = false;
            // A plain value without an encryption header stands for a password stored before
            // ciphering.
            theAdministrator.CipherPassword = "adminpw";
            m_Data.UpdateRecord(theAdministrator, SERVER_ID);

            m_Rig.Call("CheckDataIntegrity");

            theAdministrator = m_Data.GetUserByUsername("Administrator");
            Assert.True(theAdministrator.Enabled);
            // After the check, the password carries the header of the most advanced encryption and
            // still validates against the same plain text.
            Assert.StartsWith(StringManager.GetEncryptionHeaderOfMostAdvanced(), theAdministrator.CipherPassword);
            Assert.True(theAdministrator.ValidatePassword("adminpw"));
        }

        [Fact]
        public void LicenceKeysAreRefusedAndNoneIsValid()
        {
            Assert.False(m_Rig.Server.ApplyLicenseKeyRequested(new ApplyLicenseKeyRequestMessage { LicenseKey = "AAAA-BBBB" }).ResponseResult);
            // Exactly one key info comes back, and it is invalid.
            Assert.False(m_Rig.Server.GetLicenseKeyInfoRequested(new GetLicenseKeyInfoRequestMessage()).LicenseKeyInfos.Single().IsKeyValid);
        }

        [Fact]
        public void AgentUpgradeIsRefusedByTheLicenceAndBehindItTheInstallerGoesInFragmentsAndTheWaitTimesOut()
        {
            BPAExecutionServerSession theSession = m_Rig.Connect(m_Agent);
            string theInstaller = Path.Combine(InfoManager.GetExePath(), "Belvenex Agent 2022 (32-bit).msi");
            // An installer of 1536 KiB, 1,572,864 bytes, written to the program folder under the
            // name the server reads.
            File.WriteAllBytes(theInstaller, new byte[1536 * 1024]);
            try
            {
                m_Rig.Server.UpgradeAgentRequested(m_Agent.ID, m_Data.GetUserByUsername("Administrator"));
                // The public upgrade request queues nothing for the agent.
                Assert.Empty(theSession.AgentMessageQueue);

                m_Rig.Call("SendAgentUpdateOld", m_Agent.ID, false);
                List<SendFileFragmentRequestMessage> theFragments = theSession.AgentMessageQueue.OfType<SendFileFragmentRequestMessage>().ToList();
                // Two fragments, numbered from 0, that together hold all 1,572,864 bytes: one
                // fragment holds at least half the file and less than all of it, and both carry a
                // fixed file name that differs from the one on disk.
                Assert.Equal(new[] { 0, 1 }, theFragments.Select(f => f.FragmentID));
                Assert.All(theFragments, f => Assert.True(f.Filename == "BelveNex BPA Agent.msi" && f.TotalFragments == 2));
                Assert.Equal(1536 * 1024, theFragments.Sum(f => Convert.FromBase64String(f.Base64Bytes).Length));
            }
            finally
            {
                // Deleted even when an assert fails, so the folder is left as it was for later
                // tests.
                File.Delete(theInstaller);
            }

            // The wait for the agent to come back, as the request leaves it, times out.
            System.Timers.Timer theTimer = new System.Timers.Timer();
            // The test registers its own timer under the agent's ID, as a started upgrade would,
            // so the handler has an entry to act on.
            Dictionary<string, System.Timers.Timer> theTimers = m_Rig.Get<Dictionary<string, System.Timers.Timer>>("m_AgentIDToUpgradeTimer");
            lock (theTimers)
                theTimers.Add(m_Agent.ID, theTimer);
            // Runs the elapsed handler with that timer as sender; it must mark the agent
            // ReinstallTimedOut and drop the map entry.
            m_Rig.Call("theAgentUpgradeTimer_Elapsed", theTimer, null);
            Assert.Equal(AgentUpgradeStep.ReinstallTimedOut, ((AgentConstruct)m_Data.GetRecord(m_Agent.ID, ConstructType.Agent)).AgentUpgradeStep);
            Assert.False(theTimers.ContainsKey(m_Agent.ID));
        }

        [Fact]
        public void TriggerChangedInTheStoreIsFoundByTheRefreshThreadTheDebugFileEnablesAndBehindTheLicenceReachesTheAgent()
        {
            BPAExecutionServerSession theSession = m_Rig.Connect(m_Agent);
            TriggerConstruct theTrigger = new TriggerConstruct { Name = "File", Wait = true, TriggerType = TriggerType.File };
            m_Data.CreateRecord(theTrigger);
            WorkFlowConstruct theWorkflow = new WorkFlowConstruct { Name = "W", ParentID = "{589D12C2-1282-4466-B7E3-FE547509AF31}" };
            theWorkflow.Triggers.Add(new WorkFlowTriggerConstruct { ID = "T", ConstructID = theTrigger.ID, TriggerType = TriggerType.File, AgentID = m_Agent.ID });
            m_Data.CreateRecord(theWorkflow);

            // The thread tells of a change in the event log, kept here in files of the test's own.
            string theDebugFile = Path.Combine(InfoManager.GetExePath(), "BPAS_EXEC.debug.xml");
            // The event log is redirected to a temp folder through Mono's variable, so the
            // thread's log lines can be searched as files.
            string theEventLog = Path.Combine(Path.GetTempPath(), "bpas_eventlog_" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + theEventLog);
            // Enables the refresh thread with a frequency of 1.
            File.WriteAllText(theDebugFile, "<Debug><EnableTriggerRefreshThread>true</EnableTriggerRefreshThread><TriggerRefreshFrequency>1</TriggerRefreshFrequency></Debug>");
            try
            {
                // The refresh thread's map of known triggers, reached through the server's
                // TriggerRefreshing field.
                Dictionary<string, TriggerConstruct> theKnown = (Dictionary<string, TriggerConstruct>)ServerRig.Get(m_Rig.Get<object>("TriggerRefreshing"), "m_IDToTrigger");
                // Waits up to 20 seconds for a pass that records the new trigger, taking the map's
                // lock as a reader.
                ServerRig.WaitFor(() => { lock (theKnown) return theKnown.ContainsKey(theTrigger.ID); }, "the thread's first pass", 20);
                // Lets more than one refresh interval pass before the change.
                System.Threading.Thread.Sleep(1100);
                theTrigger.Name = "Changed " + theTrigger.ID;
                m_Data.UpdateRecord(theTrigger, SERVER_ID);
                // The change counts as found once a log file holds the message with the trigger's
                // new name.
                ServerRig.WaitFor(() => Directory.Exists(theEventLog) && Directory.GetFiles(theEventLog, "*.log", SearchOption.AllDirectories).Any(f => File.ReadAllText(f).Contains("Modified trigger detected: " + theTrigger.Name)), "the change found");
            }
            finally
            {
                // Removes the debug file and the variable whatever happened, so later tests run
                // without them.
                File.Delete(theDebugFile);
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }

            // The thread hands the workflow to WorkflowsModified, which the licence refuses; behind it, the agent gets the changed trigger.
            m_Rig.Server.WorkflowsModified(new List<WorkFlowConstruct> { theWorkflow });
            // The private method behind the refused call queues exactly one trigger update,
            // carrying the changed name.
            m_Rig.Call("NotifyAgentsOfTriggerChanges", theWorkflow);
            Assert.Equal(theTrigger.Name, theSession.AgentMessageQueue.OfType<UpdateTriggerOnAgentRequestMessage>().Single().Trigger.Name);
        }

        /// <summary>
        /// The refresh thread's data manager: no constructs, and a first trigger scan that fails as
        /// an unavailable database does; the second trigger scan stops the thread.
        /// </summary>
        private class FailingOnceDataManager : RealProxy
        {
            /// <summary>
            /// The reference time of each trigger scan, in call order.
            /// </summary>
            public readonly List<DateTime> TriggerReferences = new List<DateTime>();
            /// <summary>
            /// Set after construction, because the thread is created after the proxy.
            /// </summary>
            public object RefreshThread;

            /// <summary>
            /// A RealProxy over the interface: every call through its transparent proxy lands in
            /// Invoke.
            /// </summary>
            public FailingOnceDataManager() : base(typeof(IBPAServerDataManager)) { }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                // Only trigger scans are counted; every other call gets an empty collection.
                if (call.MethodName == "GetConstructsModifiedSinceReference" && (ConstructType)call.GetArg(0) == ConstructType.Trigger)
                {
                    TriggerReferences.Add((DateTime)call.GetArg(1));
                    if (TriggerReferences.Count == 1)
                        return new ReturnMessage(new InvalidOperationException("The database is unavailable."), call);
                    // The second scan stops the thread by reflection, then falls through to an
                    // empty result so the thread's loop can end.
                    RefreshThread.GetType().GetMethod("Stop").Invoke(RefreshThread, null);
                }
                return new ReturnMessage(new ConstructCollection(), null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void RefreshThreadOutlivesAFailedScanAndScansItsWindowAgain()
        {
            FailingOnceDataManager theData = new FailingOnceDataManager();
            // The internal thread type is created by name and never started; its loop is run
            // directly below.
            theData.RefreshThread = Activator.CreateInstance(typeof(ExecutionServer).Assembly.GetType("BelveNex.BPAServer.Execution.TriggerRefreshThread"));
            // The proxy takes the place of the thread's data manager.
            ServerRig.Set(theData.RefreshThread, "m_DataManager", theData.GetTransparentProxy());
            ServerRig.Set(theData.RefreshThread, "m_ExecutionServer", m_Rig.Server);

            // A debug file of this thread's own: the shared server's refresh thread would fill its
            // caches from the program's one once, before the other refresh test's trigger exists.
            string theDebugFile = Path.GetTempFileName();
            // CONFIG_FILE is pointed at the temp file before the loop reads it.
            ServerRig.Set(theData.RefreshThread, "CONFIG_FILE", theDebugFile);
            File.WriteAllText(theDebugFile, "<Debug><EnableTriggerRefreshThread>true</EnableTriggerRefreshThread><TriggerRefreshFrequency>1</TriggerRefreshFrequency></Debug>");
            try
            {
                // The thread's loop, run here until the second scan stops it.
                theData.RefreshThread.GetType().GetMethod("Execute", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(theData.RefreshThread, null);
            }
            finally
            {
                File.Delete(theDebugFile);
            }

            // Two scans mean the thread kept running after the failure.
            Assert.Equal(2, theData.TriggerReferences.Count);
            // Equal references show that the failed scan's window is scanned again instead of
            // skipped.
            Assert.Equal(theData.TriggerReferences[0], theData.TriggerReferences[1]);
        }
    }
}
