/*
 * Tests that start and stop a whole execution server, and what a running server answers to an
 * agent that has no licence. The first two tests and the last build a ServerRig of their own
 * because they stop its server or take its database away. The start test checks what a fresh
 * database is seeded with and that the port accepts connections, then runs a workflow to its agent
 * before stopping. The schema test strips schema changes from the database and lets a server from
 * Program.CreateServer put them back. The last test breaks the database and waits for the stop and
 * for the mail that SmtpSink catches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BelveNex.BPAServer.Execution.Tests.Notifications;
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.Communications.Server;
using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF;
using BelveNex.Utilities.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Server
{
    /// <summary>
    /// The program's start and stop, and what a running server answers without a licence.
    /// </summary>
    [Collection("WorkflowManager")]
    public class ServerStartTests
    {
        /// <summary>
        /// The collection's shared server, used here only by the licence test; the other tests
        /// build their own rig, so stopping a server never touches the shared one.
        /// </summary>
        private readonly ServerRig m_Shared;

        public ServerStartTests(SharedServer theShared)
        {
            m_Shared = theShared.Rig;
        }

        [Fact]
        public void StartOnAnEmptyDatabaseSetsItUpAndOpensTheEndpointsThatStopCloses()
        {
            // A rig of this test's own, because the test stops its server; the using block
            // disposes the rig at the end.
            using (ServerRig theRig = new ServerRig())
            {
                IBPAServerDataManager theData = theRig.Get<IBPAServerDataManager>("m_DataManager");
                // True here means the server reports itself as started.
                Assert.True(theRig.Server.RetrieveExecutionServerStatusRequested());
                Assert.Equal("22.1.0.64", theRig.Database.Values("SELECT SchemaVersion FROM bpasystem"));
                Assert.NotNull(theData.GetUserByUsername("Administrator"));
                Assert.Single(theData.GetConstructsByParentID(ConstructType.WorkflowProperties, WorkflowPropertiesConstruct._ID));
                Assert.Equal("Administrators", theData.GetConstructsByParentID(ConstructType.UserGroup, "{E6B6C664-3B87-43a1-AD19-4B60191B8F3C}")[0].Name);
                // The port must accept connections while the server runs; after Stop the same
                // check must fail.
                Assert.True(ServerRig.IsListening(theRig.Port));

                // A workflow whose task is still running on its agent when the server stops.
                AgentConstruct theAgent = new AgentConstruct { Name = "Agent", ParentID = "{A5B6AF52-5DAC-45a0-8B26-602E3E3BBC59}" };
                TaskConstruct theTask = new TaskConstruct { Name = "Task", ParentID = "{E893A7FD-2758-4315-9181-93F8728332E5}" };
                theData.CreateRecord(theAgent);
                theData.CreateRecord(theTask);
                WorkFlowConstruct theWorkflow = new WorkFlowConstruct { Name = "W", ParentID = "{589D12C2-1282-4466-B7E3-FE547509AF31}" };
                theWorkflow.Items.Add(new WorkFlowItemConstruct { ID = "A", Name = "A", ConstructType = ConstructType.Task, ConstructID = theTask.ID, AgentID = theAgent.ID });
                theData.CreateRecord(theWorkflow);
                // Connect puts a session for the agent in place, so the server has a queue to put
                // agent requests on, and the test reads that queue.
                BPAExecutionServerSession theSession = theRig.Connect(theAgent);
                WorkflowManager theManager = theRig.Get<WorkflowManager>("m_WorkflowManager");
                // No breakpoints, starting item "A" and a new transaction id.
                theManager.StartWorkflowFromGUI(theWorkflow, new Dictionary<string, List<WorkflowBreakpoint>>(), new List<string> { "A" }, string.Empty, null, false, InfoManager.NewGUID(), null);
                // The wait is given a longer limit than the other waits, as its message explains,
                // because the first dispatch on a new server can be slow.
                ServerRig.WaitFor(() => theSession.AgentMessageQueue.OfType<RunTaskOnAgentRequestMessage>().Any(), "the task sent to its agent (a new server's thread pool is slow to grow)", 30);

                // Stop is called while the task is still outstanding on its agent.
                theRig.Server.Stop();
                Assert.False(theRig.Server.RetrieveExecutionServerStatusRequested());
                Assert.False(ServerRig.IsListening(theRig.Port));
                // The manager's finalizer, which runs after the stop, leaves the unloaded store alone.
                typeof(WorkflowManager).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(theManager, null);
            }
        }

        [Fact]
        public void StartAppliesTheSchemaChangesToADatabaseThatGivesNoVersion()
        {
            using (ServerRig theRig = new ServerRig())
            {
                // The rig's own server is stopped first, so only the server made in the loop works
                // on the database.
                theRig.Server.Stop();
                // A new database has no columns of the schema changes; its bpasystem without a
                // version, then without bpasystem, as an older database is.
                foreach (string theOlderDatabase in new[] { "UPDATE bpasystem SET SchemaVersion = NULL", "DROP TABLE bpasystem" })
                {
                    // IF EXISTS keeps the second pass working after the first pass's server has
                    // added the column back.
                    theRig.Database.Values("ALTER TABLE belvenexconstructs DROP COLUMN IF EXISTS SuccessCount");
                    theRig.Database.Values(theOlderDatabase);
                    // CreateServer builds the server as the program does, so Start runs the
                    // program's schema step.
                    ExecutionServer theServer = Program.CreateServer();
                    theServer.Start();
                    Assert.True(theServer.RetrieveExecutionServerStatusRequested());
                    theServer.Stop();

                    // @p0 is the rig database's name, which limits the column lookup to that
                    // schema.
                    Assert.Equal("SuccessCount", theRig.Database.Values("SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = @p0 AND TABLE_NAME = 'belvenexconstructs' AND COLUMN_NAME = 'SuccessCount'", theRig.Database.Name));
                    // In the second pass this shows that bpasystem was created again and given a
                    // version.
                    Assert.Equal("22.1.0.64", theRig.Database.Values("SELECT SchemaVersion FROM bpasystem"));
                }
            }
        }

        [Fact]
        public void AgentOpeningASessionOverTcpIsRefusedForTheLicence()
        {
            // AsAgent makes the request through the server's agent side; the open-session request
            // names an execution agent and carries message id "m1".
            OpenSessionResponseMessage theResponse = m_Shared.AsAgent(theAgent => theAgent.OpenSessionRequest(new OpenSessionRequestMessage { ClientType = ClientType.ExecutionAgent, ClientID = "agent-1", ClientVersion = "22.1.0.64", MessageID = "m1" }));

            Assert.False(theResponse.ResponseResult);
            Assert.Equal(AuthenticationResult.Failed, theResponse.AuthenticationResultCode);
            // The refusal carries the request's MessageID, so the caller can match the response to
            // its request.
            Assert.Equal("m1", theResponse.MessageID);
            Assert.Contains("licence", theResponse.ResponseErrorText);
        }

        [Fact]
        public async Task LosingTheDatabaseStopsTheServerAndMailsTheServersRecipient()
        {
            using (ServerRig theRig = new ServerRig())
            using (SmtpSink theSink = new SmtpSink())
            {
                // The server's mail settings point at the local SmtpSink port, so the notification
                // goes to the sink.
                theRig.Get<ServerPropertiesConstruct>("m_ServerProperties").ConfigurationConstruct = new ConfigurationConstruct { EmailServer = "127.0.0.1", EmailPort = theSink.Port, EmailFromAddress = "server@example.com", EmailToAddress = "operator@example.com" };
                // Disposing the rig's database takes it away from under the running server.
                theRig.Database.Dispose();
                // The next data-manager call has to fail; the assertions that follow expect the
                // server to have stopped after that.
                Assert.ThrowsAny<Exception>(() => theRig.Get<IBPAServerDataManager>("m_DataManager").GetBPASystemConstruct());

                Assert.False(theRig.Server.RetrieveExecutionServerStatusRequested());
                Assert.False(ServerRig.IsListening(theRig.Port));
                // WhenAny bounds the wait at 20 seconds; Assert.Same passes only if the sink's
                // message task finished first.
                Assert.Same(theSink.Message, await Task.WhenAny(theSink.Message, Task.Delay(20000)));
                // The mail text has to name the recipient set in the configuration above.
                Assert.Contains("operator@example.com", await theSink.Message);
            }
        }
    }
}
