/*
 * Runs WorkflowManager end to end over a real database, answering every callback it raises from
 * test fields so each test can reshape workflow properties, item properties, exclusions and server
 * settings before it starts a workflow. The Store fixture builds one database per test class,
 * holding an agent, a waiting trigger and tasks A and B. Each test gets a new manager, started in
 * the constructor and stopped in Dispose. Manager callbacks append strings to m_Events under a
 * lock, tests poll that list with WaitFor, Seen, NotSeen and Count, and Post plays the agent by
 * sending an item's result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelveNex.BPAServer.Execution.Tests.Notifications;
using BelveNex.BPAServer.Execution.Tests.Server;
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.BPAServer.Execution.Tests.DataManager;
using BelveNex.BPAServer.Migration.v11;
using BelveNex.Constructs.v11;
using BelveNex.Utilities.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Engine
{
    /// <summary>
    /// The workflow engine through WorkflowManager over the data manager on MariaDB, with the events
    /// that ExecutionServer wires answered by small handlers. The agent is left out: a test posts
    /// the results that the agent path would post.
    /// </summary>
    [Collection("WorkflowManager")]
    public class WorkflowManagerTests : IClassFixture<WorkflowManagerTests.Store>, IDisposable
    {
        #region Store
        /// <summary>
        /// Shared by every test of the class through IClassFixture, so its records are created once
        /// and each test builds its own workflow construct over them.
        /// </summary>
        public sealed class Store : IDisposable
        {
            public readonly TestDatabase Database = new TestDatabase();
            public readonly BPAServerDataManager DataManager = new BPAServerDataManager();
            public readonly AgentConstruct Agent = new AgentConstruct { Name = "Agent 1", ParentID = "{A5B6AF52-5DAC-45a0-8B26-602E3E3BBC59}" };
            public readonly TriggerConstruct Trigger = new TriggerConstruct { Name = "Wait", Wait = true };
            /// <summary>
            /// Keyed "A" and "B"; TriggerThenAThenB reads the stored IDs from here so the workflow
            /// items point at real task records.
            /// </summary>
            public readonly Dictionary<string, TaskConstruct> Tasks = new Dictionary<string, TaskConstruct>();

            public Store()
            {
                // The tables must exist before the adapter is loaded and records are written.
                MigrationManager.CreateDatabaseTables(DataStoreType.MySQL, Database.ConnectionString);
                DataManager.LoadDataAdapter(DataStoreType.MySQL, Database.ConnectionString);
                DataManager.CreateRecord(Agent);
                DataManager.CreateRecord(Trigger);
                foreach (string Name in new[] { "A", "B" })
                {
                    Tasks[Name] = new TaskConstruct { Name = Name, ParentID = "{E893A7FD-2758-4315-9181-93F8728332E5}" };
                    DataManager.CreateRecord(Tasks[Name]);
                }
            }

            public void Dispose()
            {
                // The data manager lets go of the database before the database is dropped.
                DataManager.UnloadDataAdapter();
                Database.Dispose();
            }
        }
        #endregion

        #region Rig
        private readonly Store m_Store;
        /// <summary>
        /// New for each test because xUnit builds the class once per test, while Store lives on.
        /// </summary>
        private readonly WorkflowManager m_Manager = new WorkflowManager();
        private readonly List<string> m_Events = new List<string>();
        /// <summary>
        /// Maps a workflow item ID such as "A" to its latest running instance; Record fills it on
        /// "started" and Post reads it.
        /// </summary>
        private readonly Dictionary<string, RunningWorkFlowItemInstance> m_Items = new Dictionary<string, RunningWorkFlowItemInstance>();
        private readonly List<RunningWorkFlowInstance> m_Workflows = new List<RunningWorkFlowInstance>();
        /// <summary>
        /// Not readonly: tests replace or change these, and the callbacks below read the field on
        /// each call, so even a change made mid-run, as in the held-starts test, is seen.
        /// </summary>
        private WorkflowPropertiesConstruct m_WorkflowProperties = new WorkflowPropertiesConstruct();
        /// <summary>
        /// With FailWorkflow set for every test, a failed item ends the workflow with Failure,
        /// which the failure tests expect.
        /// </summary>
        private WorkflowItemPropertiesConstruct m_ItemProperties = new WorkflowItemPropertiesConstruct { FailWorkflow = true };
        private List<ExclusionPeriod> m_Exclusions = new List<ExclusionPeriod>();
        private readonly ServerPropertiesConstruct m_ServerProperties = new ServerPropertiesConstruct();

        public WorkflowManagerTests(Store theStore)
        {
            m_Store = theStore;
            m_Manager.DataManager = theStore.DataManager;
            m_Manager.LoggingManager = new LoggingManager { DataManager = theStore.DataManager };
            m_Manager.OnGetTriggerConstruct += ID => (TriggerConstruct)m_Store.DataManager.GetRecord(ID, ConstructType.Trigger);
            m_Manager.OnGetServerPropertiesConstruct += () => m_ServerProperties;
            // Each agent group maps to itself, so an item runs on its own agent ID only; one test
            // adds a second handler that replaces this mapping.
            m_Manager.OnMapAgentGroupIDToAgentIDs += ID => new List<string> { ID };
            m_Manager.OnGetAgentSessionID += ID => "session of " + ID;
            m_Manager.OnIsAgentOnline += ID => true;
            m_Manager.OnIsAgentEnabled += ID => true;
            m_Manager.OnIsAgentSystemDefined += ID => InfoManager.IsVirtualAgentASystemAgent(ID);
            m_Manager.OnGetAgentUtilization += ID => int.MinValue;
            m_Manager.OnGetAgentPropertiesConstruct += ID => new AgentPropertiesConstruct();
            m_Manager.OnDoesConstructMeetServerStaging += (Construct, Properties) => true;
            m_Manager.OnDoesConstructMeetAgentStaging += (Construct, AgentID) => true;
            m_Manager.OnGetCompositeWorkflowProperties += (WorkflowID, ServerID, Prototype) => m_WorkflowProperties;
            m_Manager.OnGetCompositeWorkflowItemProperties += (ItemID, WorkflowID, ServerID, Prototype) => m_ItemProperties;
            m_Manager.OnGetCompositeExclusions += (ConstructID, WorkflowID, ServerID, Trim, SourceType) => m_Exclusions;

            // The instance is added inside Record's lock, so once "workflow started" is seen,
            // m_Workflows can be read under the same lock.
            m_Manager.OnWorkflowInstanceStarted += (Instance, Name) => Record("workflow started", null, () => m_Workflows.Add(Instance));
            m_Manager.OnWorkflowInstanceEnded += (Instance, Name, Result) => Record("workflow ended " + Result.Result, null);
            // Every item start is reported as Started, so the item stays running until a test
            // posts its result with Post.
            m_Manager.OnWorkflowItemInstanceStarted += (Instance, Item, AgentID) => { Record("started", Item); return ConstructExecutionResult.Started; };
            // Casting the code gives the same text as ItemEnded, for example "ended Breakpoint A".
            m_Manager.OnWorkflowItemInstanceEnded += (Instance, Item, Code, Text) => Record("ended " + (AutomationObjectRunResultType)Code, Item);
            m_Manager.OnWorkflowItemInstanceStopped += (Item, AgentID, WorkflowID) => Record("stopped", Item);
            m_Manager.OnWorkflowItemInstancePaused += (Item, AgentID, WorkflowID) => Record("paused", Item);
            m_Manager.OnWorkflowItemInstanceResumed += (Item, AgentID, WorkflowID) => Record("resumed", Item);
            // The manager is started last, once every callback it may raise has a handler.
            m_Manager.Start();
        }

        public void Dispose()
        {
            m_Manager.Stop();
        }

        /// <summary>
        /// Runs on the manager's threads; Also runs inside the same lock as the append, so its
        /// effect is visible together with the event.
        /// </summary>
        private void Record(string Event, RunningWorkFlowItemInstance Item, Action Also = null)
        {
            lock (m_Events)
            {
                if (Item != null)
                {
                    // An item's result goes to its latest start (a halted item's end may be told after its step starts it).
                    if (Event == "started")
                        m_Items[Item.RunningWorkFlowItemID] = Item;
                    // For item A, "started" becomes "started A" and "paused" becomes "paused A".
                    Event += " " + Item.RunningWorkFlowItemID;
                }
                m_Events.Add(Event);
                if (Also != null) Also();
            }
        }

        private bool Seen(string Event)
        {
            lock (m_Events) return m_Events.Contains(Event);
        }

        private void WaitFor(string Event)
        {
            Stopwatch Watch = Stopwatch.StartNew();
            while (!Seen(Event))
            {
                // After 15 s Assert.Fail throws with every event seen so far, which ends the loop.
                if (Watch.ElapsedMilliseconds > 15000)
                    lock (m_Events) Assert.Fail("no '" + Event + "' in: " + string.Join(", ", m_Events));
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Waits a moment for an event that must not come.
        /// </summary>
        private void NotSeen(string Event)
        {
            // A single check after 700 ms; an event that comes later than that goes unnoticed.
            Thread.Sleep(700);
            lock (m_Events) Assert.False(m_Events.Contains(Event), string.Join(", ", m_Events));
        }

        private static string Ended(AutomationObjectRunResultType Result)
        {
            return "workflow ended " + Result;
        }

        private static string ItemEnded(AutomationObjectRunResultType Result, string ItemID)
        {
            return "ended " + Result + " " + ItemID;
        }

        private int Count(string Event)
        {
            lock (m_Events) return m_Events.Count(e => e == Event);
        }

        private void Post(string ItemID, AutomationObjectRunResultType Result)
        {
            string InstanceID;
            // Read under the lock because the handlers write m_Items from the manager's threads;
            // an item that has not started yet throws KeyNotFoundException.
            lock (m_Events) InstanceID = m_Items[ItemID].ID;
            // The result carries the running instance's ID, not the item ID "A" or "B".
            m_Manager.PostAutomationObjectResult(new AutomationObjectRunResult(InstanceID, Result, string.Empty, null));
        }

        /// <summary>
        /// Trigger T (it waits for its event, so a start from the GUI begins after it) → task A,
        /// A → task B by a link of the given type.
        /// </summary>
        private WorkFlowConstruct TriggerThenAThenB(LinkType AToB)
        {
            WorkFlowConstruct theWorkflow = new WorkFlowConstruct { Name = "W", ParentID = "{589D12C2-1282-4466-B7E3-FE547509AF31}" };
            // The new ID is also the key of the breakpoint dictionary in the breakpoint test.
            theWorkflow.NewID();
            theWorkflow.Triggers.Add(new WorkFlowTriggerConstruct { ID = "T", ConstructID = m_Store.Trigger.ID, AgentID = m_Store.Agent.ID });
            foreach (string Name in new[] { "A", "B" })
                theWorkflow.Items.Add(new WorkFlowItemConstruct { ID = Name, Name = Name, ConstructType = ConstructType.Task, ConstructID = m_Store.Tasks[Name].ID, AgentID = m_Store.Agent.ID });
            // T → A keeps the default link type; only A → B takes AToB.
            theWorkflow.Links.Add(new WorkFlowLinkConstruct { SourceID = "T", DestinationID = "A" });
            theWorkflow.Links.Add(new WorkFlowLinkConstruct { SourceID = "A", DestinationID = "B", LinkType = AToB });
            return theWorkflow;
        }

        private void StartFromGUI(WorkFlowConstruct theWorkflow, params string[] StartingItemIDs)
        {
            StartFromGUI(theWorkflow, new Dictionary<string, List<WorkflowBreakpoint>>(), StartingItemIDs);
        }

        private void StartFromGUI(WorkFlowConstruct theWorkflow, Dictionary<string, List<WorkflowBreakpoint>> Breakpoints, params string[] StartingItemIDs)
        {
            // With no starting items, the run begins from the trigger's links, which is why the
            // link tests see A start first.
            m_Manager.StartWorkflowFromGUI(theWorkflow, Breakpoints, StartingItemIDs.ToList(), string.Empty, null, false, InfoManager.NewGUID(), null);
        }
        #endregion

        #region Links
        [Fact]
        public void SuccessOfAStartsBAndSuccessOfBEndsTheWorkflowWithSuccess()
        {
            StartFromGUI(TriggerThenAThenB(LinkType.Success));
            WaitFor("started A");
            // B must wait for A's result, so it cannot have started yet.
            Assert.False(Seen("started B"));

            Post("A", AutomationObjectRunResultType.Success);
            WaitFor("started B");
            Post("B", AutomationObjectRunResultType.Success);
            WaitFor(Ended(AutomationObjectRunResultType.Success));
        }

        [Theory]
        [InlineData(AutomationObjectRunResultType.Failure)]
        [InlineData(AutomationObjectRunResultType.FAILED_TO_START)]
        public void FailureOfADoesNotStartBAndEndsTheWorkflowFailed(AutomationObjectRunResultType ResultOfA)
        {
            StartFromGUI(TriggerThenAThenB(LinkType.Success));
            WaitFor("started A");

            // Both a Failure and a failed start end the workflow with Failure through the Success
            // link.
            Post("A", ResultOfA);
            WaitFor(Ended(AutomationObjectRunResultType.Failure));
            Assert.False(Seen("started B"));
        }

        [Theory]
        [InlineData(AutomationObjectRunResultType.Success)]
        [InlineData(AutomationObjectRunResultType.Failure)]
        public void AnAnyLinkIsFollowedOnSuccessAndOnFailure(AutomationObjectRunResultType ResultOfA)
        {
            StartFromGUI(TriggerThenAThenB(LinkType.Any));
            WaitFor("started A");

            Post("A", ResultOfA);
            WaitFor("started B");
        }

        [Fact]
        public void AStartingTriggerItemStartsOnlyWhatThatTriggerStarts()
        {
            WorkFlowConstruct theWorkflow = TriggerThenAThenB(LinkType.Success);
            // Drops A → B and leaves T → A; T2 → B is added, so A and B hang off different
            // triggers.
            theWorkflow.Links.RemoveAt(1);
            theWorkflow.Triggers.Add(new WorkFlowTriggerConstruct { ID = "T2", ConstructID = m_Store.Trigger.ID, AgentID = m_Store.Agent.ID });
            theWorkflow.Links.Add(new WorkFlowLinkConstruct { SourceID = "T2", DestinationID = "B" });

            StartFromGUI(theWorkflow, "T2");
            WaitFor("started B");
            // Only T2 was named as the starting item, so T's branch to A is not run.
            NotSeen("started A");
        }

        [Fact]
        public void AWorkflowWhoseSetupFailsEnds()
        {
            // The same starting item twice makes the setup throw.
            StartFromGUI(TriggerThenAThenB(LinkType.Success), "A", "A");
            // A setup that throws still reports the workflow's end, with Failure, and nothing
            // starts.
            WaitFor(Ended(AutomationObjectRunResultType.Failure));
            Assert.False(Seen("started A"));
        }

        [Fact]
        public void AnItemWhoseStartThrowsEndsItsBranch()
        {
            // A control character in the item's properties makes their XML unreadable.
            m_ItemProperties.ConditionID = "\u0001";
            // The properties are read before the item starts, so A never starts and the workflow
            // ends with Failure.
            StartFromGUI(TriggerThenAThenB(LinkType.Success));
            WaitFor(Ended(AutomationObjectRunResultType.Failure));
            Assert.False(Seen("started A"));
        }

        [Fact]
        public async Task AFailedWorkflowMailsItsErrorToTheAddressOfItsProperties()
        {
            using (SmtpSink theSink = new SmtpSink())
            {
                m_WorkflowProperties.ErrorNotifyEmailFromAddress = "server@example.com";
                m_WorkflowProperties.ErrorNotifyEmailToAddress = "operator@example.com";
                // The mail server is the local SmtpSink, on its own port.
                m_ServerProperties.ConfigurationConstruct = new ConfigurationConstruct { EmailServer = "127.0.0.1", EmailPort = theSink.Port };
                StartFromGUI(TriggerThenAThenB(LinkType.Success));
                WaitFor("started A");

                Post("A", AutomationObjectRunResultType.Failure);
                WaitFor(Ended(AutomationObjectRunResultType.Failure));
                // Task.WhenAny returns the message task only if the mail comes within 20 s;
                // otherwise it returns the delay and Assert.Same fails.
                Assert.Same(theSink.Message, await Task.WhenAny(theSink.Message, Task.Delay(20000)));
                string theMail = await theSink.Message;
                Assert.Contains("Subject: Error report for BelveNex BPA workflow 'W'", theMail);
                Assert.Contains("operator@example.com", theMail);
            }
        }
        #endregion

        #region Control
        [Fact]
        public void PauseResumeAndStopOfAWorkflowReachItsRunningItem()
        {
            StartFromGUI(TriggerThenAThenB(LinkType.Success));
            WaitFor("started A");
            WaitFor("workflow started");
            string InstanceID;
            // Single also proves that only one workflow instance was started.
            lock (m_Events) InstanceID = m_Workflows.Single().ID;

            m_Manager.PauseWorkflowInstance(InstanceID);
            WaitFor("paused A");
            m_Manager.ResumeWorkflowInstance(InstanceID);
            WaitFor("resumed A");
            m_Manager.StopWorkFlowInstance(InstanceID);
            WaitFor("stopped A");

            // The agent answers the stop with a Stopped result, and the workflow ends.
            Post("A", AutomationObjectRunResultType.Stopped);
            // A stopped item fails the workflow, so B is not started.
            WaitFor(Ended(AutomationObjectRunResultType.Failure));
            Assert.False(Seen("started B"));
        }

        [Fact]
        public void ABreakpointHaltsAnItemAndAStepRunsItAndHaltsTheNext()
        {
            WorkFlowConstruct theWorkflow = TriggerThenAThenB(LinkType.Success);
            Dictionary<string, List<WorkflowBreakpoint>> Breakpoints = new Dictionary<string, List<WorkflowBreakpoint>>();
            // The breakpoint list is keyed by the workflow's ID and holds one breakpoint, on item
            // A.
            Breakpoints[theWorkflow.ID] = new List<WorkflowBreakpoint> { new WorkflowBreakpoint { WorkflowID = theWorkflow.ID, WorkflowItemID = "A" } };

            StartFromGUI(theWorkflow, Breakpoints);
            // The halt is reported as an item end with Breakpoint, and A does not start.
            WaitFor(ItemEnded(AutomationObjectRunResultType.Breakpoint, "A"));
            Assert.False(Seen("started A"));

            // The halted item is on the list a moment after its halt is reported.
            WaitFor("workflow started");
            string InstanceID;
            lock (m_Events) InstanceID = m_Workflows.Single().ID;
            // Up to 10 steps, each followed by up to 20 waits of 100 ms, so about 20 s at most
            // before the final WaitFor.
            for (int Attempt = 0; Attempt < 10 && !Seen("started A"); Attempt++)
            {
                m_Manager.StepWorkflowItem(InstanceID, "A");
                for (int Wait = 0; Wait < 20 && !Seen("started A"); Wait++)
                    Thread.Sleep(100);
            }
            WaitFor("started A");

            Post("A", AutomationObjectRunResultType.Success);
            // B has no breakpoint of its own yet halts, as the step leaves the run halting at the
            // next item.
            WaitFor(ItemEnded(AutomationObjectRunResultType.Breakpoint, "B"));
            Assert.False(Seen("started B"));
        }

        [Fact]
        public void AnItemTimeoutFromTheItemsPropertiesEndsASilentItem()
        {
            m_ItemProperties.TimeoutEnabled = true;
            // A one-second timeout; no result is posted for A, so it ends TimedOut and the
            // workflow fails.
            m_ItemProperties.Timeout = 1;
            m_ItemProperties.TimeoutUnit = TimeMeasure.Seconds;

            StartFromGUI(TriggerThenAThenB(LinkType.Success));
            WaitFor("started A");
            WaitFor(ItemEnded(AutomationObjectRunResultType.TimedOut, "A"));
            WaitFor(Ended(AutomationObjectRunResultType.Failure));
        }

        [Fact]
        public void AFailureThatStopsTheWorkflowEndsItWhileAnotherItemHasATimeout()
        {
            m_ItemProperties.OnErrorAction = OnErrorActions.STOP_WORKFLOW;
            m_ItemProperties.TimeoutEnabled = true;
            m_ItemProperties.Timeout = 1;
            // One minute is longer than WaitFor's 15 s limit, so the workflow's end must come from
            // STOP_WORKFLOW on A's failure and not from B's timeout.
            m_ItemProperties.TimeoutUnit = TimeMeasure.Minutes;
            WorkFlowConstruct theWorkflow = TriggerThenAThenB(LinkType.Success);
            theWorkflow.Links.RemoveAt(1);
            // A and B now both hang off T and run side by side.
            theWorkflow.Links.Add(new WorkFlowLinkConstruct { SourceID = "T", DestinationID = "B" });

            StartFromGUI(theWorkflow);
            WaitFor("started A");
            WaitFor("started B");
            Post("A", AutomationObjectRunResultType.Failure);
            WaitFor(Ended(AutomationObjectRunResultType.Failure));
        }

        [Fact]
        public void ACompositeAgentQueryThatNoAgentAnswersEndsAtTheItemTimeout()
        {
            m_ItemProperties.DistributionType = AgentDistributionTypes.CompositeAgent;
            m_ItemProperties.TimeoutEnabled = true;
            m_ItemProperties.Timeout = 1;
            m_ItemProperties.TimeoutUnit = TimeMeasure.Seconds;
            // A's agent is a group of two, and both take the condition query without answering.
            m_Manager.OnMapAgentGroupIDToAgentIDs += ID => new List<string> { m_Store.Agent.ID, "Agent 2" };
            // Both start handlers run on each call, and Success from this later one is what the
            // manager gets back.
            m_Manager.OnWorkflowItemInstanceStarted += (Instance, Item, AgentID) => ConstructExecutionResult.Success;

            StartFromGUI(TriggerThenAThenB(LinkType.Success));
            WaitFor(Ended(AutomationObjectRunResultType.Failure));
            // The constructor's handler would have recorded "started A" had the start callback
            // been raised for A, so A was never started.
            Assert.False(Seen("started A"));
        }
        #endregion

        #region Rules
        [Fact]
        public void AWorkflowAtItsInstanceLimitWithAbortIsNotStartedAgain()
        {
            // One active instance at most, and a start beyond it is aborted.
            m_WorkflowProperties = new WorkflowPropertiesConstruct { ConcurrencyType = CountLimitationType.SameActiveInstance, MaxWorkflowInstances = 1, PriorityAction = PriorityAction.Abort };
            WorkFlowConstruct theWorkflow = TriggerThenAThenB(LinkType.Success);

            StartFromGUI(theWorkflow);
            WaitFor("started A");
            StartFromGUI(theWorkflow);
            // The rejected start reports no failed end either, and only the first instance ever
            // started.
            NotSeen(Ended(AutomationObjectRunResultType.Failure));
            Assert.Equal(1, Count("workflow started"));
        }

        [Fact]
        public void AWorkflowHeldByItsPriorityQueueStartsWhenTheRunningInstanceEnds()
        {
            // The same limit as above, but an extra start is queued instead of aborted.
            m_WorkflowProperties = new WorkflowPropertiesConstruct { ConcurrencyType = CountLimitationType.SameActiveInstance, MaxWorkflowInstances = 1, PriorityAction = PriorityAction.Enqueue };
            WorkFlowConstruct theWorkflow = TriggerThenAThenB(LinkType.Success);

            StartFromGUI(theWorkflow);
            WaitFor("started A");
            StartFromGUI(theWorkflow);
            NotSeen(Ended(AutomationObjectRunResultType.Failure));
            Assert.Equal(1, Count("workflow started"));

            Post("A", AutomationObjectRunResultType.Success);
            WaitFor("started B");
            Post("B", AutomationObjectRunResultType.Success);
            WaitFor(Ended(AutomationObjectRunResultType.Success));
            // The queued start runs only after the first instance's end.
            ServerRig.WaitFor(() => Count("workflow started") >= 2, "the queued start", 15);
            Assert.Equal(2, Count("workflow started"));
        }

        [Fact]
        public void TwoHeldStartsThatMayBothStartWhenTheRunningInstanceEndsBothStart()
        {
            m_WorkflowProperties = new WorkflowPropertiesConstruct { ConcurrencyType = CountLimitationType.SameActiveInstance, MaxWorkflowInstances = 1, PriorityAction = PriorityAction.Enqueue };
            WorkFlowConstruct theWorkflow = TriggerThenAThenB(LinkType.Success);

            StartFromGUI(theWorkflow);
            WaitFor("started A");
            StartFromGUI(theWorkflow);
            StartFromGUI(theWorkflow);
            NotSeen(Ended(AutomationObjectRunResultType.Failure));
            Assert.Equal(1, Count("workflow started"));

            // The limit is raised while both wait; the end of the running instance starts both.
            m_WorkflowProperties.MaxWorkflowInstances = 3;
            Post("A", AutomationObjectRunResultType.Success);
            WaitFor("started B");
            Post("B", AutomationObjectRunResultType.Success);
            WaitFor(Ended(AutomationObjectRunResultType.Success));
            ServerRig.WaitFor(() => Count("workflow started") >= 3, "both held starts", 15);
        }

        [Fact]
        public void AWorkflowExclusionPeriodBlocksATriggeredStart()
        {
            WorkFlowConstruct theWorkflow = TriggerThenAThenB(LinkType.Success);
            // The positional arguments are passed as the manager expects; Clone gives each call
            // its own array.
            object[] Start = { theWorkflow, m_Store.Trigger, new Dictionary<string, string>(), string.Empty, false, null, null, null, null };

            // The period runs from an hour ago to an hour ahead, so it covers now and the
            // triggered start is blocked.
            m_Exclusions = new List<ExclusionPeriod> { new ExclusionPeriod { StartDateTime = DateTime.Now.AddHours(-1), EndDateTime = DateTime.Now.AddHours(1) } };
            m_Manager.StartWorkflowByTrigger(Start.Clone());
            NotSeen("workflow started");

            // This period begins an hour from now, so it does not cover now and the start goes
            // ahead.
            m_Exclusions = new List<ExclusionPeriod> { new ExclusionPeriod { StartDateTime = DateTime.Now.AddHours(1), EndDateTime = DateTime.Now.AddHours(2) } };
            m_Manager.StartWorkflowByTrigger(Start.Clone());
            WaitFor("started A");
        }
        #endregion
    }
}
