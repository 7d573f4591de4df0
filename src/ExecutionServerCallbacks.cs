/*
 * Handles events from the workflow manager on this execution server: a workflow instance ending,
 * pausing or resuming, and a workflow item instance being asked to start. The end, pause and
 * resume handlers each build a RunningWorkflowItemInstanceInfo from the running instance and pass
 * it to m_LoggingManager. The end handler also updates the stored workflow record through
 * m_DataManager. The start handler collects failed preconditions for an item in the item
 * instance's PotentialErrors list, running several checks as parallel tasks that all lock that
 * list. It waits for every check and issues the start call only when no potential or ignored
 * errors remain, returning that call's result or Unknown.
 */
using System;
using System.Collections.Generic;
using BelveNex.Constructs.v11;
using System.Threading.Tasks;
using BelveNex.Utilities.v11;
using BelveNex.Triggers.Stock.Runtime.Instances;
using BelveNex.Triggers.Stock.Binders.Schedule;
using BelveNex.Communications.Server;

namespace BelveNex.BPAServer.Execution
{
    public partial class ExecutionServer : ServerBase, IBPAExecutionServer, IExecutionServer
    {
        /// <summary>
        /// Called when a whole workflow instance finishes. It maps the run result to a status, logs
        /// it, and records end time, result and success or failure counts on the stored workflow.
        /// </summary>
        private void WorkFlowManager_OnWorkflowInstanceEnded(RunningWorkFlowInstance WorkflowInstance, string WorkflowItemName, AutomationObjectRunResult ObjectRunResult)
        {
            // A workflow whose ParentID equals this fixed identifier is neither logged nor
            // counted. Its record is deleted and the handler returns at once.
            if (WorkflowInstance.WorkFlow.ParentID == "{7A6D4D66-90FF-404D-807B-97C403F6198A}")
            {                
                m_DataManager.DeleteRecord(WorkflowInstance.WorkFlow.ID, WorkflowInstance.WorkFlow.Type, "{D861132E-8459-4201-A487-7349CA0AAA80}");
                return;
            }

            // In this whole-workflow entry, WorkflowInstanceID and WorkflowItemInstanceID both
            // take the instance's own ID. ConstructID and ConstructName repeat the workflow's ID
            // and name.
            RunningWorkflowItemInstanceInfo StatusInfo = new RunningWorkflowItemInstanceInfo();
            StatusInfo.WorkflowID = WorkflowInstance.WorkFlow.ID;
            StatusInfo.WorkflowName = WorkflowInstance.WorkFlow.Name;
            StatusInfo.WorkflowInstanceID = WorkflowInstance.ID;
            StatusInfo.WorkflowItemInstanceID = WorkflowInstance.ID;
            StatusInfo.TransactionID = WorkflowInstance.TransactionID;
            StatusInfo.StartedAt = WorkflowInstance.StartedAt;
            StatusInfo.EndedAt = WorkflowInstance.EndedAt;
            StatusInfo.ConstructType = ConstructType.WorkFlow;
            StatusInfo.ConstructID = WorkflowInstance.WorkFlow.ID;
            StatusInfo.ConstructName = WorkflowInstance.WorkFlow.Name;
            // Maps each run result to an execution status. Any value not listed falls to Brittle,
            // the same as an explicit Brittle result.
            switch (ObjectRunResult.Result)
            {
                case AutomationObjectRunResultType.Brittle:
                    StatusInfo.Status = WorkFlowItemExecutionStatus.Brittle;
                    break;
                case AutomationObjectRunResultType.Successful:
                    StatusInfo.Status = WorkFlowItemExecutionStatus.Success;
                    // Only a successful run clears the workflow's cached data; every other outcome
                    // leaves the cache as it is.
                    m_DataManager.CleanCacheOfWorkflow(WorkflowInstance.WorkFlow.ID);
                    break;
                // Minor and Trivial results are handled the same way. When the instance's
                // properties set DisableOnFailure, the stored workflow is fetched, marked disabled
                // and written back.
                case AutomationObjectRunResultType.Minor:
                    StatusInfo.Status = WorkFlowItemExecutionStatus.Minor;
                    if (WorkflowInstance.WorkFlowProperties.DisableOnFailure)
                    {
                        // The record is re-read from m_DataManager rather than taken from the
                        // running instance, so the update writes the stored copy with only Enabled
                        // changed.
                        WorkFlowConstruct Flow = (WorkFlowConstruct)m_DataManager.GetRecord(StatusInfo.WorkflowID, ConstructType.WorkFlow);
                        Flow.Enabled = false;
                        m_DataManager.UpdateRecord(Flow, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
                    }
                    break;
                case AutomationObjectRunResultType.Trivial:
                    StatusInfo.Status = WorkFlowItemExecutionStatus.Trivial;
                    if (WorkflowInstance.WorkFlowProperties.DisableOnFailure)
                    {
                        WorkFlowConstruct Flow = (WorkFlowConstruct)m_DataManager.GetRecord(StatusInfo.WorkflowID, ConstructType.WorkFlow);
                        Flow.Enabled = false;
                        m_DataManager.UpdateRecord(Flow, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
                    }
                    break;
                case AutomationObjectRunResultType.Stopped:
                    StatusInfo.Status = WorkFlowItemExecutionStatus.Stopped;
                    break;
                case AutomationObjectRunResultType.TimedOut:
                    StatusInfo.Status = WorkFlowItemExecutionStatus.TimedOut;
                    break;
                case AutomationObjectRunResultType.Warning:
                    StatusInfo.Status = WorkFlowItemExecutionStatus.Warning;
                    break;
                default:
                    StatusInfo.Status = WorkFlowItemExecutionStatus.Brittle;
                    break;
            }
            // Notes are built after the switch because they depend on the final Status as well as
            // on the result data.
            StatusInfo.Notes = GetInstanceStatusText(WorkflowItemName, ConstructType.WorkFlow, ObjectRunResult.ResultData, StatusInfo.Status);

            // Logging and the execution-info update run as two parallel tasks. Both only read
            // StatusInfo, which is fully built before either starts.
            var LoggingTask = Task.Factory.StartNew(() =>
            {
                m_LoggingManager.LogExecutionEvent(StatusInfo, WorkflowInstance.ReportingConnectionID);
                // The numeric run result is passed alongside the notes, so the end event carries
                // both the raw result code and the mapped text.
                m_LoggingManager.LogInstanceEndEvent(StatusInfo, StatusInfo.Notes, (int)ObjectRunResult.Result, WorkflowInstance.ReportingConnectionID);
            }, TaskCreationOptions.PreferFairness);

            // Fetches the stored workflow by ID again. If no record is found, the update is
            // skipped without error.
            var ExecutionInfoTask = Task.Factory.StartNew(() =>
            {
                WorkFlowConstruct Construct = WorkflowInstance.WorkFlow;
                Construct = (WorkFlowConstruct)m_DataManager.GetRecord(Construct.ID, ConstructType.WorkFlow);

                if (Construct != null)
                {
                    // EndedOn is stamped with the server's UTC clock at update time, not with the
                    // instance's EndedAt value.
                    Construct.EndedOn = DateTime.UtcNow;
                    Construct.ResultCode = (Int32)ObjectRunResult.Result;
                    Construct.ResultText = StatusInfo.Notes;
                    // Counts change only when the status is not Cancelled. A Successful result
                    // then adds one to SuccessCount, and any other result, including Warning and
                    // Stopped, adds one to FailureCount. For example, a workflow stored with 4
                    // successes and 1 failure that ends TimedOut is saved as 4 and 2.
                    if (StatusInfo.Status != WorkFlowItemExecutionStatus.Cancelled)
                    {
                        if (ObjectRunResult.Result == AutomationObjectRunResultType.Successful)
                            Construct.SuccessCount = Construct.SuccessCount + 1;
                        else
                            Construct.FailureCount = Construct.FailureCount + 1;
                    }

                    m_DataManager.UpdateRecordExecutionInfo(Construct);
                }
            }, TaskCreationOptions.PreferFairness);

            // Blocks until both tasks finish, so the handler returns only after logging and the
            // record update are done. An exception in either task surfaces here wrapped in an
            // AggregateException.
            Task.WaitAll(LoggingTask, ExecutionInfoTask);
        }

        /// <summary>
        /// Logs a Paused execution event for the workflow instance. Unlike the end handler, it also
        /// fills WorkflowInstanceName and writes nothing to the data store.
        /// </summary>
        private void WorkFlowManager_OnWorkflowInstancePaused(RunningWorkFlowInstance WorkflowInstance, string WorkflowItemName)
        {
            RunningWorkflowItemInstanceInfo StatusInfo = new RunningWorkflowItemInstanceInfo();
            StatusInfo.WorkflowID = WorkflowInstance.WorkFlow.ID;
            StatusInfo.WorkflowName = WorkflowInstance.WorkFlow.Name;
            StatusInfo.WorkflowInstanceID = WorkflowInstance.ID;
            StatusInfo.WorkflowInstanceName = WorkflowInstance.Name;
            StatusInfo.ConstructType = ConstructType.WorkFlow;
            StatusInfo.ConstructID = WorkflowInstance.WorkFlow.ID;
            StatusInfo.ConstructName = WorkflowInstance.WorkFlow.Name;
            StatusInfo.TransactionID = WorkflowInstance.TransactionID;
            StatusInfo.StartedAt = WorkflowInstance.StartedAt;
            StatusInfo.EndedAt = WorkflowInstance.EndedAt;
            StatusInfo.Status = WorkFlowItemExecutionStatus.Paused;
            // This overload of GetInstanceStatusText takes no result data, since a pause carries
            // none.
            StatusInfo.Notes = GetInstanceStatusText(WorkflowItemName, ConstructType.WorkFlow, StatusInfo.Status);
            StatusInfo.WorkflowItemInstanceID = WorkflowInstance.ID;
            m_LoggingManager.LogExecutionEvent(StatusInfo, WorkflowInstance.ReportingConnectionID);
        }

        /// <summary>
        /// Mirrors the pause handler, logging the same fields with status Running to record that
        /// the instance resumed.
        /// </summary>
        private void WorkFlowManager_OnWorkflowInstanceResumed(RunningWorkFlowInstance WorkflowInstance, string WorkflowItemName)
        {
            RunningWorkflowItemInstanceInfo StatusInfo = new RunningWorkflowItemInstanceInfo();
            StatusInfo.WorkflowID = WorkflowInstance.WorkFlow.ID;
            StatusInfo.WorkflowName = WorkflowInstance.WorkFlow.Name;
            StatusInfo.WorkflowInstanceID = WorkflowInstance.ID;
            StatusInfo.WorkflowInstanceName = WorkflowInstance.Name;
            StatusInfo.ConstructType = ConstructType.WorkFlow;
            StatusInfo.ConstructID = WorkflowInstance.WorkFlow.ID;
            StatusInfo.ConstructName = WorkflowInstance.WorkFlow.Name;
            StatusInfo.TransactionID = WorkflowInstance.TransactionID;
            StatusInfo.StartedAt = WorkflowInstance.StartedAt;
            StatusInfo.EndedAt = WorkflowInstance.EndedAt;
            StatusInfo.Status = WorkFlowItemExecutionStatus.Running;
            StatusInfo.Notes = GetInstanceStatusText(WorkflowItemName, ConstructType.WorkFlow, StatusInfo.Status);
            StatusInfo.WorkflowItemInstanceID = WorkflowInstance.ID;
            m_LoggingManager.LogExecutionEvent(StatusInfo, WorkflowInstance.ReportingConnectionID);
        }

        /// <summary>
        /// Decides whether one workflow item may start on the given agent and, if so, issues the
        /// start. It returns the start call's result, or Unknown when any check fails or no start
        /// is issued.
        /// </summary>
        private ConstructExecutionResult WorkFlowManager_OnWorkflowItemInstanceStarted(RunningWorkFlowInstance WorkflowInstance, RunningWorkFlowItemInstance WorkflowItemInstance, string PhysicalAgentID)
        {
            // Exclusion windows are judged against the agent's local time. With a live session,
            // the UTC clock is shifted by the agent's stored offset: UTCHourOffset 5 and
            // UTCMinuteOffset 30 give 5*60+30 = 330 minutes, so +05:30. Without a session, plain
            // UTC is used.
            DateTimeOffset AgentTime = DateTimeOffset.MinValue;
            var Session = m_WCFServer.GetSessionFromAgentID(PhysicalAgentID);
            if (Session != null)
            {
                TimeSpan SpecifiedTimeSpan = TimeSpan.FromMinutes((Session.Agent.UTCHourOffset * 60) + Session.Agent.UTCMinuteOffset);
                AgentTime = DateTimeOffset.UtcNow.ToOffset(SpecifiedTimeSpan);
            }
            else
                AgentTime = DateTimeOffset.UtcNow;

            ConstructExecutionResult IssueStartResult = ConstructExecutionResult.Unknown;

            // The construct is loaded from m_DataManager only when the item instance has none
            // cached. The loaded value is stored back on the instance so later calls reuse it.
            AutomationConstruct FoundConstruct = WorkflowItemInstance.RunningConstruct;
            if (FoundConstruct == null)
            {
                FoundConstruct = m_DataManager.GetRecord(WorkflowItemInstance.RunningConstructID, WorkflowItemInstance.ConstructType);
                WorkflowItemInstance.RunningConstruct = FoundConstruct;
            }

            // Stays null when the construct is missing, so each branch below checks it before
            // waiting.
            Task StaggerTask = null;
            if (FoundConstruct == null)
            {
                // A missing construct is recorded as NotFound. The agent checks still run, but the
                // start is blocked because PotentialErrors is no longer empty.
                WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.NotFound);
            }
            else
            {
                // Disabled and empty constructs are both recorded. Checking continues past the
                // first error, so PotentialErrors can hold several reasons at once.
                if (!FoundConstruct.Enabled)
                {
                    lock (WorkflowItemInstance.PotentialErrors)
                        WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.Disabled);
                }
                if (FoundConstruct.Empty)
                {
                    lock (WorkflowItemInstance.PotentialErrors)
                        WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.NoItems);
                }
                // Runs the construct's exclusion check in the background while the type-specific
                // agent checks start. Every write to PotentialErrors from here on is made under a
                // lock on that list, because several tasks add to it at once.
                StaggerTask = Task.Factory.StartNew(() =>
                {
                    // Exclusions are gathered for this construct within the current workflow. The
                    // first period whose schedule contains AgentTime adds one Excluded and ends
                    // the loop, so overlapping periods add only a single entry.
                    List<ExclusionPeriod> FoundExclusions = GetCompositeExclusions(FoundConstruct.ID, WorkflowInstance.WorkFlow.ID, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", true, FoundConstruct.Type);
                    foreach (ExclusionPeriod Occurrence in FoundExclusions)
                    {
                        ScheduleExclusion Exclusion = ScheduleExclusion.FromExclusionPeriod(Occurrence);
                        bool FoundInside = ScheduleInstance.IsInsideExcludeSchedule(AgentTime, Exclusion, InfoManager.HolidayFile);
                        if (FoundInside)
                        {
                            lock (WorkflowItemInstance.PotentialErrors)
                                WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.Excluded);
                            break;
                        }
                    }
                }, TaskCreationOptions.PreferFairness);
            }

            // Process, Task and ConditionImplementation items run the same six agent checks in
            // parallel; they differ in which agent type is rejected and which start call is made.
            // Workflow items skip the agent checks entirely. Any other construct type matches no
            // case and returns Unknown.
            switch (WorkflowItemInstance.ConstructType)
            {
                case ConstructType.Process:
                    {
                        // The Process branch creates its checks with PreferFairness, while the
                        // Task and condition branches use default options; the checks themselves
                        // are the same.
                        var AgentExistsTask = Task.Factory.StartNew(() =>
                        {
                            if (!DoesAgentExist(PhysicalAgentID))
                                lock (WorkflowItemInstance.PotentialErrors)
                                    WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentDoesNotExist);
                        }, TaskCreationOptions.PreferFairness);

                        var AgentEnabledTask = Task.Factory.StartNew(() =>
                        {
                            if (!IsAgentEnabled(PhysicalAgentID))
                                lock (WorkflowItemInstance.PotentialErrors)
                                    WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentDisabled);
                        }, TaskCreationOptions.PreferFairness);

                        var AgentOnlineTask = Task.Factory.StartNew(() =>
                        {
                            if (!IsAgentOnline(PhysicalAgentID))
                                lock (WorkflowItemInstance.PotentialErrors)
                                    WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentNotConnected);
                        }, TaskCreationOptions.PreferFairness);

                        // The staging check is skipped for a missing construct, since NotFound has
                        // already been recorded.
                        var AgentStagingTask = Task.Factory.StartNew(() =>
                        {
                            if (FoundConstruct != null)
                                if (!DoesConstructMeetAgentStaging(FoundConstruct, PhysicalAgentID))
                                    lock (WorkflowItemInstance.PotentialErrors)
                                        WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentStagingProblem);
                        }, TaskCreationOptions.PreferFairness);

                        var AgentTypeTask = Task.Factory.StartNew(() =>
                        {
                            // Process items reject Service agents, whereas the Task and condition
                            // branches reject Device agents.
                            if (WorkflowItemInstance.Agent != null && (WorkflowItemInstance.Agent as AgentConstruct).AgentType == AgentType.Service)
                                lock (WorkflowItemInstance.PotentialErrors)
                                    WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentIncorrectTypeForProcess);
                        }, TaskCreationOptions.PreferFairness);

                        // Agent-level exclusions are looked up by agent ID with no workflow ID.
                        // They are timed against the same AgentTime as the construct check.
                        var AgentExclusionTask = Task.Factory.StartNew(() =>
                        {
                            List<ExclusionPeriod> FoundExclusions = GetCompositeExclusions(PhysicalAgentID, null, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", true, ConstructType.Agent);
                            foreach (ExclusionPeriod Occurrence in FoundExclusions)
                            {
                                ScheduleExclusion Exclusion = ScheduleExclusion.FromExclusionPeriod(Occurrence);
                                bool FoundInside = ScheduleInstance.IsInsideExcludeSchedule(AgentTime, Exclusion, InfoManager.HolidayFile);
                                if (FoundInside)
                                {
                                    lock (WorkflowItemInstance.PotentialErrors)
                                        WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentExcluded);
                                    break;
                                }
                            }
                        }, TaskCreationOptions.PreferFairness);

                        // Waits for all six agent checks and then the construct exclusion task
                        // before PotentialErrors is read, so the count below includes every error
                        // they added.
                        Task.WaitAll(AgentExistsTask, AgentEnabledTask, AgentOnlineTask, AgentStagingTask, AgentTypeTask, AgentExclusionTask);
                        if (StaggerTask != null)
                            StaggerTask.Wait();

                        // A start is issued only when both PotentialErrors and IgnoredErrors are
                        // empty; if either holds anything, IssueStartResult stays Unknown.
                        if (WorkflowItemInstance.IgnoredErrors.Count == 0 && WorkflowItemInstance.PotentialErrors.Count == 0)
                        {
                            ProcessConstruct Construct = (ProcessConstruct)FoundConstruct;

                            // Process starts take their variable data from the workflow instance,
                            // whereas the Task branch passes the item instance's own VariableData.
                            IssueStartResult = IssueStartProcess(WorkflowItemInstance.ID, Construct, (AgentConstruct)WorkflowItemInstance.Agent,
                                PhysicalAgentID, WorkflowInstance.ReportingConnectionID, WorkflowInstance.WorkFlow.ID, WorkflowInstance.ID, WorkflowInstance.VariableData);
                        }
                    }
                    break;
                case ConstructType.Task:
                    {
                        var AgentExistsTask = Task.Factory.StartNew(() =>
                        {
                            if (!DoesAgentExist(PhysicalAgentID))
                                lock (WorkflowItemInstance.PotentialErrors)
                                    WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentDoesNotExist);
                        });

                        var AgentEnabledTask = Task.Factory.StartNew(() =>
                        {
                            if (!IsAgentEnabled(PhysicalAgentID))
                                lock (WorkflowItemInstance.PotentialErrors)
                                    WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentDisabled);
                        });

                        var AgentOnlineTask = Task.Factory.StartNew(() =>
                        {
                            if (!IsAgentOnline(PhysicalAgentID))
                                lock (WorkflowItemInstance.PotentialErrors)
                                    WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentNotConnected);
                        });

                        var AgentStagingTask = Task.Factory.StartNew(() =>
                        {
                            if (FoundConstruct != null)
                                if (!DoesConstructMeetAgentStaging(FoundConstruct, PhysicalAgentID))
                                    lock (WorkflowItemInstance.PotentialErrors)
                                        WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentStagingProblem);
                        });

                        var AgentTypeTask = Task.Factory.StartNew(() =>
                        {
                            if (WorkflowItemInstance.Agent != null && (WorkflowItemInstance.Agent as AgentConstruct).AgentType == AgentType.Device)
                                lock (WorkflowItemInstance.PotentialErrors)
                                    WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentIncorrectType);
                        });

                        var AgentExclusionTask = Task.Factory.StartNew(() =>
                        {
                            List<ExclusionPeriod> FoundExclusions = GetCompositeExclusions(PhysicalAgentID, null, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", true, ConstructType.Agent);
                            foreach (ExclusionPeriod Occurrence in FoundExclusions)
                            {
                                ScheduleExclusion Exclusion = ScheduleExclusion.FromExclusionPeriod(Occurrence);
                                bool FoundInside = ScheduleInstance.IsInsideExcludeSchedule(AgentTime, Exclusion, InfoManager.HolidayFile);
                                if (FoundInside)
                                {
                                    lock (WorkflowItemInstance.PotentialErrors)
                                        WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentExcluded);
                                    break;
                                }
                            }
                        });

                        Task.WaitAll(AgentExistsTask, AgentEnabledTask, AgentOnlineTask, AgentStagingTask, AgentTypeTask, AgentExclusionTask);
                        if (StaggerTask != null)
                            StaggerTask.Wait();

                        if (WorkflowItemInstance.IgnoredErrors.Count == 0 && WorkflowItemInstance.PotentialErrors.Count == 0)
                        {
                            // Before a task starts, the item instance records the agent's session
                            // ID and is marked Running, so its status changes before
                            // IssueStartTask is called.
                            WorkflowItemInstance.AgentSessionID = GetAgentSessionID(PhysicalAgentID);
                            WorkflowItemInstance.Status = WorkFlowItemExecutionStatus.Running;
                            TaskConstruct Construct = (TaskConstruct)FoundConstruct;

                            IssueStartResult = IssueStartTask(WorkflowItemInstance.ID, Construct, (AgentConstruct)WorkflowItemInstance.Agent, PhysicalAgentID, WorkflowInstance.ReportingConnectionID, WorkflowInstance.WorkFlow.ID, WorkflowInstance.ID, WorkflowItemInstance.VariableData);
                        }
                    }
                    break;
                // Embedded workflows run no agent checks; only the construct-level errors and
                // exclusions gathered above can block them.
                case ConstructType.WorkFlow:
                    if (StaggerTask != null)
                        StaggerTask.Wait();

                    if (WorkflowItemInstance.IgnoredErrors.Count == 0 && WorkflowItemInstance.PotentialErrors.Count == 0)
                    {
                        WorkFlowConstruct Construct = (WorkFlowConstruct)FoundConstruct;
                        // The child workflow's properties are computed for its own ID, and its
                        // ResumeFromFailure setting is passed along below.
                        WorkflowPropertiesConstruct Properties = GetCompositeWorkflowProperties(Construct.ID, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
                        // Links the child run to this parent item by carrying the item IDs, the
                        // parent's triggering, last-condition and previous-execution agent IDs,
                        // and the parent's variable data.
                        EmbeddedWorkflowParameters Parameters = new EmbeddedWorkflowParameters();
                        Parameters.ItemID = WorkflowItemInstance.RunningWorkFlowItemID;
                        Parameters.ItemInstanceID = WorkflowItemInstance.ID;
                        Parameters.ParentTriggeringAgentID = WorkflowInstance.TriggeringAgentID;
                        Parameters.ParentLastInlineConditionAgentID = WorkflowItemInstance.LastInlineConditionAgentID;
                        Parameters.ParentPreviousExecutionAgentID = WorkflowItemInstance.PreviousExecutionAgentID;
                        Parameters.ParentVariableData = WorkflowInstance.VariableData;
                        // Each breakpoint list is copied into a new List, so the child gets its
                        // own lists while the breakpoint objects themselves are shared.
                        Dictionary<String, List<WorkflowBreakpoint>> Breakpoints = new Dictionary<String, List<WorkflowBreakpoint>>();
                        foreach (var KVP in WorkflowInstance.Breakpoints)
                        {
                            List<WorkflowBreakpoint> FlatBPs = new List<WorkflowBreakpoint>(KVP.Value);
                            Breakpoints.Add(KVP.Key, FlatBPs);
                        }
                        List<String> IgnoredErrors = new List<string>();
                        // The arguments go into an untyped list, so each value's index is fixed by
                        // the order of these Add calls. Inserting or reordering one shifts every
                        // later position; the transaction ID fills the last two.
                        List<Object> Parameter = new List<Object>();
                        Parameter.Add(Construct);
                        Parameter.Add(Properties);
                        Parameter.Add(WorkflowInstance.ReportingConnectionID);
                        Parameter.Add(Parameters);
                        Parameter.Add(Breakpoints);
                        Parameter.Add(IgnoredErrors);
                        Parameter.Add(Properties.ResumeFromFailure);
                        Parameter.Add(WorkflowInstance.TransactionID);
                        Parameter.Add(WorkflowInstance.TransactionID);

                        IssueStartWorkflow(Parameter);

                        // Started is reported as soon as IssueStartWorkflow has been called;
                        // nothing from that call is inspected.
                        IssueStartResult = ConstructExecutionResult.Started;
                    }
                    break;
                case ConstructType.ConditionImplementation:
                    {
                        var AgentExistsTask = Task.Factory.StartNew(() =>
                        {
                            if (!DoesAgentExist(PhysicalAgentID))
                                lock (WorkflowItemInstance.PotentialErrors)
                                    WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentDoesNotExist);
                        });

                        var AgentEnabledTask = Task.Factory.StartNew(() =>
                        {
                            if (!IsAgentEnabled(PhysicalAgentID))
                                lock (WorkflowItemInstance.PotentialErrors)
                                    WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentDisabled);
                        });

                        var AgentOnlineTask = Task.Factory.StartNew(() =>
                        {
                            if (!IsAgentOnline(PhysicalAgentID))
                                lock (WorkflowItemInstance.PotentialErrors)
                                    WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentNotConnected);
                        });

                        var AgentStagingTask = Task.Factory.StartNew(() =>
                        {
                            if (FoundConstruct != null)
                                if (!DoesConstructMeetAgentStaging(FoundConstruct, PhysicalAgentID))
                                    lock (WorkflowItemInstance.PotentialErrors)
                                        WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentStagingProblem);
                        });

                        var AgentTypeTask = Task.Factory.StartNew(() =>
                        {
                            if (WorkflowItemInstance.Agent != null && (WorkflowItemInstance.Agent as AgentConstruct).AgentType == AgentType.Device)
                                lock (WorkflowItemInstance.PotentialErrors)
                                    WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentIncorrectType);
                        });

                        var AgentExclusionTask = Task.Factory.StartNew(() =>
                        {
                            List<ExclusionPeriod> FoundExclusions = GetCompositeExclusions(PhysicalAgentID, null, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", true, ConstructType.Agent);
                            foreach (ExclusionPeriod Occurrence in FoundExclusions)
                            {
                                ScheduleExclusion Exclusion = ScheduleExclusion.FromExclusionPeriod(Occurrence);
                                bool FoundInside = ScheduleInstance.IsInsideExcludeSchedule(AgentTime, Exclusion, InfoManager.HolidayFile);
                                if (FoundInside)
                                {
                                    lock (WorkflowItemInstance.PotentialErrors)
                                        WorkflowItemInstance.PotentialErrors.Add(ConstructExecutionResult.AgentExcluded);
                                    break;
                                }
                            }
                        });

                        Task.WaitAll(AgentExistsTask, AgentEnabledTask, AgentOnlineTask, AgentStagingTask, AgentTypeTask, AgentExclusionTask);
                        if (StaggerTask != null)
                            StaggerTask.Wait();

                        if (WorkflowItemInstance.IgnoredErrors.Count == 0 && WorkflowItemInstance.PotentialErrors.Count == 0)
                        {
                            // A condition start also needs a live session for the agent. If none
                            // is found at this point, the result stays Unknown even though every
                            // check passed.
                            TriggerConstruct Construct = (TriggerConstruct)FoundConstruct;
                            var AgentSession = m_WCFServer.GetSessionFromAgentID(PhysicalAgentID);
                            if (AgentSession != null)
                                IssueStartResult = IssueStartCondition(WorkflowItemInstance.ID, Construct, PhysicalAgentID, AgentSession.SessionID, WorkflowInstance.ID);
                        }
                    }
                    break;
            }

            return IssueStartResult;
        }

        private void WorkFlowManager_OnWorkflowItemInstanceEnded(RunningWorkFlowInstance WorkflowInstance, RunningWorkFlowItemInstance WorkflowItemInstance, Int32 ErrorCode, String ErrorText)
        {

        }
    }
}
