/*
 * Tracks task instances from the moment a start is requested until they complete, and turns agent
 * replies into run results. StartTask records a RunningTaskInstance and raises a start-request
 * event; StartTaskRequestReply then files an InstanceConstruct under its agent. TaskCompleted
 * removes both entries, maps the outcome to a result type and raises the completion event. Step
 * updates from agents refresh the per-agent instance and, when step logging is on, are buffered
 * and written in batches by FlushTaskStepCache. That flush is called from the update path, from a
 * background thread begun in Start, and from the finalizer. Shared dictionaries are guarded by
 * locking the collections themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Security.Cryptography;

using BelveNex.BPAServer.DataManager.v11;
using BelveNex.Utilities.v11;
using BelveNex.Communications.Server;
using BelveNex.Constructs.v11;
using BelveNex.BPAServer.Execution.ResourceStrings;

namespace BelveNex.BPAServer.Execution
{
    public class TaskManager
    {
        #region Constants
        /// <summary>
        /// Both text constants are matched against lower-cased result text in TaskCompleted and
        /// ResolveDidNotRunStatus, so they match only while they stay lower case.
        /// </summary>
        public const string TheWorkstationIsLockedOrLoggedOff = "the workstation is locked or logged off.";
        public const string PriorityConditionsForcedTaskToAbort = "priority conditions forced task to abort";
        /// <summary>
        /// More than this many buffered steps triggers an immediate flush: the 101st added step
        /// writes all 101 at once rather than waiting for the flushing thread.
        /// </summary>
        public const int CACHE_FLUSH_THRESHHOLD = 100;
        #endregion

        #region Query Methods
        public long LifetimeTaskInstanceCount
        {
            get { return m_LifetimeTaskInstanceCount; }
        }

        public int PeakTaskInstanceCount
        {
            get { return m_PeakTaskInstanceCount; }
        }

        /// <summary>
        /// Counts every tracked instance, queued or running, since entries stay in the dictionary
        /// from StartTask until TaskCompleted.
        /// </summary>
        public int TaskInstanceCount
        {
            get
            {
                int iResult = 0;

                lock (m_RunningTaskInstances)
                {
                    iResult = m_RunningTaskInstances.Count;
                }

                return iResult;
            }
        }

        /// <summary>
        /// Walks the whole dictionary under its lock, so the cost grows with the number of tracked
        /// instances.
        /// </summary>
        public int QueuedTaskInstanceCount
        {
            get
            {
                int iResult = 0;

                lock (m_RunningTaskInstances)
                {
                    foreach (RunningTaskInstance rti in m_RunningTaskInstances.Values)
                        if (rti.InstanceState == TaskInstanceState.Queued)
                            iResult++;
                }

                return iResult;
            }
        }
        #endregion

        #region Delegates and Events

        public delegate void RunningInstanceCompletedEvent(RunningTaskInstance Instance, AutomationObjectRunResult ObjectRunResult);
        public event RunningInstanceCompletedEvent OnRunningInstanceCompleted;

        public delegate void InstanceStateChangedEvent(RunningTaskInstance Instance, TaskInstanceState OldState, TaskInstanceState NewState);
        public event InstanceStateChangedEvent OnInstanceStateChanged;

        /// <summary>
        /// Handlers return a bool, but StartTask ignores the value; with no handler attached, the
        /// instance is still tracked and waits for a reply.
        /// </summary>
        public delegate bool SendStartTaskRequestEvent(RunningTaskInstance Instance);
        public event SendStartTaskRequestEvent OnSendStartTaskRequest;

        public delegate void SendStopTaskRequestEvent(RunningTaskInstance Instance);
        public event SendStopTaskRequestEvent OnSendStopTaskRequest;

        public delegate void SendPauseTaskRequestEvent(RunningTaskInstance Instance);
        public event SendPauseTaskRequestEvent OnSendPauseTaskRequest;

        public delegate void SendResumeTaskRequestEvent(RunningTaskInstance Instance);
        public event SendResumeTaskRequestEvent OnSendResumeTaskRequest;
        #endregion

        #region Data members
        public IBPAServerDataManager DataManager = null;
        public ServerPropertiesConstruct ServerProperties = null;
        public string EventLogSourceName = String.Empty;

        /// <summary>
        /// Keyed by instance ID; holds an instance from StartTask until TaskCompleted removes it.
        /// Every reader and writer locks on the dictionary itself.
        /// </summary>
        private Dictionary<string, RunningTaskInstance> m_RunningTaskInstances = null;
        /// <summary>
        /// Maps an agent ID to that agent's instances, keyed by instance ID. The outer dictionary
        /// is locked for lookups and adds, and each inner dictionary is locked on its own for its
        /// contents.
        /// </summary>
        private Dictionary<string, Dictionary<string, InstanceConstruct>> m_AgentInstances = null;
        /// <summary>
        /// Steps waiting to be written, locked on itself. It is cleared only after a write
        /// succeeds, or without a write when step logging is off.
        /// </summary>
        private List<InstanceConstruct> m_TaskStepCache = new List<InstanceConstruct>();

        private long m_LifetimeTaskInstanceCount = 0;
        private int m_PeakTaskInstanceCount = 0;

        /// <summary>
        /// Set by Stop and polled once a second by the flushing loop.
        /// </summary>
        private bool m_Terminated = false;

        private Thread m_CacheFlushingThread = null;
        private Thread m_LogTrimmingThread = null;
        #endregion

        public TaskManager()
        {
            m_RunningTaskInstances = new Dictionary<string, RunningTaskInstance>();
            m_AgentInstances = new Dictionary<string, Dictionary<string, InstanceConstruct>>();
        }

        /// <summary>
        /// Writes any steps still buffered when the manager is collected, since the flushing thread
        /// may have ended between batches.
        /// </summary>
        ~TaskManager()
        {
            FlushTaskStepCache();
        }

        public void Start()
        {
            m_Terminated = false;

            // Step logging is checked only here: if it is off at Start, no flushing thread runs,
            // and buffered steps are written only when the threshold is passed or at finalization.
            if (ServerProperties.EnableStepLogging)
            {
                m_CacheFlushingThread = new Thread(CacheFlushThread);
                m_CacheFlushingThread.Name = "TaskManager step cache flushing Thread";
                m_CacheFlushingThread.Start();
            }
        }

        public void Stop()
        {
            // Only signals. The flushing thread notices within about a second and exits without a
            // last flush, and tracked instances are kept.
            m_Terminated = true;
        }

        public string StartTask(string TaskInstanceID, TaskConstruct Task, AgentConstruct Agent, AgentPropertiesConstruct AgentProperties, 
            string DestinationConnectionID, string SenderConnectionID, VariableListDataConstruct VariableData, bool ManualRun)
        {
            RunningTaskInstance rti = new RunningTaskInstance();
            rti.InstanceID = TaskInstanceID;
            rti.Agent = Agent;
            rti.AgentProperties = AgentProperties;
            rti.VariableData = VariableData;
            rti.SenderConnectionID = SenderConnectionID;
            rti.DestinationConnectionID = DestinationConnectionID;
            rti.ManualRun = ManualRun;
            rti.Task = Task;

            lock (m_RunningTaskInstances)
            {
                // Dictionary.Add throws ArgumentException for an ID already tracked, before any
                // counter changes or the start request goes out.
                m_RunningTaskInstances.Add(rti.InstanceID, rti);

                m_LifetimeTaskInstanceCount++;

                // The peak is updated in the same lock as the add, so it cannot miss a count: with
                // 3 tracked and a fourth added, a peak of 3 becomes 4.
                int nRunningInstances = m_RunningTaskInstances.Count;
                if (nRunningInstances > m_PeakTaskInstanceCount) 
                    m_PeakTaskInstanceCount = nRunningInstances;
            }

            // Raised outside the lock so other threads can read and update instances while the
            // request is sent.
            if (OnSendStartTaskRequest != null) OnSendStartTaskRequest(rti);

            return rti.InstanceID;
        }

        public void StopTask(string TaskInstanceID)
        {
            RunningTaskInstance rti = null;

            lock (m_RunningTaskInstances)
            {
                if (m_RunningTaskInstances.ContainsKey(TaskInstanceID))
                    rti = m_RunningTaskInstances[TaskInstanceID];
            }

            // The lookup is done under the lock and the stop handler is called after releasing it;
            // an unknown ID is ignored silently.
            if (rti != null)
                if (OnSendStopTaskRequest != null) OnSendStopTaskRequest(rti);
        }

        public void PauseTask(string TaskInstanceID)
        {
            RunningTaskInstance rti = null;

            lock (m_RunningTaskInstances)
            {
                if (m_RunningTaskInstances.ContainsKey(TaskInstanceID))
                    rti = m_RunningTaskInstances[TaskInstanceID];
            }

            // Same lookup-then-raise pattern as StopTask; an unknown ID does nothing.
            if (rti != null)
                if (OnSendPauseTaskRequest != null) OnSendPauseTaskRequest(rti);
        }

        public void ResumeTask(string TaskInstanceID)
        {
            RunningTaskInstance rti = null;

            lock (m_RunningTaskInstances)
            {
                if (m_RunningTaskInstances.ContainsKey(TaskInstanceID))
                    rti = m_RunningTaskInstances[TaskInstanceID];
            }

            if (rti != null)
                if (OnSendResumeTaskRequest != null) OnSendResumeTaskRequest(rti);
        }

        /// <summary>
        /// Returns false only when the agent reports OK, and true for every other result, including
        /// Queued. Every result other than OK and Queued leaves runResult at Failed with a message
        /// and ends the instance through TaskCompleted.
        /// </summary>
        public bool StartTaskRequestReply(string InstanceID, RunTaskRequestResult_t Result)
        {
            string sResultText = String.Empty;
            bool result = true;
            RunTaskResult_t runResult = RunTaskResult_t.Failed;

            switch (Result)
            {
                case RunTaskRequestResult_t.OK:
                    runResult = RunTaskResult_t.OK;
                    result = false;
                    break;

                case RunTaskRequestResult_t.ID_Error:
                    sResultText = TaskManagerStrings.RunTaskRequestResult_CannotVerifyProcessID;
                    break;

                case RunTaskRequestResult_t.LogOn_Error:
                    sResultText = TaskManagerStrings.RunTaskRequestResult_CantLogOn;
                    break;

                case RunTaskRequestResult_t.Unlock_Error:
                    sResultText = TaskManagerStrings.RunTaskRequestResult_CantUnlock;
                    break;

                case RunTaskRequestResult_t.AMEM_Offline:
                    sResultText = TaskManagerStrings.RunTaskRequestResult_NoAMEM;
                    break;

                // Queued counts as OK for completion, so the instance stays tracked, but the
                // returned result stays true.
                case RunTaskRequestResult_t.Queued:
                    runResult = RunTaskResult_t.OK;
                    break;

                case RunTaskRequestResult_t.PriorityAbort:
                    sResultText = TaskManagerStrings.RunTaskRequestResult_PriorityAborted;
                    break;

                case RunTaskRequestResult_t.FileNotFound:
                    sResultText = TaskManagerStrings.RunTaskRequestResult_TaskFileNotFound;
                    break;

                case RunTaskRequestResult_t.WorkstationLocked:
                    sResultText = TaskManagerStrings.RunTaskRequestResult_WorkstationLocked;
                    break;

                case RunTaskRequestResult_t.WorkstationLoggedOff:
                    sResultText = TaskManagerStrings.RunTaskRequestResult_WorkstationLoggedOff;
                    break;

                default:
                    sResultText = TaskManagerStrings.RunTaskRequestResult_Unknown;
                    break;
            }

            //add instance to the current instance collection
            InstanceConstruct ic = null;
            RunningTaskInstance rti = null;

            lock (m_RunningTaskInstances)
            {
                if (m_RunningTaskInstances.ContainsKey(InstanceID))
                    rti = m_RunningTaskInstances[InstanceID];
            }

            // If the instance has already completed or was never started, nothing is filed. A
            // failing result still goes through TaskCompleted, which then finds no instance and
            // raises no event.
            if (rti != null)
            {
                ic = new InstanceConstruct();

                ic.AgentID = rti.Agent.ID;
                ic.AgentName = rti.Agent.Name;
                ic.AgentPath = rti.Agent.Path;
                ic.ConstructID = rti.Task.ID;
                ic.ConstructName = rti.Task.Name;
                ic.ConstructPath = rti.Task.Path;
                ic.ConstructType = rti.Task.Type;
                ic.InstanceID = rti.InstanceID;
                // ID and InstanceID carry the same value; ID is the key in the agent's dictionary.
                ic.ID = rti.InstanceID;

                Dictionary<string, InstanceConstruct> instances = null;

                // The containment check is made under the lock, so two replies for the same
                // agent arriving together add its dictionary once.
                lock (m_AgentInstances)
                {
                    if (!m_AgentInstances.ContainsKey(ic.AgentID))
                    {
                        instances = new Dictionary<string, InstanceConstruct>();
                        m_AgentInstances.Add(ic.AgentID, instances);
                    }
                }

                // Fetched again in a separate lock because instances is only set above when this
                // call created the dictionary.
                lock (m_AgentInstances)
                {
                    instances = m_AgentInstances[ic.AgentID];
                }

                // Only the inner dictionary is locked while adding, so replies for different
                // agents don't block each other; a repeated reply for the same ID is not added
                // twice.
                lock (instances)
                {
                    if (!instances.ContainsKey(ic.ID))
                        instances.Add(ic.ID, ic);
                }
            }
            //end instance collection addition

            if (runResult != RunTaskResult_t.OK)
                TaskCompleted(InstanceID, runResult, sResultText, null);

            return result;
        }

        public void TaskCompleted(string InstanceID, RunTaskResult_t Result, string ErrorText, VariableListDataConstruct VariableData)
        {
            string sResultText = String.Empty;

            if (!String.IsNullOrEmpty(ErrorText))
                sResultText = ErrorText;

            RunningTaskInstance rti = null;
            if (m_RunningTaskInstances != null)
            {
                lock (m_RunningTaskInstances)
                {
                    if (m_RunningTaskInstances.ContainsKey(InstanceID))
                    {
                        rti = m_RunningTaskInstances[InstanceID];
                    }
                }
            }

            // Removed only when found, in its own lock after the lookup; from here on the instance
            // no longer counts toward TaskInstanceCount.
            if (rti != null)
            {
                lock (m_RunningTaskInstances)
                {
                    m_RunningTaskInstances.Remove(InstanceID);
                }
            }

            //remove instance from the current collection
            if (rti != null)
            {
                Dictionary<string, InstanceConstruct> instances = null;

                lock (m_AgentInstances)
                {
                    if (m_AgentInstances.ContainsKey(rti.Agent.ID))
                        instances = m_AgentInstances[rti.Agent.ID];
                }

                // The agent's dictionary itself is kept even when it becomes empty.
                if (instances != null)
                {
                    lock (instances)
                    {
                        instances.Remove(InstanceID);
                    }
                }
            }
            //end current collection removal

            AutomationObjectRunResultType objectResult;
            switch (Result)
            {
                // The fixed text here replaces any ErrorText passed in.
                case RunTaskResult_t.CommFailure:
                    objectResult = AutomationObjectRunResultType.Failure;
                    sResultText = "agent communication failed.";
                    break;

                case RunTaskResult_t.Aborted:
                    objectResult = AutomationObjectRunResultType.Abort;
                    sResultText = TaskManagerStrings.RunTaskResult_Aborted;
                    break;

                case RunTaskResult_t.Failed:
                    objectResult = AutomationObjectRunResultType.DidNotRun;

                    // The condition reduces to this: the text starts with the priority-aborted
                    // string or the priority-timeout string, or its lower-case form starts with
                    // PriorityConditionsForcedTaskToAbort. For example, Priority conditions forced
                    // task to abort matches the last test. With TaskFailureAction Alert the result
                    // then becomes Failure, while Ignore and Interrupt keep DidNotRun.
                    if
                    (
                        !(!sResultText.StartsWith(TaskManagerStrings.RunTaskRequestResult_PriorityAborted) &&
                        !sResultText.StartsWith(TaskManagerStrings.ThePriorityTimeoutWasExceeded)) ||
                        sResultText.ToLower().StartsWith(PriorityConditionsForcedTaskToAbort)

                    )
                    {
                        if (rti != null && rti.Task != null && rti.Task.TaskProperties != null)
                        {
                            TaskPropertiesConstruct taskProps = rti.Task.TaskProperties;

                            switch (taskProps.TaskFailureAction)
                            {
                                case TaskFailureAction.Alert:
                                    objectResult = AutomationObjectRunResultType.Failure;
                                    break;
                                case TaskFailureAction.Ignore:
                                    break;
                                case TaskFailureAction.Interrupt:
                                    break;
                            }
                        }
                    }
                    
                    break;

                case RunTaskResult_t.Stopped:
                    objectResult = AutomationObjectRunResultType.Stop;
                    sResultText = TaskManagerStrings.RunTaskResult_Stopped;
                    break;

                case RunTaskResult_t.OK:
                    objectResult = AutomationObjectRunResultType.Success;

                    // A reply of OK whose text starts with the workstation-locked message, in any
                    // case, is reported as Failure rather than Success.
                    if (sResultText.ToLower().StartsWith(TheWorkstationIsLockedOrLoggedOff))
                    {
                        objectResult = AutomationObjectRunResultType.Failure;
                    }

                    break;

                default:
                    objectResult = AutomationObjectRunResultType.Unknown;
                    sResultText = TaskManagerStrings.RunTaskResult_Unknown;
                    break;
            }

            // The result starts with empty text, so ErrorText or the mapped message is applied
            // only when non-empty.
            AutomationObjectRunResult aor = new AutomationObjectRunResult(InstanceID, objectResult, String.Empty, VariableData);

            if (!String.IsNullOrEmpty(sResultText))
                aor.Text = sResultText;

            // The completion event fires only for a tracked instance, and CleanUp runs after it,
            // so handlers still see the instance intact.
            if (OnRunningInstanceCompleted != null && rti != null)
                OnRunningInstanceCompleted(rti, aor);

            if (rti != null)
                rti.CleanUp();
        }

        /// <summary>
        /// Lock order is m_AgentInstances, then the agent's dictionary, then the instance, then
        /// m_TaskStepCache; FlushTaskStepCache takes that last lock again, which the same thread
        /// may do. Updates for unknown agents or instances are dropped.
        /// </summary>
        public void UpdateTaskInstance(string AgentID, string InstanceID, DateTime LastChanged, string CurrentFunctionName, int CurrentStepNumber, string CurrentStepDescription)
        {
            if (!String.IsNullOrWhiteSpace(AgentID))
            {
                lock (m_AgentInstances)
                {
                    if (m_AgentInstances.ContainsKey(AgentID))
                    {
                        Dictionary<string, InstanceConstruct> instances = null;

                        instances = m_AgentInstances[AgentID];

                        if (instances != null)
                        {
                            lock (instances)
                            {
                                if (instances.ContainsKey(InstanceID))
                                {
                                    InstanceConstruct instance = null;

                                    instance = instances[InstanceID];

                                    lock (instance)
                                    {
                                        //if step-logging is enabled, upsert data for a new step
                                        if (LogStep())
                                        {
                                            // Each update is cached as its own step row, even one
                                            // older than the instance's current state.
                                            InstanceConstruct step = new InstanceConstruct();
                                            step.InstanceID = instance.InstanceID;
                                            step.AgentID = instance.AgentID;
                                            step.ConstructID = instance.ConstructID;
                                            step.LastChanged = LastChanged;
                                            step.CurrentFunctionName = CurrentFunctionName;
                                            step.CurrentStepNumber = CurrentStepNumber;
                                            step.CurrentStepDescription = CurrentStepDescription;

                                            lock (m_TaskStepCache)
                                            {
                                                try
                                                {
                                                    // Passing the threshold flushes while the cache lock
                                                    // is held, so other updates wait for the database
                                                    // write; a throwing write is swallowed and the steps
                                                    // stay cached.
                                                    m_TaskStepCache.Add(step);
                                                    if (m_TaskStepCache.Count > CACHE_FLUSH_THRESHHOLD)
                                                        FlushTaskStepCache();
                                                }
                                                catch (Exception)
                                                { }
                                            }
                                        }

                                        //update the current status of the instance
                                        if (instance.LastChanged < LastChanged)
                                        {
                                            // Reached only for a newer LastChanged, so updates
                                            // arriving out of order cannot roll the status back.
                                            instance.LastChanged = LastChanged;
                                            instance.CurrentFunctionName = CurrentFunctionName;
                                            instance.CurrentStepNumber = CurrentStepNumber;
                                            instance.CurrentStepDescription = CurrentStepDescription;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only Queued and Running change the state; other statuses, and IDs not tracked, leave
        /// everything as it was.
        /// </summary>
        public void UpdateTaskInstanceStatus(string InstanceID, InstanceStatus Status)
        {
            RunningTaskInstance rti = null;
            if (m_RunningTaskInstances != null)
            {
                lock (m_RunningTaskInstances)
                {
                    if (m_RunningTaskInstances.ContainsKey(InstanceID))
                    {
                        rti = m_RunningTaskInstances[InstanceID];

                        lock (rti)
                        {
                            switch (Status)
                            {
                                case InstanceStatus.Queued:
                                    rti.InstanceState = TaskInstanceState.Queued;
                                    break;

                                case InstanceStatus.Running:
                                    rti.InstanceState = TaskInstanceState.Running;
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list holding the same construct objects, so later changes to those objects
        /// show through it. A null ID returns an empty list instead of reaching the dictionary,
        /// whose lookup would throw.
        /// </summary>
        public List<InstanceConstruct> GetAgentInstances(string AgentID)
        {
            List<InstanceConstruct> nicResult = new List<InstanceConstruct>();

            if (AgentID == null)
                return nicResult;

            Dictionary<string, InstanceConstruct> instances = null;

            lock (m_AgentInstances)
            {
                if (m_AgentInstances.ContainsKey(AgentID))
                    instances = m_AgentInstances[AgentID];
            }

            if (instances != null)
            {
                lock (instances)
                {
                    foreach (InstanceConstruct ic in instances.Values)
                        nicResult.Add(ic);
                }
            }

            return nicResult;
        }

        /// <summary>
        /// Queued instances are left out, whereas TaskInstanceCount counts both queued and running
        /// instances.
        /// </summary>
        public ArrayList GetRunningTaskInstances()
        {
            ArrayList alResult = new ArrayList();

            lock (m_RunningTaskInstances)
            {
                foreach (RunningTaskInstance rti in m_RunningTaskInstances.Values)
                    if (rti.InstanceState == TaskInstanceState.Running)
                        alResult.Add(rti);
            }

            return alResult;
        }

        /// <summary>
        /// Uses Contains, not StartsWith, on the lower-cased text, so a priority-abort or
        /// locked-workstation message anywhere in it turns DidNotRun into Success. ResultText must
        /// not be null, as ToLower would throw.
        /// </summary>
        public static AutomationObjectRunResultType ResolveDidNotRunStatus(string ResultText)
        {
            AutomationObjectRunResultType result = AutomationObjectRunResultType.DidNotRun;

            string toLower = ResultText.ToLower();
            
            //side-effect conditions trigger this
            if 
            (
                toLower.Contains(PriorityConditionsForcedTaskToAbort) ||
                toLower.Contains(TheWorkstationIsLockedOrLoggedOff)
            )
            {
                result = AutomationObjectRunResultType.Success;
            }

            return result;
        }

        /// <summary>
        /// Read on every call, so a change to ServerProperties.EnableStepLogging applies to caching
        /// and writing at once, though the flushing thread only starts from Start.
        /// </summary>
        public bool LogStep()
        {
            bool result = false;

            if (ServerProperties != null && ServerProperties.EnableStepLogging)
                result = true;

            return result;
        }

        private void FlushTaskStepCache()
        {
            lock (m_TaskStepCache)
            {
                if (m_TaskStepCache.Count == 0)
                    return;

                try
                {
                    // The copy is what goes to AddStepEvents, and the cache is cleared only after
                    // that call returns, so a failed write keeps the steps for the next flush.
                    // When step logging is off, they are cleared unwritten.
                    List<InstanceConstruct> copy = new List<InstanceConstruct>(m_TaskStepCache);

                    if (LogStep())
                        DataManager.AddStepEvents(copy);

                    m_TaskStepCache.Clear();
                }
                catch (Exception)
                { }
            }
        }

        private void CacheFlushThread()
        {
            // Flushes first and then waits 30 seconds in one-second steps, so Stop ends the loop
            // within about a second.
            int nSeconds = 30;

            while (!m_Terminated)
            {
                FlushTaskStepCache();

                for (int i = 0; i < nSeconds; i++)
                {
                    if (m_Terminated)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Waits in one-hour cycles, checking for Stop each second, and does no other work.
        /// </summary>
        private void LogTrimmingThread()
        {
            int nSeconds = 3600;

            while (!m_Terminated)
            {
                for (int i = 0; i < nSeconds; i++)
                {
                    if (m_Terminated)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
            }
        }
    }

}
