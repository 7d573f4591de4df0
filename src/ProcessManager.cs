using BelveNex.BPAServer.DataManager.v11;
using BelveNex.Constructs.v11;
#region using directives

using System;
using System.Collections;
using System.Collections.Generic;

#endregion using directives

namespace BelveNex.BPAServer.Execution
{
    /// ProcessManager object manages the process instances running in BPA server.
    public class ProcessManager
    {
        private Dictionary<string, RunningProcessInstance> m_RunningProcessInstances = null;

        private Dictionary<string, Dictionary<string, InstanceConstruct>> m_AgentInstances = null;

        // list of process instances that are new and need to be started.
        // the idea is that once you get in this list, you stay in this list until someone
        // retrieves this list and processes it.
        // this list is retrieved by the BPAS_EXEC.exe for processing
        private List<RunningProcessInstance> m_ProcessInstancesToStart;

        // list of process instances that need to be stopped
        // this list is retrieved by the BPAS_EXEC.exe for processing
        private List<RunningProcessInstance> m_ProcessInstancesToStop;

        // list of process instances that need to be paused
        // this list is retrieved by the BPAS_EXEC.exe for processing
        private List<RunningProcessInstance> m_ProcessInstancesToPause;

        // list of process instances that need to be resumed
        // this list is retrieved by the BPAS_EXEC.exe for processing
        private List<RunningProcessInstance> m_ProcessInstancesToResume;

        // store BPA server datamanager here
        public IBPAServerDataManager DataManager = null;

        public string EventLogSourceName = string.Empty;

        // records
        private long m_LifetimeProcessInstanceCount = 0;
        private int m_PeakProcessInstanceCount = 0;

        #region Public Types

        public delegate void InstanceStateChangedEvent(RunningProcessInstance Instance, ProcessInstanceState OldState, ProcessInstanceState NewState);
        public delegate void RunningInstanceCompletedEvent(RunningProcessInstance Instance, AutomationObjectRunResult ObjectRunResult);
        public delegate bool SendStartProcessRequestEvent(RunningProcessInstance Instance);
        public delegate void SendStopProcessRequestEvent(RunningProcessInstance Instance);
        public delegate void SendPauseProcessRequestEvent(RunningProcessInstance Instance);
        public delegate void SendResumeProcessRequestEvent(RunningProcessInstance Instance);

        // event that gets raised when a process instance is completed
        public event RunningInstanceCompletedEvent OnRunningInstanceCompleted;

        public event InstanceStateChangedEvent OnInstanceStateChanged;

        public event SendStartProcessRequestEvent OnSendStartProcessRequest;

        public event SendStopProcessRequestEvent OnSendStopProcessRequest;

        public event SendPauseProcessRequestEvent OnSendPauseProcessRequest;

        public event SendResumeProcessRequestEvent OnSendResumeProcessRequest;

        #endregion Public Types

        #region Public Properties

        public long LifetimeProcessInstanceCount
        {
            get { return m_LifetimeProcessInstanceCount; }
        }

        public Int32 PeakProcessInstanceCount
        {
            get { return m_PeakProcessInstanceCount; }
        }

        public Int32 ProcessInstanceCount
        {
            get
            {
                int Value = 0;
                lock (m_RunningProcessInstances)
                {
                    Value = m_RunningProcessInstances.Count;
                }

                return Value;
            }
        }

        #endregion Public Properties

        #region Public Methods

        // constructor
        public ProcessManager()
        {
            // instantiate new stuff
            m_RunningProcessInstances = new Dictionary<string, RunningProcessInstance>();
            m_AgentInstances = new Dictionary<string, Dictionary<string, InstanceConstruct>>();
            m_ProcessInstancesToStart = new List<RunningProcessInstance>();
            m_ProcessInstancesToStop = new List<RunningProcessInstance>();
            m_ProcessInstancesToPause = new List<RunningProcessInstance>();
            m_ProcessInstancesToResume = new List<RunningProcessInstance>();
        }

        /// <summary>
        /// Registers the run, queues it for start and raises OnSendStartProcessRequest. The
        /// instance ID must be new, because Dictionary.Add throws on a duplicate and nothing is
        /// then queued.
        /// </summary>
        public string StartProcess(string ProcessInstanceID, ProcessConstruct Process, AgentConstruct Agent, AgentPropertiesConstruct AgentProperties, string DestinationConnectionID, string SenderConnectionID, VariableListDataConstruct VariableData, bool ManualRun)
        {
            // instantiate a new running process instance
            RunningProcessInstance newInstance = new RunningProcessInstance();

            // fill in instance's properties
            newInstance.InstanceID = ProcessInstanceID;
            newInstance.Agent = Agent;
            newInstance.AgentProperties = AgentProperties;
            newInstance.VariableData = VariableData;
            newInstance.SenderConnectionID = SenderConnectionID;
            newInstance.DestinationConnectionID = DestinationConnectionID;
            newInstance.ManualRun = ManualRun;
            newInstance.Process = Process;

            // add instance to dictionary of running process instances
            lock (m_RunningProcessInstances)
            {
                // Adding to the running dictionary before queueing means every queued instance can
                // also be found by ID.
                m_RunningProcessInstances.Add(newInstance.InstanceID, newInstance);

                // increment the lifetime instance count
                m_LifetimeProcessInstanceCount++;

                // count the instances
                int InstanceCount = m_RunningProcessInstances.Count;

                // update the peak count if necessary
                if (InstanceCount > m_PeakProcessInstanceCount)
                    m_PeakProcessInstanceCount = InstanceCount;
            }

            // add new instance to list of process instances to start
            lock (m_ProcessInstancesToStart)
            {
                m_ProcessInstancesToStart.Add(newInstance);
            }

            // raise event telling BPA server to send our new instance a message
            if (OnSendStartProcessRequest != null)
                OnSendStartProcessRequest(newInstance);

            return newInstance.InstanceID;
        }

        /// <summary>
        /// An unknown ID is ignored. A repeated stop queues the instance only once, but the handler
        /// is raised each time.
        /// </summary>
        public void StopProcess(string ProcessInstanceID)
        {
            RunningProcessInstance Instance = null;
            lock (m_RunningProcessInstances)
            {
                if (m_RunningProcessInstances.ContainsKey(ProcessInstanceID))
                    Instance = m_RunningProcessInstances[ProcessInstanceID];
            }

            if (Instance != null)
            {
                // add instance to the list of process instances to stop
                lock (m_ProcessInstancesToStop)
                {
                    // Contains compares references, so each instance object appears in the queue
                    // at most once until it is drained.
                    if (!m_ProcessInstancesToStop.Contains(Instance))
                        m_ProcessInstancesToStop.Add(Instance);
                }

                // raise event telling BPA server to send our new instance a message
                if (OnSendStopProcessRequest != null)
                    OnSendStopProcessRequest(Instance);
            }
        }

        public void PauseProcess(string ProcessInstanceID)
        {
            RunningProcessInstance Instance = null;
            lock (m_RunningProcessInstances)
            {
                if (m_RunningProcessInstances.ContainsKey(ProcessInstanceID))
                    Instance = m_RunningProcessInstances[ProcessInstanceID];
            }

            if (Instance != null)
            {
                // add instance to the list of process instances to pause
                lock (m_ProcessInstancesToPause)
                {
                    if (!m_ProcessInstancesToPause.Contains(Instance))
                        m_ProcessInstancesToPause.Add(Instance);
                }

                if (OnSendPauseProcessRequest != null)
                    OnSendPauseProcessRequest(Instance);
            }
        }

        public void ResumeProcess(string ProcessInstanceID)
        {
            RunningProcessInstance Instance = null;
            lock (m_RunningProcessInstances)
            {
                if (m_RunningProcessInstances.ContainsKey(ProcessInstanceID))
                    Instance = m_RunningProcessInstances[ProcessInstanceID];
            }

            if (Instance != null)
            {
                // add instance to the list of process instances to resume
                lock (m_ProcessInstancesToResume)
                {
                    if (!m_ProcessInstancesToResume.Contains(Instance))
                        m_ProcessInstancesToResume.Add(Instance);
                }

                if (OnSendResumeProcessRequest != null)
                    OnSendResumeProcessRequest(Instance);
            }
        }

        /// <summary>
        /// Maps the agent's reply to a start request into a run outcome. Only OK leaves the
        /// instance running; TaskEmpty yields false without completing it; every other reply,
        /// including unlisted ones, completes the instance at once with COMPLETED and the matching
        /// resource text.
        /// </summary>
        public bool StartProcessRequestReply(string InstanceID, RunTaskRequestResult_t Result)
        {
            // process bpa service's reply
            string Text = string.Empty;
            bool Success = true;
            // COMPLETED is the default so that every failure case below ends the run through
            // ProcessCompleted, carrying only its text.
            RunTaskResult_t ProcessResult = RunTaskResult_t.COMPLETED;
            switch (Result)
            {
                // TaskEmpty is mapped to OK so that no completion is raised, but the caller still
                // gets false back.
                case RunTaskRequestResult_t.TaskEmpty:
                    ProcessResult = RunTaskResult_t.OK;
                    Success = false;
                    break;

                case RunTaskRequestResult_t.CannotVerifyProcessID:
                    Text = ResourceStrings.ProcessManagerStrings.RunTaskRequestResult_CannotVerifyProcessID;
                    break;

                case RunTaskRequestResult_t.CantLogOn:
                    Text = ResourceStrings.ProcessManagerStrings.RunTaskRequestResult_CantLogOn;
                    break;

                case RunTaskRequestResult_t.CantUnlock:
                    Text = ResourceStrings.ProcessManagerStrings.RunTaskRequestResult_CantUnlock;
                    break;

                case RunTaskRequestResult_t.NoAMEM:
                    Text = ResourceStrings.ProcessManagerStrings.RunTaskRequestResult_NoAMEM;
                    break;

                case RunTaskRequestResult_t.OK:
                    ProcessResult = RunTaskResult_t.OK;
                    break;

                case RunTaskRequestResult_t.PriorityAborted:
                    Text = ResourceStrings.ProcessManagerStrings.RunTaskRequestResult_PriorityAborted;
                    break;

                case RunTaskRequestResult_t.TaskFileNotFound:
                    Text = ResourceStrings.ProcessManagerStrings.RunTaskRequestResult_TaskFileNotFound;
                    break;

                case RunTaskRequestResult_t.WorkstationLocked:
                    Text = ResourceStrings.ProcessManagerStrings.RunTaskRequestResult_WorkstationLocked;
                    break;

                case RunTaskRequestResult_t.WorkstationLoggedOff:
                    Text = ResourceStrings.ProcessManagerStrings.RunTaskRequestResult_WorkstationLoggedOff;
                    break;

                default:
                    Text = ResourceStrings.ProcessManagerStrings.RunTaskRequestResult_Unknown;
                    break;
            }

            // add instance to our list of agent instances
            InstanceConstruct Instance = null;
            RunningProcessInstance RunningInstance = null;
            lock (m_RunningProcessInstances)
            {
                if (m_RunningProcessInstances.ContainsKey(InstanceID))
                    RunningInstance = m_RunningProcessInstances[InstanceID];
            }

            // A reply for an instance that is no longer in the running dictionary is not
            // registered per agent, but a non-OK result still reaches ProcessCompleted.
            if (RunningInstance != null)
            {
                Instance = new InstanceConstruct();

                Instance.AgentID = RunningInstance.Agent.ID;
                Instance.AgentName = RunningInstance.Agent.Name;
                Instance.AgentPath = RunningInstance.Agent.Path;
                Instance.ConstructID = RunningInstance.Process.ID;
                Instance.ConstructName = RunningInstance.Process.Name;
                Instance.ConstructPath = RunningInstance.Process.Path;
                Instance.ConstructType = RunningInstance.Process.Type;
                Instance.InstanceID = RunningInstance.InstanceID;
                // ID and InstanceID both hold the running instance ID, so the per-agent dictionary
                // is keyed by the same ID that ProcessCompleted removes by.
                Instance.ID = RunningInstance.InstanceID;

                // retrieve the agent instances dictionary
                Dictionary<string, InstanceConstruct> AgentInstancesDictionary = null;
                lock (m_AgentInstances)
                {
                    // if this is the first time this agent is referenced
                    if (!m_AgentInstances.ContainsKey(Instance.AgentID))
                    {
                        // instantiate the dictionary
                        AgentInstancesDictionary = new Dictionary<string, InstanceConstruct>();

                        // add the dictionary to our stored list
                        m_AgentInstances.Add(Instance.AgentID, AgentInstancesDictionary);
                    }
                }

                // The lookup runs as a second locked step after the add, so it also picks up a
                // dictionary that another caller created for the same agent.
                lock (m_AgentInstances)
                {
                    AgentInstancesDictionary = m_AgentInstances[Instance.AgentID];
                }

                // add the instance to the list of this agent's instances
                lock (AgentInstancesDictionary)
                {
                    // Dictionary.Add throws on a duplicate key, so a second start reply for the
                    // same instance raises here before ProcessCompleted is reached.
                    AgentInstancesDictionary.Add(Instance.ID, Instance);
                }
            }

            // Completion comes after agent registration, so ProcessCompleted finds the agent entry
            // it expects to remove.
            if (ProcessResult != RunTaskResult_t.OK)
                ProcessCompleted(InstanceID, ProcessResult, Text, null, string.Empty);

            return Success;
        }

        /// <summary>
        /// Removes the instance from both the running and per-agent dictionaries, builds the run
        /// result, raises OnRunningInstanceCompleted and cleans up the instance. An unknown
        /// InstanceID still produces a result, but no event is raised.
        /// </summary>
        public void ProcessCompleted(string InstanceID, RunTaskResult_t Result, string ErrorText, VariableListDataConstruct VariableData, string Output)
        {
            string ErrorString = string.Empty;
            if (!string.IsNullOrEmpty(ErrorText))
                ErrorString = ErrorText;


            // remove running process instance from our dictionary
            RunningProcessInstance TheInstance = null;
            if (m_RunningProcessInstances != null)
            {
                lock (m_RunningProcessInstances)
                {
                    if (m_RunningProcessInstances.ContainsKey(InstanceID))
                    {
                        TheInstance = m_RunningProcessInstances[InstanceID];
                        m_RunningProcessInstances.Remove(InstanceID);
                    }
                }
            }

            if (TheInstance != null)
            {
                // remove instance from the list of instances running for the
                // agent
                InstanceConstruct TheInstance2 = null;
                Dictionary<string, InstanceConstruct> AgentInstances = null;
                lock (m_AgentInstances)
                {
                    // The agent has no entry when no start reply was registered for it, e.g. a
                    // run stopped before its agent replied.
                    if (m_AgentInstances.ContainsKey(TheInstance.Agent.ID))
                        AgentInstances = m_AgentInstances[TheInstance.Agent.ID];
                }

                if (AgentInstances != null)
                {
                    lock (AgentInstances)
                    {
                        if (AgentInstances.ContainsKey(InstanceID))
                        {
                            TheInstance2 = AgentInstances[InstanceID];
                            AgentInstances.Remove(InstanceID);
                        }
                    }
                }
            }


            // Setup the result for this process

            AutomationObjectRunResultType RunResultType;
            // For Aborted, Stopped and unknown results, the resource text replaces any ErrorText
            // that the caller passed in.
            switch (Result)
            {
                case RunTaskResult_t.ABORTED:
                    RunResultType = AutomationObjectRunResultType.Aborted;
                    ErrorString = ResourceStrings.ProcessManagerStrings.RunTaskResult_Aborted;
                    break;

                case RunTaskResult_t.COMPLETED:
                    RunResultType = AutomationObjectRunResultType.Completed;
                    break;

                case RunTaskResult_t.STOPPED:
                    RunResultType = AutomationObjectRunResultType.Stopped;
                    ErrorString = ResourceStrings.ProcessManagerStrings.RunTaskResult_Stopped;
                    break;

                // OK maps to Running, so a result that is not final can still reach this path and
                // remove the instance.
                case RunTaskResult_t.OK:
                    RunResultType = AutomationObjectRunResultType.Running;
                    break;

                default:
                    RunResultType = AutomationObjectRunResultType.Unknown;
                    ErrorString = ResourceStrings.ProcessManagerStrings.RunTaskResult_Unknown;
                    break;
            }

            VariableListDataConstruct ResultVariables = VariableData;
            // The variables stored on the instance take precedence over VariableData passed in;
            // the argument is used only when the instance is not found.
            if (TheInstance != null)
                ResultVariables = TheInstance.VariableData;

            AutomationObjectRunResult TheObjectRunResult = new AutomationObjectRunResult(InstanceID, RunResultType, Output, ResultVariables);
            if (!string.IsNullOrEmpty(ErrorString))
                TheObjectRunResult.Text = ErrorString;

            // raise event for running process instance completed
            if (OnRunningInstanceCompleted != null && TheInstance != null)
                OnRunningInstanceCompleted(TheInstance, TheObjectRunResult);

            // destroy object
            if (TheInstance != null)
            {
                // CleanUp runs after the event handlers, so handlers still see a live instance.
                TheInstance.CleanUp();
            }
        }

        // get the list of running instances for a particular agent
        public List<InstanceConstruct> GetAgentInstances(string AgentID)
        {
            List<InstanceConstruct> Instances = new List<InstanceConstruct>();
            // A null AgentID returns an empty list, because the dictionary lookup would throw on a
            // null key.
            if (AgentID == null) return Instances;

            Dictionary<string, InstanceConstruct> AgentInstancesDictionary = null;
            lock (m_AgentInstances)
            {
                if (m_AgentInstances.ContainsKey(AgentID))
                    AgentInstancesDictionary = m_AgentInstances[AgentID];
            }

            if (AgentInstancesDictionary != null)
            {
                lock (AgentInstancesDictionary)
                {
                    // The values are copied under the lock, so callers can enumerate the result
                    // while instances complete.
                    foreach (InstanceConstruct Instance in AgentInstancesDictionary.Values)
                        Instances.Add(Instance);
                }
            }

            return Instances;
        }

        // get an array list of all the running process instances
        public ArrayList GetRunningProcessInstances()
        {
            ArrayList RunningInstances = new ArrayList();

            // select the instances that have the state 'running'
            lock (m_RunningProcessInstances)
            {
                foreach (RunningProcessInstance Instance in m_RunningProcessInstances.Values)
                    if (Instance.InstanceState == ProcessInstanceState.Running)
                        RunningInstances.Add(Instance);
            }

            return RunningInstances;
        }

        // get the list of process instances that need to be started
        public List<RunningProcessInstance> GetProcessesToStart()
        {
            List<RunningProcessInstance> ProcessesToStart = new List<RunningProcessInstance>();
            lock (m_ProcessInstancesToStart)
            {
                foreach (RunningProcessInstance Instance in m_ProcessInstancesToStart)
                    ProcessesToStart.Add(Instance);
                m_ProcessInstancesToStart.Clear();
            }

            return ProcessesToStart;
        }

        // get the list of process instances to stop
        public List<RunningProcessInstance> GetProcessesToStop()
        {
            List<RunningProcessInstance> ProcessesToStop = new List<RunningProcessInstance>();
            lock (m_ProcessInstancesToStop)
            {
                foreach (RunningProcessInstance Instance in m_ProcessInstancesToStop)
                    ProcessesToStop.Add(Instance);
                m_ProcessInstancesToStop.Clear();
            }

            return ProcessesToStop;
        }

        // get the list of process instances to pause
        public List<RunningProcessInstance> GetProcessesToPause()
        {
            List<RunningProcessInstance> ProcessesToPause = new List<RunningProcessInstance>();
            lock (m_ProcessInstancesToPause)
            {
                foreach (RunningProcessInstance Instance in m_ProcessInstancesToPause)
                    ProcessesToPause.Add(Instance);

                m_ProcessInstancesToPause.Clear();
            }

            return ProcessesToPause;
        }

        // get the list of process instances to resume
        public List<RunningProcessInstance> GetProcessesToResume()
        {
            List<RunningProcessInstance> ProcessesToResume = new List<RunningProcessInstance>();
            lock (m_ProcessInstancesToResume)
            {
                foreach (RunningProcessInstance Instance in m_ProcessInstancesToResume)
                    ProcessesToResume.Add(Instance);

                m_ProcessInstancesToResume.Clear();
            }

            return ProcessesToResume;
        }

        #endregion Public Methods
    }
}
