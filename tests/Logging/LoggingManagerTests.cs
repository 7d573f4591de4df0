/*
 * Tests that LoggingManager, given the data manager of the shared DataManagerTests.Store fixture,
 * stores execution events, audits client connections and completes instance records. The
 * constructor wires the store in and starts the manager. Each test logs, calls Stop, and only then
 * reads the store, so the checks see what is persisted once Stop has run. Events of a transaction
 * are also gathered in memory, but only for IDs passed to StartMonitoringTransaction first.
 */
using System;
using System.Linq;
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.BPAServer.Execution.Tests.DataManager;
using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Logging
{
    /// <summary>
    /// xUnit builds one Store for the whole class but a new instance of this class for each test,
    /// so every test has its own started LoggingManager on the same database.
    /// </summary>
    public class LoggingManagerTests : IClassFixture<DataManagerTests.Store>
    {
        private readonly DataManagerTests.Store m_Store;
        private readonly LoggingManager m_LoggingManager = new LoggingManager();

        public LoggingManagerTests(DataManagerTests.Store theStore)
        {
            m_Store = theStore;
            m_LoggingManager.DataManager = theStore.DataManager;
            m_LoggingManager.Start();
        }

        [Fact]
        public void ExecutionEventIsStoredAndCollectedForItsTransaction()
        {
            // A fresh braced GUID lets the Single lookup on the shared store find this test's
            // event only.
            string theInstanceID = Guid.NewGuid().ToString("B");
            RunningWorkflowItemInstanceInfo theInfo = new RunningWorkflowItemInstanceInfo { WorkflowID = "wf-1", ConstructID = "wf-1", ConstructType = ConstructType.Workflow, WorkflowItemInstanceID = theInstanceID, TransactionID = "tx-1", Status = WorkFlowItemExecutionStatus.Running, Notes = "Workflow started" };
            // Monitoring has to begin before the event is logged, or GetTransactionEvents has
            // nothing for tx-1.
            m_LoggingManager.StartMonitoringTransaction("tx-1");
            m_LoggingManager.LogExecutionEvent(theInfo, string.Empty);
            // The connection carries no transaction, so it must not join tx-1's events; its audit
            // record is checked after Stop.
            m_LoggingManager.LogClientConnect(ClientType.ExecutionAgent, new AgentConstruct { ID = "agent-1", Name = "Agent 1" }, "session-1", "127.0.0.1", null, "host-1", "user-1");

            Assert.Equal(theInstanceID, Assert.Single(m_LoggingManager.GetTransactionEvents("tx-1")).InstanceID);
            m_LoggingManager.Stop();

            ExecutionEventConstruct theStored = m_Store.DataManager.GetAllConstructs(ConstructType.ConstructExecutionEvent).Cast<ExecutionEventConstruct>().Single(theEvent => theEvent.InstanceID == theInstanceID);
            Assert.Equal("Workflow started", theStored.ResultText);
            Assert.Contains("<ConstructID>agent-1</ConstructID>", m_Store.Database.Values("SELECT `Data` FROM `auditevents`"));
        }

        [Fact]
        public void InstanceEndCompletesTheStartedRecord()
        {
            // A fixed start time that the end event must keep.
            DateTime theStart = new DateTime(2024, 5, 1, 8, 0, 0);
            RunningWorkflowItemInstanceInfo theInfo = new RunningWorkflowItemInstanceInfo { ConstructID = "task-1", WorkflowItemInstanceID = Guid.NewGuid().ToString("B"), StartedAt = theStart };
            m_LoggingManager.LogInstanceStartEvent(theInfo, string.Empty);
            // Clearing StartedAt before the end call shows that the stored StartDateTime comes
            // from the start record, not from the end event's info.
            theInfo.StartedAt = DateTime.MinValue;
            m_LoggingManager.LogInstanceEndEvent(theInfo, "Task failed", 2, string.Empty);
            m_LoggingManager.Stop();

            InstanceConstruct theStored = (InstanceConstruct)m_Store.DataManager.GetRecord(theInfo.WorkflowItemInstanceID, ConstructType.ConstructNewInstance);
            Assert.Equal(theStart, theStored.StartDateTime);
            Assert.Equal(2, theStored.ResultCode);
            Assert.Equal("Task failed", theStored.ResultText);
        }
    }
}
