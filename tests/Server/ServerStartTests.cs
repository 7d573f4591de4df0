using System;
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.Communications.Server;
using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Server
{
    /// <summary>
    /// The program's start and stop, and what a running server answers without a licence.
    /// </summary>
    [Collection("WorkflowManager")]
    public class ServerStartTests
    {
        private readonly ServerRig m_Shared;

        public ServerStartTests(SharedServer theShared)
        {
            m_Shared = theShared.Rig;
        }

        [Fact]
        public void StartOnAnEmptyDatabaseSetsItUpAndOpensTheEndpointsThatStopCloses()
        {
            using (ServerRig theRig = new ServerRig())
            {
                IBPAServerDataManager theData = theRig.Get<IBPAServerDataManager>("m_DataManager");
                Assert.True(theRig.Server.RetrieveExecutionServerStatusRequested());
                Assert.Equal("22.1.0.64", theRig.Database.Values("SELECT SchemaVersion FROM bpasystem"));
                Assert.NotNull(theData.GetUserByUsername("Administrator"));
                Assert.Single(theData.GetConstructsByParentID(ConstructType.WorkflowProperties, WorkflowPropertiesConstruct._ID));
                Assert.Equal("Administrators", theData.GetConstructsByParentID(ConstructType.UserGroup, "{E6B6C664-3B87-43a1-AD19-4B60191B8F3C}")[0].Name);
                Assert.True(ServerRig.IsListening(theRig.Port));

                theRig.Server.Stop();
                Assert.False(theRig.Server.RetrieveExecutionServerStatusRequested());
                Assert.False(ServerRig.IsListening(theRig.Port));
            }
        }

        [Fact]
        public void AgentOpeningASessionOverTcpIsRefusedForTheLicence()
        {
            OpenSessionResponseMessage theResponse = m_Shared.AsAgent(theAgent => theAgent.OpenSessionRequest(new OpenSessionRequestMessage { ClientType = ClientType.ExecutionAgent, ClientID = "agent-1", ClientVersion = "22.1.0.64", MessageID = "m1" }));

            Assert.False(theResponse.ResponseResult);
            Assert.Equal(AuthenticationResult.Failed, theResponse.AuthenticationResultCode);
            Assert.Equal("m1", theResponse.MessageID);
            Assert.Contains("licence", theResponse.ResponseErrorText);
        }

        [Fact]
        public void LosingTheDatabaseStopsTheServer()
        {
            using (ServerRig theRig = new ServerRig())
            {
                theRig.Database.Dispose();
                Assert.ThrowsAny<Exception>(() => theRig.Get<IBPAServerDataManager>("m_DataManager").GetBPASystemConstruct());

                Assert.False(theRig.Server.RetrieveExecutionServerStatusRequested());
                Assert.False(ServerRig.IsListening(theRig.Port));
            }
        }
    }
}
