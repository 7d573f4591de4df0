/*
 * Checks BPAServerDataManager against a MySQL test database that the class fixture creates and
 * migrates once for all tests. The tests cover the create, read, update and delete cycle across
 * folders, tasks, agents and workflows, and where-clause queries. They also cover the log trimming
 * thread removing rows older than their window, user lookup and the administrator account from a
 * config file, and error points kept per workflow. The last test builds its own data manager on a
 * database that it disposes, to see how a lost store is reported.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.BPAServer.Migration.v11;
using BelveNex.Constructs.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.DataManager
{
    public class DataManagerTests : IClassFixture<DataManagerTests.Store>
    {
        /// <summary>
        /// xUnit builds this once for the class through IClassFixture, and every test shares it.
        /// Tests therefore see each other's rows and pick out their own by ID.
        /// </summary>
        public sealed class Store : IDisposable
        {
            public readonly TestDatabase Database = new TestDatabase();
            public readonly BPAServerDataManager DataManager = new BPAServerDataManager();

            public Store()
            {
                // Tables are created before the adapter is loaded on the same connection string.
                MigrationManager.CreateDatabaseTables(DataStoreType.MySQL, Database.ConnectionString);
                DataManager.LoadDataAdapter(DataStoreType.MySQL, Database.ConnectionString);
            }

            public void Dispose()
            {
                // The adapter is unloaded before its database is disposed.
                DataManager.UnloadDataAdapter();
                Database.Dispose();
            }
        }

        /// <summary>
        /// The task's folder hangs under TasksRoot, which GetPath below names Tasks; the workflow
        /// hangs under WorkflowsRoot.
        /// </summary>
        private const string TasksRoot = "{E893A7FD-2758-4315-9181-93F8728332E5}";
        private const string WorkflowsRoot = "{589D12C2-1282-4466-B7E3-FE547509AF31}";
        private const string UserID = "{D861132E-8459-4201-A487-7349CA0AAA80}";
        private readonly Store m_Store;
        private readonly BPAServerDataManager m_DataManager;

        public DataManagerTests(Store theStore)
        {
            m_Store = theStore;
            m_DataManager = theStore.DataManager;
        }

        [Fact]
        public void ConstructsAreCreatedReadUpdatedAndDeleted()
        {
            FolderConstruct folder = new FolderConstruct { Name = "Daily", ParentID = TasksRoot };
            m_DataManager.CreateRecord(folder);
            TaskConstruct task = new TaskConstruct { Name = "Copy files", ParentID = folder.ID, AML = "<AML>copy</AML>" };
            m_DataManager.CreateRecord(task);
            AgentConstruct agent = new AgentConstruct { Name = "Agent 1", ParentID = "{A5B6AF52-5DAC-45a0-8B26-602E3E3BBC59}" };
            m_DataManager.CreateRecord(agent);
            WorkFlowConstruct workflow = new WorkFlowConstruct { Name = "Nightly", ParentID = WorkflowsRoot };
            // The workflow item points at the task by ConstructID. That is what lets
            // GetWorkflowsContainingConstruct find the workflow from the task's ID.
            workflow.Items.Add(new WorkFlowItemConstruct { ID = Guid.NewGuid().ToString("B"), ConstructID = task.ID, ConstructType = ConstructType.Task, AgentID = agent.ID });
            m_DataManager.CreateRecord(workflow);

            WorkFlowConstruct storedWorkflow = (WorkFlowConstruct)m_DataManager.GetRecord(workflow.ID, ConstructType.Workflow);
            Assert.Equal(task.ID, storedWorkflow.Items.Single().ConstructID);
            Assert.Equal(workflow.ID, ((AutomationConstruct)m_DataManager.GetWorkflowsContainingConstruct(task.ID).Single()).ID);
            Assert.Equal(task.ID, m_DataManager.GetConstructsByParentID(ConstructType.Task, folder.ID).Single().ID);
            Assert.Equal("<AML>copy</AML>", m_DataManager.GetSteps(task.ID));
            // The folder "Daily" under TasksRoot gives the task the path \Tasks\Daily.
            Assert.Equal("\\Tasks\\Daily", m_DataManager.GetPath(task));
            // An agent is not taken for a group (callers cast a group lookup to AgentGroupConstruct) nor for a task.
            Assert.Null(m_DataManager.GetRecord(agent.ID, ConstructType.AgentGroup));
            Assert.Null(m_DataManager.GetRecord(agent.ID, ConstructType.Task));
            Assert.Equal(ConstructType.Agent, m_DataManager.GetConstructTypeByID(agent.ID));

            // The reference is set one second back, so an update stamped within the same second
            // still counts as modified since it.
            DateTime reference = DateTime.UtcNow.AddSeconds(-1);
            task.Name = "Move files";
            m_DataManager.UpdateRecord(task, UserID);
            Assert.Equal("Move files", m_DataManager.GetRecord(task.ID, ConstructType.Task).Name);
            Assert.Equal(task.ID, m_DataManager.GetConstructsModifiedSinceReference(ConstructType.Task, reference).Single().ID);

            // Run results are stored without the other changes of the running copy.
            task.Name = "Renamed while running";
            task.ResultCode = 7;
            // Only the run result is written: ResultCode 7 is stored, while the name keeps "Move
            // files".
            m_DataManager.UpdateRecordExecutionInfo(task);
            AutomationConstruct storedTask = m_DataManager.GetRecord(task.ID, ConstructType.Task);
            Assert.Equal(7, storedTask.ResultCode);
            Assert.Equal("Move files", storedTask.Name);

            agent.Enabled = false;
            m_DataManager.UpdateRecord(agent, UserID);
            Assert.False(m_DataManager.IsConstructEnabled(agent.ID));
            Assert.True(m_DataManager.IsConstructEnabled("{CC3AD52F-C1DC-4d24-B6BE-32467159C86C}"));

            m_DataManager.DeleteRecord(task.ID, ConstructType.Task, UserID);
            Assert.Null(m_DataManager.GetRecord(task.ID, ConstructType.Task));
        }

        [Fact]
        public void WhereClausesAndLogTrimmingDeleteExactlyTheOldRows()
        {
            DateTime old = DateTime.UtcNow.AddDays(-10), recent = DateTime.UtcNow.AddHours(-1);
            // Each kind of row is written once 10 days old and once 1 hour old. Each ID carries
            // its timestamp's ticks, so the old and recent rows differ.
            foreach (DateTime when in new[] { old, recent })
            {
                m_DataManager.CreateRecord(new ExecutionEventConstruct { InstanceID = "E" + when.Ticks, StartDateTime = when });
                m_DataManager.CreateRecord(new InstanceConstruct { InstanceID = "I" + when.Ticks, StartDateTime = when });
                m_DataManager.AddStepEvents(new[] { new InstanceConstruct { ID = "S" + when.Ticks, LastChanged = when } }.ToList());
                m_DataManager.CreateRecord(new AuditEventConstruct { ID = "A" + when.Ticks, EventDateTime = when });
            }

            // The cutoff lies 7 days back, so the 10-day-old event matches and the 1-hour-old one
            // does not: exactly one row comes back.
            string where = string.Format("\"StartDateTime\" < '{0:yyyy-MM-dd HH:mm:ss}'", DateTime.UtcNow.AddDays(-7));
            Assert.Equal("E" + old.Ticks, ((ExecutionEventConstruct)m_DataManager.GetConstructsWithWhereClause(ConstructType.ConstructExecutionEvent, where).Single()).InstanceID);

            // Each of the four logs gets a 7-day window; the 10-day-old rows fall outside it, and
            // the 1-hour-old rows fall inside.
            ServerPropertiesConstruct properties = new ServerPropertiesConstruct
            {
                TrimTimeFrame = LogDatabaseTrimType.Days, TrimCount = 7,
                InstancesTrimTimeFrame = LogDatabaseTrimType.Days, InstancesTrimCount = 7,
                TaskStepsTrimTimeFrame = LogDatabaseTrimType.Days, TaskStepsTrimCount = 7,
                AuditEventsTrimTimeFrame = LogDatabaseTrimType.Days, AuditEventsTrimCount = 7,
            };
            LogTrimmingThread trimming = new LogTrimmingThread { ServerProperties = properties, DataManager = m_DataManager };
            trimming.Start();
            // Trimming runs on its own thread. The test polls at most 100 times with 100 ms
            // between, about 10 seconds, until one execution event is left, then stops the thread.
            for (int i = 0; i < 100 && m_DataManager.GetAllConstructs(ConstructType.ConstructExecutionEvent).Count > 1; i++)
                Thread.Sleep(100);
            trimming.Stop();

            Assert.Equal("E" + recent.Ticks, ((ExecutionEventConstruct)m_DataManager.GetAllConstructs(ConstructType.ConstructExecutionEvent).Single()).InstanceID);
            Assert.Equal("I" + recent.Ticks, ((InstanceConstruct)m_DataManager.GetAllConstructs(ConstructType.ConstructNewInstance).Single()).InstanceID);
            // Values returns the query result as a string, which is compared with the one ID
            // expected to remain.
            Assert.Equal("S" + recent.Ticks, m_Store.Database.Values("SELECT ID FROM taskstepevents"));
            Assert.Equal("A" + recent.Ticks, m_Store.Database.Values("SELECT ID FROM auditevents"));
        }

        [Fact]
        public void UsersAreFoundByNameAndPasswordAndTheAdministratorByTheConfigFile()
        {
            UserConstruct user = new UserConstruct { Username = "operator", Password = "s3cret" };
            m_DataManager.CreateRecord(user);
            Assert.Equal(user.ID, m_DataManager.GetUserByUsernameAndPassword("operator", "s3cret").ID);
            Assert.Null(m_DataManager.GetUserByUsernameAndPassword("operator", "wrong"));

            // GetTempFileName creates the file, so deleting it gives a path where no config file
            // exists.
            string configFile = Path.GetTempFileName();
            File.Delete(configFile);
            // Without a config file the call answers false, yet an Administrator user is present
            // afterwards.
            Assert.False(m_DataManager.SetupAdminAccount(configFile));
            Assert.NotNull(m_DataManager.GetUserByUsername("Administrator"));
            File.WriteAllText(configFile, "<ServerConfig><Password>adminpw</Password></ServerConfig>");
            // With the password read from the file the call answers true. Administrator then logs
            // in with it, and just one user with that name exists after both calls.
            Assert.True(m_DataManager.SetupAdminAccount(configFile));
            File.Delete(configFile);
            Assert.NotNull(m_DataManager.GetUserByUsernameAndPassword("Administrator", "adminpw"));
            Assert.Single(m_DataManager.GetAllConstructs(ConstructType.User), u => u.Name == "Administrator");
        }

        [Fact]
        public void ErrorPointsAreTheFailedFinishedItemsUntilTheCacheIsCleaned()
        {
            string workflowID = Guid.NewGuid().ToString("B");
            // Item "bad" finishes with success and then with failure in this workflow, and with
            // success in another. Only it becomes an error point of this workflow, and only once.
            m_DataManager.LogFinishedItem(new RunningWorkflowItemInstanceInfo { WorkflowID = workflowID, WorkflowItemID = "ok", Status = WorkFlowItemExecutionStatus.CompletedWithSuccess });
            m_DataManager.LogFinishedItem(new RunningWorkflowItemInstanceInfo { WorkflowID = workflowID, WorkflowItemID = "bad", Status = WorkFlowItemExecutionStatus.CompletedWithSuccess });
            m_DataManager.LogFinishedItem(new RunningWorkflowItemInstanceInfo { WorkflowID = workflowID, WorkflowItemID = "bad", Status = WorkFlowItemExecutionStatus.CompletedWithFailure });
            m_DataManager.LogFinishedItem(new RunningWorkflowItemInstanceInfo { WorkflowID = Guid.NewGuid().ToString("B"), WorkflowItemID = "bad", Status = WorkFlowItemExecutionStatus.CompletedWithSuccess });

            Assert.Equal("bad", m_DataManager.GetErrorPoints(workflowID).Single().WorkflowItemID);
            m_DataManager.CleanCacheOfWorkflow(workflowID);
            // Cleaning the workflow's cache drops its error points.
            Assert.Empty(m_DataManager.GetErrorPoints(workflowID));
        }

        [Fact]
        public void LosingTheStoreIsReportedOnce()
        {
            BPAServerDataManager dataManager = new BPAServerDataManager();
            int failures = 0;
            dataManager.OnDatabaseConnectionFailure += () => failures++;
            using (TestDatabase database = new TestDatabase())
            {
                MigrationManager.CreateDatabaseTables(DataStoreType.MySQL, database.ConnectionString);
                // Pooling=false keeps no pooled connection alive. Once the database is disposed at
                // the end of the using block, every call needs a new connection and fails.
                dataManager.LoadDataAdapter(DataStoreType.MySQL, database.ConnectionString + ";Pooling=false");
            }

            Assert.ThrowsAny<Exception>(() => dataManager.GetAllConstructs(ConstructType.Agent));
            Assert.ThrowsAny<Exception>(() => dataManager.GetBPASystemConstruct());
            // Both calls throw, but the failure event has been raised once, not once for each
            // failed call.
            Assert.Equal(1, failures);
        }
    }
}
