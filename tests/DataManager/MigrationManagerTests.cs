/*
 * Checks MigrationManager's static table helpers, its datastore-to-datastore migration and its
 * connection test against throwaway MySQL databases made by TestDatabase. The first test asks
 * whether tables exist, creates them, writes an agent and a system record into the source through
 * BPAServerDataManager, and migrates them to a second database. It then points the same data
 * manager at the destination to read them back, and clears the tables there. The second test
 * compares a connection to a port with nothing listening against the plain test server.
 */
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.BPAServer.Migration.v11;
using BelveNex.Constructs.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.DataManager
{
    public class MigrationManagerTests
    {
        [Fact]
        public void TablesAreCreatedFoundMigratedAndCleared()
        {
            using (TestDatabase source = new TestDatabase())
            using (TestDatabase destination = new TestDatabase())
            {
                // couldConnect starts false and tablesExist starts true, so the asserts below
                // prove the query wrote both values and did not leave them as they were.
                bool couldConnect = false, tablesExist = true;
                MigrationManager.QueryDoTablesExist(DataStoreType.MySQL, source.ConnectionString, ref couldConnect, ref tablesExist);
                Assert.True(couldConnect);
                Assert.False(tablesExist);

                MigrationManager.CreateDatabaseTables(DataStoreType.MySQL, source.ConnectionString);
                MigrationManager.QueryDoTablesExist(DataStoreType.MySQL, source.ConnectionString, ref couldConnect, ref tablesExist);
                Assert.True(tablesExist);

                BPAServerDataManager dataManager = new BPAServerDataManager();
                dataManager.LoadDataAdapter(DataStoreType.MySQL, source.ConnectionString);
                dataManager.CreateRecord(new AgentConstruct { Name = "Agent 1" });
                dataManager.CreateRecord(new BPASystemConstruct { SchemaVersion = "22.1.0.64" });

                new MigrationManager().MigrateFromSourceDatastore11ToDestinationDatastore11(DataStoreType.MySQL, source.ConnectionString, DataStoreType.MySQL, destination.ConnectionString);
                // From here on every read goes to the destination, so the checks after
                // ClearDatabaseTables see the cleared destination and not the source.
                dataManager.LoadDataAdapter(DataStoreType.MySQL, destination.ConnectionString);
                Assert.Equal("Agent 1", dataManager.GetAllConstructs(ConstructType.Agent)[0].Name);
                Assert.Equal("22.1.0.64", dataManager.GetBPASystemConstruct().SchemaVersion);

                MigrationManager.ClearDatabaseTables(DataStoreType.MySQL, destination.ConnectionString);
                Assert.Empty(dataManager.GetAllConstructs(ConstructType.Agent));
                Assert.Null(dataManager.GetBPASystemConstruct());
            }
        }

        [Fact]
        public void ConnectionTestFailsForAClosedPort()
        {
            // A port that the other test class hands out as free, taken here as one with nothing
            // listening.
            int port = Communications.BPAExecutionServerWCFServerTests.FreePort();

            Assert.False(MigrationManager.TestDataStoreConnection(DataStoreType.MySQL, "Host=127.0.0.1;Port=" + port + ";User Id=bpas;Password=bpas;SslMode=None", false));
            // TestDatabase.Server names no database, so this connection reaches the server itself.
            Assert.True(MigrationManager.TestDataStoreConnection(DataStoreType.MySQL, TestDatabase.Server, false));
        }
    }
}
