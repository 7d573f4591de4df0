/*
 * Workflows run through the shared server's WorkflowManager, TaskManager and ProcessManager, with
 * the agent's side played by a session that each test connects itself. A test stores its
 * constructs through the data manager and starts a workflow with StartFromGUI or
 * StartWorkflowByTrigger. Queued then waits for request messages in the session's
 * AgentMessageQueue, and the test answers them by calling TaskCompleted or ProcessCompleted
 * directly. Running reads the server's list of running items, so waiting until that list holds no
 * entry for a workflow is how a test waits for the workflow to end. Where the licence refuses a
 * public request, the test calls the method the request would hand its work on to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.Communications.Server;
using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF;
using BelveNex.Utilities.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Server
{
    /// <summary>
    /// Workflows run by the server's own WorkflowManager, TaskManager and handlers as the program
    /// joins them, with a connected agent whose session the test puts in place (the licence refuses
    /// a real one); the test starts behind the licence gate where the request is gated.
    /// </summary>
    [Collection("WorkflowManager")]
    public class WorkflowRunTests
    {
        /// <summary>
        /// The collection's shared rig: xUnit builds a new instance for each test, so every test
        /// adds its own agent and session to the same server.
        /// </summary>
        private readonly ServerRig m_Rig;
        private readonly IBPAServerDataManager m_Data;
        /// <summary>
        /// The Guid suffix gives each test instance's agent a different name on the shared server.
        /// </summary>
        private readonly AgentConstruct m_Agent = new AgentConstruct { Name = "Agent " + Guid.NewGuid().ToString("N"), ParentID = "{A5B6AF52-5DAC-45a0-8B26-602E3E3BBC59}" };
        /// <summary>
        /// The session the server queues this test's agent requests on.
        /// </summary>
        private readonly BPAExecutionServerSession m_Session;
        /// <summary>
        /// Passed as UpdateRecord's second argument when a workflow record is changed after it was
        /// created.
        /// </summary>
        private const string SERVER_ID = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";

        public WorkflowRunTests(SharedServer theShared)
        {
            m_Rig = theShared.Rig;
            m_Data = m_Rig.Get<IBPAServerDataManager>("m_DataManager");
            // The agent record is stored before Connect, which is given that agent.
            m_Data.CreateRecord(m_Agent);
            m_Session = m_Rig.Connect(m_Agent);
        }

        /// <summary>
        /// Task A on the agent; with a trigger, trigger item T starts A.
        /// </summary>
        private WorkFlowConstruct OneTaskWorkflow(TriggerConstruct Trigger = null, AutomationConstruct Construct = null)
        {
            // Construct lets a test use a process or another automation in place of the default
            // task; the item's ConstructType follows the construct's Type.
            AutomationConstruct theTask = Construct ?? new TaskConstruct { Name = "Task", ParentID = "{E893A7FD-2758-4315-9181-93F8728332E5}" };
            m_Data.CreateRecord(theTask);
            WorkFlowConstruct theWorkflow = new WorkFlowConstruct { Name = "W", ParentID = "{589D12C2-1282-4466-B7E3-FE547509AF31}" };
            // Item ID "A" matches the starting item that StartFromGUI uses by default.
            theWorkflow.Items.Add(new WorkFlowItemConstruct { ID = "A", Name = "A", ConstructType = theTask.Type, ConstructID = theTask.ID, AgentID = m_Agent.ID });
            if (Trigger != null)
            {
                // The trigger is stored before the workflow, so the trigger item's ConstructID
                // refers to a stored record.
                m_Data.CreateRecord(Trigger);
                theWorkflow.Triggers.Add(new WorkFlowTriggerConstruct { ID = "T", ConstructID = Trigger.ID, TriggerType = Trigger.TriggerType, AgentID = m_Agent.ID });
                theWorkflow.Links.Add(new WorkFlowLinkConstruct { SourceID = "T", DestinationID = "A" });
            }
            // The workflow record is written last, after its items, trigger and link have been
            // added.
            m_Data.CreateRecord(theWorkflow);
            return theWorkflow;
        }

        private string StartFromGUI(WorkFlowConstruct Workflow, bool ResumeFromFailure = false, Dictionary<string, List<WorkflowBreakpoint>> Breakpoints = null, List<string> StartingItemIDs = null)
        {
            // Each start gets a new transaction id, and monitoring starts before the workflow
            // does, so GetTransactionEvents can later return the events logged under it.
            string theTransaction = InfoManager.NewGUID();
            m_Rig.Get<LoggingManager>("m_LoggingManager").StartMonitoringTransaction(theTransaction);
            // A null Breakpoints means no breakpoints, and a null StartingItemIDs means start at
            // item "A"; tests pass an empty list where they want no starting item named.
            m_Rig.Get<WorkflowManager>("m_WorkflowManager").StartWorkflowFromGUI(Workflow, Breakpoints ?? new Dictionary<string, List<WorkflowBreakpoint>>(), StartingItemIDs ?? new List<string> { "A" }, string.Empty, null, ResumeFromFailure, theTransaction, null);
            return theTransaction;
        }

        /// <summary>
        /// The running workflow items, as the server reports them behind the licence gate.
        /// </summary>
        private List<RunningWorkflowItemInstanceInfo> Running()
        {
            // Call runs the server's GetRunningWorkflowItemInstanceInfos by name; its result is
            // cast to the list type.
            return (List<RunningWorkflowItemInstanceInfo>)m_Rig.Call("GetRunningWorkflowItemInstanceInfos");
        }

        private T Queued<T>() where T : MessageBase
        {
            T theMessage = null;
            // The assignment inside the predicate keeps the message that ended the wait. It is the
            // first message of type T in the queue, so tests that run more than once clear the
            // queue between runs.
            ServerRig.WaitFor(() => (theMessage = m_Session.AgentMessageQueue.OfType<T>().FirstOrDefault()) != null, typeof(T).Name + " queued for the agent");
            return theMessage;
        }

        [Fact]
        public void TaskOfAWorkflowGoesToItsAgentAndItsResultEndsTheWorkflow()
        {
            WorkFlowConstruct theWorkflow = OneTaskWorkflow();
            string theTransaction = StartFromGUI(theWorkflow);

            RunTaskOnAgentRequestMessage theRun = Queued<RunTaskOnAgentRequestMessage>();
            // The run request is addressed to the session that was connected for the agent.
            Assert.Equal(m_Session.SessionID, theRun.ConnectionID);
            // The ConstructType filter picks the workflow's own entry from this workflow's
            // entries.
            RunningWorkflowItemInstanceInfo theEntry = Running().Single(i => i.WorkflowID == theWorkflow.ID && i.ConstructType == ConstructType.Workflow);
            Assert.Equal(theWorkflow.Name, theEntry.ConstructName);
            Assert.Contains("'" + theWorkflow.Name + "'", theEntry.Notes);

            // Calling TaskCompleted directly stands in for the agent's result; the request's
            // InstanceID ties the result to that run.
            m_Rig.Get<TaskManager>("m_TaskManager").TaskCompleted(theRun.InstanceID, RunTaskResult_t.OK, string.Empty, null);
            // The wait message lists the workflow's remaining entries, with their type, status and
            // notes, and it is shown if the wait times out.
            ServerRig.WaitFor(() => !Running().Any(i => i.WorkflowID == theWorkflow.ID), "the workflow ended " + string.Join(" | ", Running().Where(i => i.WorkflowID == theWorkflow.ID).Select(i => i.ConstructType + " " + i.Status + " " + i.Notes)));
            Assert.Contains(m_Rig.Get<LoggingManager>("m_LoggingManager").GetTransactionEvents(theTransaction), e => e.ConstructID == theWorkflow.ID);
            // Counts executionevents rows for task A's construct id; a count other than "0" shows
            // that the task's run was logged.
            Assert.NotEqual("0", m_Rig.Database.Values("SELECT COUNT(*) FROM executionevents WHERE ConstructID = @p0", theWorkflow.Items.Cast<WorkFlowItemConstruct>().First().ConstructID));
        }
    
        [Fact]
        public void ScheduleTriggerIsScheduledAndItsFiringStartsTheWorkflowBehindTheLicence()
        {
            // The start is an hour ahead, so the chain holds the trigger without firing it during
            // the test.
            ScheduleTriggerConstruct theTrigger = new ScheduleTriggerConstruct { Name = "Hourly", Wait = true, StartDateTime = DateTime.Now.AddHours(1), Interval = 1, IntervalUnit = TimeMeasure.Hours };
            WorkFlowConstruct theWorkflow = OneTaskWorkflow(theTrigger);
            // This call by name loads every workflow's system triggers into the server's schedule
            // chain.
            m_Rig.Call("SetSystemTriggersForAllWorkFlows");
            // The chain is read from the field theScheduleInstanceChain of the server's
            // ScheduleTriggers member.
            Assert.True(((BelveNex.Triggers.Stock.Runtime.ScheduleInstanceChain)ServerRig.Get(m_Rig.Get<object>("ScheduleTriggers"), "theScheduleInstanceChain")).Contains(theTrigger.ID));

            // The licence refuses the firing; behind it, the start that StartWorkflowsByTriggerID makes.
            m_Rig.Call("HandleTriggerFired", new Dictionary<string, string>(), theTrigger);
            // An empty queue shows that the refused firing queued no notification.
            Assert.Empty(m_Rig.Get<System.Collections.Concurrent.BlockingCollection<TriggerFiredNotification>>("m_TriggerNotificationQueue"));
            // These are StartWorkflowByTrigger's arguments in order. The fourth and sixth entries
            // carry the firing agent's ID and construct in the agent-trigger test; here they are
            // empty and null.
            m_Rig.Get<WorkflowManager>("m_WorkflowManager").StartWorkflowByTrigger(new object[] { theWorkflow, theTrigger, new Dictionary<string, string>(), string.Empty, false, null, m_Rig.Get<ServerPropertiesConstruct>("m_ServerProperties"), new List<ExclusionPeriod>(), null });
            RunTaskOnAgentRequestMessage theRun = Queued<RunTaskOnAgentRequestMessage>();

            // Completing the task lets the workflow end instead of staying on the shared server.
            m_Rig.Get<TaskManager>("m_TaskManager").TaskCompleted(theRun.InstanceID, RunTaskResult_t.OK, string.Empty, null);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PauseResumeAndStopOfARunningWorkflowReachItsAgent(bool ThroughAnEmbeddedWorkflow)
        {
            WorkFlowConstruct theWorkflow = OneTaskWorkflow();
            // theStarted is the workflow that gets started: the task's own workflow, or the parent
            // that embeds it.
            WorkFlowConstruct theStarted = theWorkflow;
            if (ThroughAnEmbeddedWorkflow)
            {
                // The started workflow's item E embeds the workflow of the task.
                theStarted = new WorkFlowConstruct { Name = "P", ParentID = "{589D12C2-1282-4466-B7E3-FE547509AF31}" };
                theStarted.Items.Add(new WorkFlowItemConstruct { ID = "E", Name = "E", ConstructType = ConstructType.Workflow, ConstructID = theWorkflow.ID });
                m_Data.CreateRecord(theStarted);
            }
            // No starting item is named.
            StartFromGUI(theStarted, false, null, new List<string>());
            // Waiting for the run request makes sure the task is already with the agent before it
            // is paused.
            Queued<RunTaskOnAgentRequestMessage>();
            WorkflowManager theManager = m_Rig.Get<WorkflowManager>("m_WorkflowManager");
            // The outer workflow's instance is the one paused, resumed and stopped. In the
            // embedded case each request has to pass down to the child workflow's task to reach
            // the agent.
            string theInstanceID = Running().First(i => i.WorkflowID == theStarted.ID).WorkflowInstanceID;

            theManager.PauseWorkflowInstance(theInstanceID);
            Queued<PauseTaskOnAgentRequestMessage>();
            theManager.ResumeWorkflowInstance(theInstanceID);
            Queued<ResumeTaskOnAgentRequestMessage>();
            theManager.StopWorkFlowInstance(theInstanceID);
            Queued<StopTaskOnAgentRequestMessage>();
            // Both the started workflow and the task's workflow have to leave the running list.
            ServerRig.WaitFor(() => !Running().Any(i => i.WorkflowID == theStarted.ID || i.WorkflowID == theWorkflow.ID), "the stopped workflows ended");
        }
    
        [Fact]
        public void ProcessOfAWorkflowGoesToItsAgentIsPausedAndResumedThereAndItsResultEndsTheWorkflow()
        {
            // Item A is a process, so the agent gets the Process variants of the run, pause and
            // resume requests.
            WorkFlowConstruct theWorkflow = OneTaskWorkflow(null, new ProcessConstruct { Name = "Process", ParentID = "{8E19BEB0-9625-4810-AF6E-5EAD7069E83C}" });
            StartFromGUI(theWorkflow);

            RunProcessOnAgentRequestMessage theRun = Queued<RunProcessOnAgentRequestMessage>();
            // An OK answer to the run request stands for the agent's acknowledgement before the
            // pause.
            m_Rig.Server.RunProcessOnAgentResponse(new RunProcessOnAgentResponseMessage { InstanceID = theRun.InstanceID, Result = RunTaskRequestResult_t.OK }, m_Session);
            WorkflowManager theManager = m_Rig.Get<WorkflowManager>("m_WorkflowManager");
            string theInstanceID = Running().First(i => i.WorkflowID == theWorkflow.ID).WorkflowInstanceID;
            theManager.PauseWorkflowInstance(theInstanceID);
            Queued<PauseProcessOnAgentRequestMessage>();
            theManager.ResumeWorkflowInstance(theInstanceID);
            Queued<ResumeProcessOnAgentRequestMessage>();
            // A process completes with COMPLETED, where the tasks in these tests use OK.
            m_Rig.Get<ProcessManager>("m_ProcessManager").ProcessCompleted(theRun.InstanceID, RunTaskResult_t.COMPLETED, string.Empty, null, string.Empty);
            ServerRig.WaitFor(() => !Running().Any(i => i.WorkflowID == theWorkflow.ID), "the workflow ended");
        }

        [Fact]
        public void FailedWorkflowResumesFromItsFailedTask()
        {
            WorkFlowConstruct theWorkflow = OneTaskWorkflow();
            TaskConstruct theSecond = new TaskConstruct { Name = "Second", ParentID = "{E893A7FD-2758-4315-9181-93F8728332E5}" };
            m_Data.CreateRecord(theSecond);
            // A random item ID keeps the properties record's ParentID, which is the item ID,
            // distinct on the shared server.
            string theItemID = "B" + Guid.NewGuid().ToString("N");
            // The properties make a failure of B fail the workflow; resuming from failure needs a
            // failed workflow to start again.
            m_Data.CreateRecord(new WorkflowItemPropertiesConstruct { ParentID = theItemID, OnErrorPropertiesSpecified = true, FailWorkflow = true });
            theWorkflow.Items.Add(new WorkFlowItemConstruct { ID = theItemID, Name = "B", ConstructType = ConstructType.Task, ConstructID = theSecond.ID, AgentID = m_Agent.ID });
            theWorkflow.Links.Add(new WorkFlowLinkConstruct { SourceID = "A", DestinationID = theItemID });
            // UpdateRecord is used because OneTaskWorkflow already created the record.
            m_Data.UpdateRecord(theWorkflow, SERVER_ID);
            TaskManager theTasks = m_Rig.Get<TaskManager>("m_TaskManager");

            StartFromGUI(theWorkflow);
            // A succeeds, so the link from A to B queues B's task.
            theTasks.TaskCompleted(Queued<RunTaskOnAgentRequestMessage>().InstanceID, RunTaskResult_t.OK, string.Empty, null);
            ServerRig.WaitFor(() => m_Session.AgentMessageQueue.OfType<RunTaskOnAgentRequestMessage>().Any(m => m.TaskID == theSecond.ID), "the second task queued");
            // A's request is still in the queue, so Single picks B's request by TaskID;
            // CommFailure is the result that fails B.
            theTasks.TaskCompleted(m_Session.AgentMessageQueue.OfType<RunTaskOnAgentRequestMessage>().Single(m => m.TaskID == theSecond.ID).InstanceID, RunTaskResult_t.CommFailure, string.Empty, null);
            ServerRig.WaitFor(() => !Running().Any(i => i.WorkflowID == theWorkflow.ID), "the workflow ended");
            // Clearing the queue keeps the Queued call after the resume from returning the first
            // run's requests.
            m_Session.AgentMessageQueue.Clear();

            // ResumeFromFailure is true and no starting item is named; the request expected is B's
            // task, not A's.
            StartFromGUI(theWorkflow, true, null, new List<string>());
            Assert.Equal(theSecond.ID, Queued<RunTaskOnAgentRequestMessage>().TaskID);
        }
    
        [Fact]
        public void FailedTaskTakesItsFailureLinkAndBothRunsAreCountedInTheTaskAndWorkflowRows()
        {
            WorkFlowConstruct theWorkflow = OneTaskWorkflow();
            WorkFlowItemConstruct theA = theWorkflow.Items[0];
            // A unique ID for item A keeps its properties record apart on the shared server; the
            // links below use the new ID.
            theA.ID = "A" + Guid.NewGuid().ToString("N");
            m_Data.CreateRecord(new WorkflowItemPropertiesConstruct { ParentID = theA.ID, OnErrorPropertiesSpecified = true, ErrorOnUnhandledFailure = true, FailWorkflow = true });
            // Items "OnSuccess" and "Failure" are each linked from A by that link type, and they
            // land at Items[1] and Items[2] in this order.
            foreach (LinkType theType in new[] { LinkType.OnSuccess, LinkType.Failure })
            {
                TaskConstruct theTask = new TaskConstruct { Name = theType.ToString(), ParentID = "{E893A7FD-2758-4315-9181-93F8728332E5}" };
                m_Data.CreateRecord(theTask);
                theWorkflow.Items.Add(new WorkFlowItemConstruct { ID = theType.ToString(), Name = theType.ToString(), ConstructType = ConstructType.Task, ConstructID = theTask.ID, AgentID = m_Agent.ID });
                theWorkflow.Links.Add(new WorkFlowLinkConstruct { SourceID = theA.ID, DestinationID = theType.ToString(), LinkType = theType });
            }
            m_Data.UpdateRecord(theWorkflow, SERVER_ID);
            TaskManager theTasks = m_Rig.Get<TaskManager>("m_TaskManager");

            // A succeeds and B runs, then A fails and F runs.
            for (int theRun = 1; theRun <= 2; theRun++)
            {
                // Clearing the queue makes Queued return this run's request for A.
                m_Session.AgentMessageQueue.Clear();
                StartFromGUI(theWorkflow, false, null, new List<string> { theA.ID });
                // Run 1 reports OK and run 2 reports Failed; the error text is passed on both
                // runs.
                theTasks.TaskCompleted(Queued<RunTaskOnAgentRequestMessage>().InstanceID, theRun == 1 ? RunTaskResult_t.OK : RunTaskResult_t.Failed, "ledger locked", null);
                // Items[theRun] gives the expected next task: run 1 gives Items[1], the OnSuccess
                // task, and run 2 gives Items[2], the Failure task.
                string theNextTaskID = theWorkflow.Items[theRun].ConstructID;
                ServerRig.WaitFor(() => m_Session.AgentMessageQueue.OfType<RunTaskOnAgentRequestMessage>().Any(m => m.TaskID == theNextTaskID), "the task that A's result links to queued");
                // Only the request for the linked task is answered, picked by its TaskID.
                theTasks.TaskCompleted(m_Session.AgentMessageQueue.OfType<RunTaskOnAgentRequestMessage>().Single(m => m.TaskID == theNextTaskID).InstanceID, RunTaskResult_t.OK, string.Empty, null);
                ServerRig.WaitFor(() => !Running().Any(i => i.WorkflowID == theWorkflow.ID), "the workflow ended");
            }

            AutomationConstruct theTaskRow = m_Data.GetRecord(theA.ConstructID, ConstructType.Task);
            // ResultCode holds the last run's Failure, while the counts hold one success and one
            // failure from the two runs.
            Assert.Equal(new[] { (int)AutomationObjectRunResultType.Failure, 1, 1 }, new[] { theTaskRow.ResultCode, theTaskRow.SuccessCount, theTaskRow.FailureCount });
            // The failure link handles A's failure, so both runs end the workflow with success.
            ServerRig.WaitFor(() => m_Data.GetRecord(theWorkflow.ID, ConstructType.WorkFlow).SuccessCount == 2, "both runs counted in the workflow's row");
        }

        [Fact]
        public void AgentsTriggerFiringIsRefusedByTheLicenceAndBehindItStartsTheWorkflowForThatAgent()
        {
            // A file trigger; OneTaskWorkflow copies its TriggerType onto trigger item T.
            TriggerConstruct theTrigger = new TriggerConstruct { Name = "File", Wait = true, TriggerType = TriggerType.File };
            WorkFlowConstruct theWorkflow = OneTaskWorkflow(theTrigger);

            // The firing is reported through the agent side, naming the session, the agent and the
            // trigger.
            m_Rig.AsAgent(theAgent => theAgent.NotifyOfTriggerFiringRequest(new NotifyOfTriggerFiringRequestMessage { ConnectionID = m_Session.SessionID, AgentID = m_Agent.ID, TriggerID = theTrigger.ID, Result = ConditionalObjectRunResult.Succeeded }));
            Assert.Empty(m_Rig.Get<System.Collections.Concurrent.BlockingCollection<TriggerFiredNotification>>("m_TriggerNotificationQueue"));

            // The agent's ID and construct go in the fourth and sixth entries, so the start is
            // made for the agent that reported the firing.
            m_Rig.Get<WorkflowManager>("m_WorkflowManager").StartWorkflowByTrigger(new object[] { theWorkflow, theTrigger, new Dictionary<string, string>(), m_Agent.ID, false, m_Agent, m_Rig.Get<ServerPropertiesConstruct>("m_ServerProperties"), new List<ExclusionPeriod>(), null });
            m_Rig.Get<TaskManager>("m_TaskManager").TaskCompleted(Queued<RunTaskOnAgentRequestMessage>().InstanceID, RunTaskResult_t.OK, string.Empty, null);
        }
    
        [Fact]
        public void InlineConditionTakesItsTrueLinkToAnEmbeddedWorkflowWhoseEndMovesTheParentOn()
        {
            // The child workflow holds one task item, and the parent also gets its own task item A
            // from OneTaskWorkflow.
            WorkFlowConstruct theChild = OneTaskWorkflow();
            WorkFlowConstruct theWorkflow = OneTaskWorkflow();
            string theTaskID = theWorkflow.Items[0].ConstructID;
            // Counter starts at 12, so C's expression "%Counter% > 9" reads 12 > 9, which is true,
            // and C takes the link whose value is "true", to E.
            theWorkflow.Variables.Add(new VariableConstruct { Name = "Counter", InitalValue = "12", VariableType = VariableType.NumberType });
            theWorkflow.Items.Add(new WorkFlowConditionConstruct { ID = "C", Name = "C", Expression = "%Counter% > 9" });
            theWorkflow.Items.Add(new WorkFlowItemConstruct { ID = "E", Name = "E", ConstructType = ConstructType.Workflow, ConstructID = theChild.ID });
            // F runs the same task as A on the false path, so its request would carry the same
            // TaskID.
            theWorkflow.Items.Add(new WorkFlowItemConstruct { ID = "F", Name = "F", ConstructType = ConstructType.Task, ConstructID = theTaskID, AgentID = m_Agent.ID });
            theWorkflow.Links.Add(new WorkFlowLinkConstruct { SourceID = "C", DestinationID = "E", LinkType = LinkType.OnResultData, Value = "true" });
            theWorkflow.Links.Add(new WorkFlowLinkConstruct { SourceID = "C", DestinationID = "F", LinkType = LinkType.OnResultData, Value = "false" });
            // When the embedded workflow E ends, the parent moves on to A.
            theWorkflow.Links.Add(new WorkFlowLinkConstruct { SourceID = "E", DestinationID = "A" });
            m_Data.UpdateRecord(theWorkflow, SERVER_ID);
            TaskManager theTasks = m_Rig.Get<TaskManager>("m_TaskManager");

            // No starting item is named; the first request expected is the child's task, reached
            // through C and E.
            StartFromGUI(theWorkflow, false, null, new List<string>());
            RunTaskOnAgentRequestMessage theChildRun = Queued<RunTaskOnAgentRequestMessage>();
            Assert.Equal(theChild.Items[0].ConstructID, theChildRun.TaskID);
            theTasks.TaskCompleted(theChildRun.InstanceID, RunTaskResult_t.OK, string.Empty, null);
            // After the child's task completes, the parent's A task is the next request, matched
            // by TaskID.
            ServerRig.WaitFor(() => m_Session.AgentMessageQueue.OfType<RunTaskOnAgentRequestMessage>().Any(m => m.TaskID == theTaskID), "the parent's task queued");
            theTasks.TaskCompleted(m_Session.AgentMessageQueue.OfType<RunTaskOnAgentRequestMessage>().Single(m => m.TaskID == theTaskID).InstanceID, RunTaskResult_t.OK, string.Empty, null);
            ServerRig.WaitFor(() => !Running().Any(i => i.WorkflowID == theWorkflow.ID), "the workflow ended");

            // A condition that an agent evaluates is sent to it behind the trigger-type licence.
            m_Rig.Call("IssueStartCondition", "i1", new TriggerConstruct { Name = "File" }, m_Agent.ID, m_Session.SessionID, string.Empty);
            // The instance id passed in comes back on the queued update's Trigger.
            Assert.Equal("i1", Queued<UpdateTriggerOnAgentRequestMessage>().Trigger.InstanceID);
        }

        [Fact]
        public void AgentsInstanceStatusAndStepsReachTheRunningTaskAndTheDataStoreBehindTheLicence()
        {
            StartFromGUI(OneTaskWorkflow());
            string theInstanceID = Queued<RunTaskOnAgentRequestMessage>().InstanceID;
            // An OK answer to the run request, as the agent would send it.
            m_Rig.Server.RunTaskOnAgentResponse(new RunTaskOnAgentResponseMessage { InstanceID = theInstanceID, Result = RunTaskRequestResult_t.OK }, m_Session);
            TaskManager theTasks = m_Rig.Get<TaskManager>("m_TaskManager");
            // IsRunning looks the instance up among the server's running task infos.
            Func<bool> IsRunning = () => ((List<RunningWorkflowItemInstanceInfo>)m_Rig.Call("GetRunningTaskInstanceInfos")).Any(i => i.WorkflowItemInstanceID == theInstanceID);
            // Step logging is switched on for the step updates below, and the finally block
            // switches it off again on the shared server.
            m_Rig.Get<ServerPropertiesConstruct>("m_ServerProperties").EnableStepLogging = true;
            try
            {
                // The licence refuses both requests; behind it, what they hand on.
                m_Rig.Server.UpdateInstanceStatusRequest(new UpdateInstanceStatusRequestMessage { InstanceID = theInstanceID, Status = InstanceStatus.Running }, m_Session);
                // False shows that the refused request changed nothing.
                Assert.False(IsRunning());
                theTasks.UpdateTaskInstanceStatus(theInstanceID, InstanceStatus.Running);
                // The status is set in both TaskManager and WorkflowManager, after which the
                // running task infos include the instance.
                m_Rig.Get<WorkflowManager>("m_WorkflowManager").UpdateRunningWorkFlowItemInstanceStatus(theInstanceID, WorkFlowItemExecutionStatus.Running);
                Assert.True(IsRunning());

                // This request is refused as well; nothing is asserted from it.
                m_Rig.Server.NotifyOfStepLoggingEventRequest(new NotifyOfStepLoggingEventRequestMessage { StepInstances = { new InstanceConstruct { InstanceID = theInstanceID, LastChanged = DateTime.UtcNow } } }, m_Session);

                for (int theStep = 1; theStep <= 2; theStep++)
                    theTasks.UpdateTaskInstance(m_Agent.ID, theInstanceID, DateTime.UtcNow.AddSeconds(theStep), "Copy", theStep, "Copy files");
                // The agent's one instance reports the last step, 2.
                Assert.Equal(2, theTasks.GetAgentInstances(m_Agent.ID).Single().CurrentStepNumber);
                // FlushTaskStepCache is non-public; calling it writes the cached steps at once, so
                // the count below does not need a wait.
                typeof(TaskManager).GetMethod("FlushTaskStepCache", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(theTasks, null);
                // One taskstepevents row for each of the two steps.
                Assert.Equal("2", m_Rig.Database.Values("SELECT COUNT(*) FROM taskstepevents WHERE InstanceID = @p0", theInstanceID));
            }
            finally
            {
                m_Rig.Get<ServerPropertiesConstruct>("m_ServerProperties").EnableStepLogging = false;
            }
            // Completing the task keeps its workflow from staying on the shared server.
            theTasks.TaskCompleted(theInstanceID, RunTaskResult_t.OK, string.Empty, null);
        }
    }
}
