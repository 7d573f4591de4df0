/*
 * Screens workflow start requests, holds back runs that exceed load or concurrency limits, creates
 * and executes the running instances, and routes their events and item results. A request enters
 * through StartWorkflowFromGUI or StartWorkflowByTrigger and passes the checks in
 * StartWorkflowPart1. It is then put as a BeginWorkflowNotification on a start collection that a
 * background loop drains into ProcessStartWorkflowMessage. That method parks the request in the
 * priority queue or the load queue, or hands it to StartWorkflowPart2, which wires the instance's
 * events before StartWorkflowPart3 registers and executes it. When an instance ends, the ended
 * handler unregisters it, retries it or reports to a parent item, then re-examines both queues so
 * held requests can start. The running-instance dictionary, both queues and the pending item
 * results are shared across threads, each guarded by locking the collection itself, and Start must
 * be called after construction for the start loop to run.
 */
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.BPAServer.Execution.ResourceStrings;
using BelveNex.Constructs.v11;
using BelveNex.Licensing;
using BelveNex.Triggers.Stock.Binders.Schedule;
using BelveNex.Triggers.Stock.Runtime.Instances;
using BelveNex.Utilities.Database;
using BelveNex.Utilities.v11;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace BelveNex.BPAServer.Execution
{
	public class WorkflowManager
	{
		/// <summary>
		/// Milliseconds per minute; turns the priority wait time-out, given in minutes, into a
		/// timer interval.
		/// </summary>
		private const Int32 ONE_MINUTE = 60000;

		#region events

		/// <summary>
		/// Outward events re-raise what each running instance reports, after this manager's own
		/// handling; the instance-level events pass the workflow's name as WorkflowItemName.
		/// </summary>
		public delegate void OnWorkflowInstanceStartedEvent(RunningWorkFlowInstance WorkflowInstance, string WorkflowItemName);
		public event OnWorkflowInstanceStartedEvent OnWorkflowInstanceStarted        = null;

		public delegate void OnWorkflowInstanceEndedEvent(RunningWorkFlowInstance WorkflowInstance, string WorkflowItemName, AutomationObjectRunResult WorkFlowRunResult);
		public event OnWorkflowInstanceEndedEvent OnWorkflowInstanceEnded            = null;

		public delegate void OnWorkflowInstancePausedEvent(RunningWorkFlowInstance WorkflowInstance, string WorkflowItemName);
		public event OnWorkflowInstancePausedEvent OnWorkflowInstancePaused          = null;

		public delegate void OnWorkflowInstanceResumedEvent(RunningWorkFlowInstance WorkflowInstance, string WorkflowItemName);
		public event OnWorkflowInstanceResumedEvent OnWorkflowInstanceResumed        = null;

		/// <summary>
		/// Raised after the ended handler has pushed the finished item's construct parameters back
		/// into its workflow instance.
		/// </summary>
		public delegate void OnWorkflowItemInstanceEndedEvent(RunningWorkFlowInstance WorkflowInstance, 
																RunningWorkFlowItemInstance WorkflowItemInstance,
																int ErrorCode,
																string ErrorText);
		public event OnWorkflowItemInstanceEndedEvent OnWorkflowItemInstanceEnded    = null;

		/// <summary>
		/// Raised only for stopped items that are not workflows; stopping a workflow item is
		/// handled here by stopping that workflow's running instances instead.
		/// </summary>
		public delegate void OnWorkflowItemInstanceStoppedEvent(RunningWorkFlowItemInstance WorkflowItemInstance,
																string AgentID,
																string WorkflowID);
		public event OnWorkflowItemInstanceStoppedEvent OnWorkflowItemInstanceStopped = null;

		/// <summary>
		/// Like the stopped event, raised only for non-workflow items; a paused workflow item
		/// pauses that workflow's running instances here.
		/// </summary>
		public delegate void OnWorkflowItemInstancePausedEvent(RunningWorkFlowItemInstance WorkflowItemInstance,
																string AgentID,
																string WorkflowID);
		public event OnWorkflowItemInstancePausedEvent OnWorkflowItemInstancePaused   = null;

		/// <summary>
		/// Raised only for non-workflow items; a resumed workflow item resumes that workflow's
		/// running instances here.
		/// </summary>
		public delegate void OnWorkflowItemInstanceResumedEvent(RunningWorkFlowItemInstance WorkflowItemInstance,
																string AgentID,
																string WorkflowID);
		public event OnWorkflowItemInstanceResumedEvent OnWorkflowItemInstanceResumed = null;

		/// <summary>
		/// Raised after the item's construct, agent and agent properties are loaded and, when the
		/// item registers itself, after its result slot exists; the host's return value becomes the
		/// item-started handler's result.
		/// </summary>
		public event OnWorkflowItemInstanceStartedEvent OnWorkflowItemInstanceStarted = null;

		public event OnWorkflowItemInstanceStatusChangedEvent OnWorkflowItemInstanceStatusChanged = null;

		/// <summary>
		/// The events from here down are queries the host answers. The private WorkflowInstance_
		/// wrappers call most of them and, with no handler attached, fall back to a default: null,
		/// false, an empty string or list, or Int32.MinValue for utilization.
		/// </summary>
		public event OnGetTriggerConstructEvent OnGetTriggerConstruct                 = null;

		public event OnGetServerPropertiesConstructEvent OnGetServerPropertiesConstruct = null;

		public event OnMapAgentGroupIDToAgentIDsEvent OnMapAgentGroupIDToAgentIDs     = null;

		public event OnGetAgentSessionIDEvent OnGetAgentSessionID                     = null;

		public event OnIsAgentOnlineEvent OnIsAgentOnline                             = null;

		public event OnIsAgentEnabledEvent OnIsAgentEnabled                           = null;

		public event OnIsAgentSystemDefinedEvent OnIsAgentSystemDefined               = null;

		public event OnGetAgentUtilizationEvent OnGetAgentUtilization                 = null;
		
		public event OnIsTriggerTypeLicensedEvent OnIsTriggerTypeLicensed             = null;

		/// <summary>
		/// Asked by the item-started handler for an item's agent properties when the item has none
		/// cached.
		/// </summary>
		public delegate AgentPropertiesConstruct OnGetAgentPropertiesConstructEvent(string AgentID);
		public event OnGetAgentPropertiesConstructEvent OnGetAgentPropertiesConstruct = null;

		/// <summary>
		/// The host decides whether a construct meets the server's staging; with no handler the
		/// wrappers answer false, which blocks every non-editor start that reaches the server
		/// staging check in StartWorkflowPart1.
		/// </summary>
		public delegate bool OnDoesConstructMeetServerStagingEvent(AutomationConstruct Construct, ServerPropertiesConstruct ServerProperties);
		public event OnDoesConstructMeetServerStagingEvent OnDoesConstructMeetServerStaging = null;
		
		/// <summary>
		/// Checked only for triggered starts that name a triggering agent; a false answer,
		/// including the default with no handler, logs the trigger as blocked.
		/// </summary>
		public delegate bool OnDoesConstructMeetAgentStagingEvent(AutomationConstruct Construct, String AgentID);
		public event OnDoesConstructMeetAgentStagingEvent OnDoesConstructMeetAgentStaging = null;

		/// <summary>
		/// Supplies the effective workflow properties for a workflow on a server;
		/// StartWorkflowPart1 reads ConcurrencyType and PriorityAction from the answer, so the
		/// answer must not be null there.
		/// </summary>
		public delegate WorkflowPropertiesConstruct OnGetCompositeWorkflowPropertiesEvent(string WorkflowID,
																						string ServerID, 
																						WorkflowPropertiesConstruct Prototype);
		public event OnGetCompositeWorkflowPropertiesEvent OnGetCompositeWorkflowProperties = null;

		/// <summary>
		/// Effective item properties; PropertiesManager and running instances reach this through
		/// WorkflowInstance_OnGetCompositeWorkflowItemProperties, always with the same fixed server
		/// ID and no prototype.
		/// </summary>
		public delegate WorkflowItemPropertiesConstruct OnGetCompositeWorkflowItemPropertiesEvent(string WorkflowItemID,
																						string WorkflowID, 
																						string ServerID, 
																						WorkflowItemPropertiesConstruct Prototype);
		public event OnGetCompositeWorkflowItemPropertiesEvent OnGetCompositeWorkflowItemProperties = null;

		/// <summary>
		/// Returns the exclusion periods that apply to a construct; StartWorkflowPart1 asks for the
		/// workflow's own with Trim set, and a null answer means no workflow exclusions are tested.
		/// </summary>
		public delegate List<ExclusionPeriod> OnGetCompositeExclusionsEvent(String ConstructID, String WorkflowID, String ServerID, Boolean Trim, ConstructType SourceType);
		public event OnGetCompositeExclusionsEvent OnGetCompositeExclusions = null;

		#endregion


		#region class members
		protected LoggingManager m_LoggingManager = null;
		private IBPAServerDataManager m_DataManager = null;
		/// <summary>
		/// Shared with every instance built in StartWorkflowPart1 and used for standalone
		/// expression evaluation; started in the constructor and stopped in Stop.
		/// </summary>
		private VariableEngineManager m_VariableEngineManager = null;

		/// <summary>
		/// Instances registered by StartWorkflowPart3 and not yet removed by the ended handler,
		/// keyed by instance ID; the dictionary itself is the lock for every access. Key lookups
		/// are case-sensitive, while StopWorkFlowInstance and the embedded-item handlers compare
		/// IDs ignoring case.
		/// </summary>
		private Dictionary<string, RunningWorkFlowInstance> m_RunningWorkflowInstances = new Dictionary<string, RunningWorkFlowInstance>();

		/// <summary>
		/// Result slot for one started item instance: links the item instance ID to its owning
		/// workflow instance so a posted result can be handed to that instance.
		/// </summary>
		private class WorkflowItemFinishedNotification
		{
			/// <summary>
			/// Owning workflow instance ID; ProcessPendingMessage looks the instance up by it and
			/// drops the result if it is gone.
			/// </summary>
			private string m_RunningWorkFlowInstanceID;
			/// <summary>
			/// Matched against AutomationObjectRunResult.InstanceID when a result is posted.
			/// </summary>
			private string m_RunningWorkFlowItemInstanceID;
			private AutomationObjectRunResult m_Result = null;
			/// <summary>
			/// Starts true; cleared when PostAutomationObjectResult attaches a result in the
			/// list-based and blocking-collection modes.
			/// </summary>
			private Boolean m_Pending = true;
			/// <summary>
			/// Set to the item's running construct ID when the slot is registered.
			/// </summary>
			private string m_TriggerID = string.Empty;

			public Boolean Pending
			{
				get { return m_Pending; }
				set { m_Pending = value; }
			}

			public string RunningWorkFlowItemInstanceID
			{
				get { return m_RunningWorkFlowItemInstanceID; }
				set { m_RunningWorkFlowItemInstanceID = value; }
			}

			public string RunningWorkFlowInstanceID
			{
				get { return m_RunningWorkFlowInstanceID; }
				set { m_RunningWorkFlowInstanceID = value; }
			}

			public AutomationObjectRunResult Result
			{
				get { return m_Result; }
				set { m_Result = value; }
			}
			/// <summary>
			/// A fresh GUID per notification, separate from the item instance ID used for matching.
			/// </summary>
			private string p_MessageID = System.Guid.NewGuid().ToString();
			public string MessageID
			{
				get
				{
					return p_MessageID;
				}
			}
			public string TriggerID
			{
				get { return m_TriggerID; }
				set { m_TriggerID = value; }
			}

			#region public functions
			public WorkflowItemFinishedNotification(string pRunningWorkFlowInstanceID, string pRunningWorkFlowItemInstanceID)
			{
				m_RunningWorkFlowInstanceID = pRunningWorkFlowInstanceID;
				m_RunningWorkFlowItemInstanceID = pRunningWorkFlowItemInstanceID;
			}

			/// <summary>
			/// Drops every reference once the result has been delivered; the object is not used
			/// afterwards.
			/// </summary>
			public void CleanUp()
			{
				p_MessageID = null;
				m_Result = null;
				m_RunningWorkFlowInstanceID = null;
				m_RunningWorkFlowItemInstanceID = null;
				m_TriggerID = null;
			}
			#endregion
		}

		/// <summary>
		/// One start request as it travels from StartWorkflowPart1 through the start collection
		/// and, possibly, the priority or load queue to StartWorkflowPart2. Its running instance is
		/// built before it is queued, so a queued request already has the instance ID that
		/// StopWorkFlowInstance matches.
		/// </summary>
		protected class BeginWorkflowNotification
		{
			private string m_PreferredInstanceID;
			private WorkFlowConstruct m_WorkFlow;
			private WorkflowPropertiesConstruct m_WorkFlowProperties;
			private string m_ReportingConnectionID;
			private string m_TriggerID;
			private string m_AgentID;
			private string m_WorkflowTriggerID;
			private string m_TransactionID;
			/// <summary>
			/// Set only for sub-workflow runs; its presence lets ProcessStartWorkflowMessage start
			/// the request without consulting either queue.
			/// </summary>
			private EmbeddedWorkflowParameters m_EmbeddedWorkflowParameters;

			private Dictionary<string, string> m_TriggerParameters;
			private Dictionary<string, List<WorkflowBreakpoint>> m_Breakpoints;
			private List<RunningWorkflowItemInstanceInfo> m_StartingItems;

			/// <summary>
			/// Set in StartWorkflowPart1 and cleared by StartWorkflowPart2 when it takes the
			/// instance over.
			/// </summary>
			private RunningWorkFlowInstance m_RunningWorkflowInstance;

			public string PreferredInstanceID
			{
				get { return m_PreferredInstanceID; }
				set { m_PreferredInstanceID = value; }
			}

			public WorkFlowConstruct WorkFlow
			{
				get { return m_WorkFlow; }
				set { m_WorkFlow = value; }
			}

			public WorkflowPropertiesConstruct WorkFlowProperties
			{
				get { return m_WorkFlowProperties; }
				set { m_WorkFlowProperties = value; }
			}

			public string ReportingConnectionID
			{
				get { return m_ReportingConnectionID; }
				set { m_ReportingConnectionID = value; }
			}

			public string TriggerID
			{
				get { return m_TriggerID; }
				set { m_TriggerID = value; }
			}

			public string WorkflowTriggerID
			{
				get { return m_WorkflowTriggerID; }
				set { m_WorkflowTriggerID = value; }
			}

			public string TransactionID
			{
				get { return m_TransactionID; }
				set { m_TransactionID = value; }
			}

			public Dictionary<string, string> TriggerParameters
			{
				get { return m_TriggerParameters; }
				set { m_TriggerParameters = value; }
			}

			public string AgentID
			{
				get { return m_AgentID; }
				set { m_AgentID = value; }
			}

			public EmbeddedWorkflowParameters EmbeddedWorkflowParameters
			{
				get { return m_EmbeddedWorkflowParameters; }
				set { m_EmbeddedWorkflowParameters = value; }
			}

			public Dictionary<string, List<WorkflowBreakpoint>> Breakpoints
			{
				get { return m_Breakpoints; }
				set { m_Breakpoints = value; }
			}

			public List<RunningWorkflowItemInstanceInfo> StartingItems
			{
				get { return m_StartingItems; }
				set { m_StartingItems = value; }
			}

			public RunningWorkFlowInstance RunningWorkflowInstance
			{
				get { return m_RunningWorkflowInstance; }
				set { m_RunningWorkflowInstance = value; }
			}
			#region public functions
			/// <summary>
			/// Called by StartWorkflowPart2 once StartWorkflowPart3 has returned.
			/// </summary>
			public void CleanUp()
			{
				m_PreferredInstanceID = null;
				m_WorkFlow = null;
				m_WorkFlowProperties = null;
				m_ReportingConnectionID = null;
				m_TriggerID = null;
				m_AgentID = null;
				m_WorkflowTriggerID = null;

				if (m_TriggerParameters != null)
				{
					m_TriggerParameters = null;
				}
				if (m_Breakpoints != null)
				{
					m_Breakpoints = null;
				}
				if (m_StartingItems != null)
				{
					m_StartingItems = null;
				}
			}
			#endregion
		}

		/// <summary>
		/// Load queue: requests held because the server-wide cap is reached, started oldest first
		/// by ExamineWorkflowQueue. The list is its own lock.
		/// </summary>
		private List<BeginWorkflowNotification> m_QueuedWorkflowMessages = new List<BeginWorkflowNotification>();

		/// <summary>
		/// Requests held because the workflow's own concurrency limit is full; re-sorted on each
		/// add so hold-and-stop entries come first.
		/// </summary>
		protected List<PriorityQueueWorkflow> m_PriorityQueuedWorkflowMessages = new List<PriorityQueueWorkflow>();
		/// <summary>
		/// Pairs a held request with the one-shot timer that ends its wait; entries without a timer
		/// wait only for EvaluateWorkflowPriorityQueue.
		/// </summary>
		protected class PriorityQueueWorkflow
		{
			private BeginWorkflowNotification m_workflowNotification = null;
			private System.Timers.Timer m_timer = null;

			public BeginWorkflowNotification WorkflowNotification
			{
				get { return m_workflowNotification; }
				set { m_workflowNotification = value; }
			}
			public System.Timers.Timer Timer
			{
				get { return m_timer; }
				set { m_timer = value; }
			}

			/// <summary>
			/// Comparer for List.Sort. A hold-and-stop entry sorts before any other entry; two
			/// entries of the same kind compare equal.
			/// </summary>
			public static int CompareQueuePriorityActions(PriorityQueueWorkflow x, PriorityQueueWorkflow y)
			{
				if (PriorityAction.HoldAndStopRunningInstancesThenStart == x.WorkflowNotification.WorkFlowProperties.PriorityAction)
				{
					if (PriorityAction.HoldAndStopRunningInstancesThenStart == y.WorkflowNotification.WorkFlowProperties.PriorityAction)
						return 0;
					return -1;
				}

				if (PriorityAction.HoldAndStopRunningInstancesThenStart == y.WorkflowNotification.WorkFlowProperties.PriorityAction)
					return 1;

				return 0;
			}
		}

		/// <summary>
		/// Fixed mode switches read by the constructor, Start and the queueing methods. As set here
		/// the start loop consumes a BlockingCollection on a dedicated thread, the result loop
		/// never starts, item results are matched through m_PendingNotifications3, and each
		/// accepted workflow starts on its own Task.
		/// </summary>
		private Boolean USE_BLOCKINGCOLLECTION_FOR_LOOPS = true;
		private Boolean USE_TASKS_FOR_LOOPS              = false;
		private Boolean USE_RESULT_PROCESSING_LOOP = false;
		private Boolean ENABLE_SPAWNWORKFLOW_MULTITHREADING = true;
		private Boolean USE_TASKS_FOR_WORKFLOWS            = true;

		/// <summary>
		/// Polled list used by StartWorkflowProcessingLoop1 when blocking collections are switched
		/// off.
		/// </summary>
		private List<WorkflowManager.BeginWorkflowNotification> m_StartWorkflowNotifications1 = new List<WorkflowManager.BeginWorkflowNotification>();
		/// <summary>
		/// Drained by StartWorkflowProcessingLoop2; Stop marks it complete, after which Add throws
		/// InvalidOperationException, so no start may be requested after Stop.
		/// </summary>
		private BlockingCollection<WorkflowManager.BeginWorkflowNotification> m_StartWorkflowNotifications2 = new BlockingCollection<WorkflowManager.BeginWorkflowNotification>();
		private Thread m_StartMessageProcessingThread;
		private Task m_StartMessageProcessingTask;

		/// <summary>
		/// Result slots for the polled-list, blocking-collection and direct modes in that order;
		/// with the switches as set, only the dictionary keyed by item instance ID is used.
		/// </summary>
		private List<WorkflowItemFinishedNotification> m_PendingNotifications1 = new List<WorkflowItemFinishedNotification>();
		private BlockingCollection<WorkflowItemFinishedNotification> m_PendingNotifications2 = new BlockingCollection<WorkflowItemFinishedNotification>();
		private Dictionary<String, WorkflowItemFinishedNotification> m_PendingNotifications3 = new Dictionary<String, WorkflowItemFinishedNotification>();
		private Thread m_ObjectResultProcessingThread;
		private Task m_ObjectResultProcessingTask;

		/// <summary>
		/// Set once by Stop; ends the processing loops and makes any later Stop call return at
		/// once.
		/// </summary>
		private bool m_Terminated = false;

		private string m_ProcessName = string.Empty;

		private string m_InputFile = string.Format("{0}{1}", InfoManager.GetExePath(), BPASEXEC_KILLSWITCH_INPUTFILENAME);
		private StringBuilder m_Report = new StringBuilder();
		private const string BPASEXEC_KILLSWITCH_INPUTFILENAME = "BPASEXEC_Debug_WorkflowManagerKillSwitch.xml";

		/// <summary>
		/// Server-wide cap read by CanStartWorkflow; zero or less means no cap.
		/// </summary>
		private int m_MaxRunningWorkflowInstances = 0;
		/// <summary>
		/// Until this time passes, StartWorkflowPart1 drops every request without logging anything;
		/// MinValue turns the gate off.
		/// </summary>
		private DateTime m_WhenToBeginAcceptingWorkflows = DateTime.MinValue;

		/// <summary>
		/// Counts starts of non-editor instances, retries included, since every retry runs
		/// StartWorkflowPart3 again.
		/// </summary>
		private long m_LifetimeWorkflowInstanceCount = 0L;
		/// <summary>
		/// Highest WorkflowInstanceCount seen at the moment an instance registers.
		/// </summary>
		private int m_PeakWorkflowInstanceCount      = 0;

		#endregion

		#region public members
		/// <summary>
		/// Write-only; needs to be set before any start request, as StartWorkflowPart1 logs blocked
		/// and started runs through it.
		/// </summary>
		public LoggingManager LoggingManager
		{
			set { m_LoggingManager = value; }
		}

		/// <summary>
		/// Write-only; the start path reads agents, agent groups, paths and error points through
		/// it.
		/// </summary>
		public IBPAServerDataManager DataManager
		{
			set { m_DataManager = value; }
		}

		public bool Terminated
		{ get { return m_Terminated; } }

		public int MaxRunningWorkflowInstances
		{
			set { m_MaxRunningWorkflowInstances = value; }
		}

		public DateTime WhenToBeginAcceptingWorkflows
		{
			set { m_WhenToBeginAcceptingWorkflows = value; }
		}

		public long LifetimeWorkflowInstanceCount
		{
			get { return m_LifetimeWorkflowInstanceCount; }
		}

		public int PeakWorkflowInstanceCount
		{
			get { return m_PeakWorkflowInstanceCount; }
		}

		/// <summary>
		/// Counts registered instances except those whose workflow has the parent ID the code marks
		/// as EditorWorkflowInstance, so it can be below the dictionary's Count, which
		/// CanStartWorkflow uses.
		/// </summary>
		public Int32 WorkflowInstanceCount
		{
			get
			{
				Int32 Result = 0;

				lock( m_RunningWorkflowInstances )
				{
					foreach( RunningWorkFlowInstance RWI in m_RunningWorkflowInstances.Values )
					{
						if( RWI.WorkFlow.ParentID != "{7A6D4D66-90FF-404D-807B-97C403F6198A}" ) // ConstructType.EditorWorkflowInstance
							Result++;
					}
				}

				return Result;
			}
		}

		/// <summary>
		/// Counts only the load queue; requests waiting in the priority queue are not included.
		/// </summary>
		public Int64 QueuedWorkflowInstanceCount
		{
			get
			{
				Int32 Result = 0;

				lock( m_QueuedWorkflowMessages )
				{
					Result = m_QueuedWorkflowMessages.Count;
				}

				return Result;
			}
		}
		#endregion

		#region constructors/destructors
		/// <summary>
		/// Starts the variable engine, hooks item-property lookups for PropertiesManager and builds
		/// the two processing loops without starting them; Start launches them.
		/// </summary>
		public WorkflowManager()
		{
			// The process handle is released right after its name is read.
			Process AMProcess = Process.GetCurrentProcess();
			m_ProcessName = AMProcess.ProcessName;
			AMProcess.Dispose();

			m_VariableEngineManager = new VariableEngineManager();
			m_VariableEngineManager.Start();

			// The engine reads each item's properties through PropertiesManager when it starts the
			// item; they are this manager's composite item properties.
			PropertiesManager.OnGetWorkflowItemProperties = (WorkflowID, WorkflowItemID) => WorkflowInstance_OnGetCompositeWorkflowItemProperties(WorkflowItemID, WorkflowID);

			// With the switches as set, this takes the BlockingCollection branch and creates
			// dedicated highest-priority threads for StartWorkflowProcessingLoop2 and
			// ObjectResultProcessingLoop2.
			if (! USE_BLOCKINGCOLLECTION_FOR_LOOPS)
			{
				if (! USE_TASKS_FOR_LOOPS)
				{
					m_StartMessageProcessingThread = new Thread(StartWorkflowProcessingLoop1);
					m_StartMessageProcessingThread.Name = "StartMessage Processing Thread";
					m_StartMessageProcessingThread.Priority = ThreadPriority.Highest;

					m_ObjectResultProcessingThread = new Thread(ObjectResultProcessingLoop1);
					m_ObjectResultProcessingThread.Name = "ObjectResult Processing Thread";
					m_ObjectResultProcessingThread.Priority = ThreadPriority.Highest;
				}
				else
				{
					m_StartMessageProcessingTask = new Task(() => StartWorkflowProcessingLoop1(), TaskCreationOptions.LongRunning);
					m_ObjectResultProcessingTask = new Task(() => ObjectResultProcessingLoop1(), TaskCreationOptions.LongRunning);
				}
			}
			else
			{
				if (! USE_TASKS_FOR_LOOPS)
				{
					m_StartMessageProcessingThread = new Thread(StartWorkflowProcessingLoop2);
					m_StartMessageProcessingThread.Name = "StartMessage Processing Thread";
					m_StartMessageProcessingThread.Priority = ThreadPriority.Highest;

					m_ObjectResultProcessingThread = new Thread(ObjectResultProcessingLoop2);
					m_ObjectResultProcessingThread.Name = "ObjectResult Processing Thread";
					m_ObjectResultProcessingThread.Priority = ThreadPriority.Highest;
				}
				else
				{
					m_StartMessageProcessingTask = new Task(() => StartWorkflowProcessingLoop2(), TaskCreationOptions.LongRunning);
					m_ObjectResultProcessingTask = new Task(() => ObjectResultProcessingLoop2(), TaskCreationOptions.LongRunning);
				}
			}
		}

		~WorkflowManager()
		{
			Stop();
		}
		#endregion

		#region class methods
		/// <summary>
		/// Must run once after construction; until then requests pile up in the start collection. A
		/// second call throws, as a thread can be started only once. The result thread is started
		/// only when USE_RESULT_PROCESSING_LOOP is set, which it is not here, because results are
		/// then delivered directly by PostAutomationObjectResult.
		/// </summary>
		public void Start()
		{
			if (! USE_TASKS_FOR_LOOPS)
			{
				m_StartMessageProcessingThread.Start();
				if (USE_RESULT_PROCESSING_LOOP)
				m_ObjectResultProcessingThread.Start();
			}
			else
			{
				m_StartMessageProcessingTask.Start();
				if (USE_RESULT_PROCESSING_LOOP)
				m_ObjectResultProcessingTask.Start();
			}
		}

		/// <summary>
		/// Runs once: a later call, such as the finalizer's after the server's own Stop has
		/// unloaded the data store, does nothing.
		/// </summary>
		public void Stop()
		{
			if (m_Terminated)
				return;

			if (m_RunningWorkflowInstances != null)
			{
				lock (m_RunningWorkflowInstances)
				{
					// Iterates a copy so the dictionary can change while its instances are being
					// stopped.
					foreach (RunningWorkFlowInstance RW in m_RunningWorkflowInstances.Values.ToList())
						RW.Stop();
				}
			}

			if (m_VariableEngineManager != null)
				m_VariableEngineManager.Stop();

			// Lets the start loop drain what is left and leave its blocking wait; m_Terminated
			// then ends the outer loop.
			m_StartWorkflowNotifications2.CompleteAdding();
			m_Terminated = true;
		}

		/// <summary>
		/// Manual start: IgnoreState is true, so a disabled workflow still runs, and with no
		/// trigger the trigger-matching, trigger-exclusion, workflow-exclusion and agent-staging
		/// checks are skipped; server staging and the concurrency limit still apply.
		/// </summary>
		public void StartWorkflowFromGUI(WorkFlowConstruct WorkFlow,
											Dictionary<string, List<WorkflowBreakpoint>> Breakpoints,
											List<string> StartingItemIDs,
											string ReportingConnectionID,
											EmbeddedWorkflowParameters theEmbeddedWorkflowParameters,
											bool ResumeFromFailure,
											string TransactionID,
											UserConstruct User)
		{
			StartWorkflowPart1(WorkFlow,
								Breakpoints,
								StartingItemIDs,
								ReportingConnectionID,
								null,// TriggerConstruct Trigger,
								null,// Dictionary<string, string> TriggerParameters,
								String.Empty,// TriggeringAgentID
								theEmbeddedWorkflowParameters,
								true,// bool IgnoreState
								null,//TriggeringAgent
								null,//ServerProperties
								null,//TriggerExclusions
								null,//WorkflowExclusions
								ResumeFromFailure,
								TransactionID,
								User);
		}

		/// <summary>
		/// Thread-start entry for triggers: parameters is an object array of nine entries in the
		/// order unpacked below; a wrong type or a shorter array throws on the cast or the index.
		/// </summary>
		public void StartWorkflowByTrigger(object parameters)
		{
			Object[] paramsArray = (Object[])parameters;
			WorkFlowConstruct WorkFlow = (WorkFlowConstruct)paramsArray[0];
			TriggerConstruct Trigger = (TriggerConstruct)paramsArray[1];
			Dictionary<string, string> TriggerParameters = (Dictionary<string, string>)paramsArray[2];
			String TriggeringAgentID = (String)paramsArray[3];
			bool IgnoreWorkflowState = (bool)paramsArray[4];
			AgentConstruct TriggeringAgent = (AgentConstruct)paramsArray[5];
			ServerPropertiesConstruct ServerProperties = (ServerPropertiesConstruct)paramsArray[6];
			List<ExclusionPeriod> TriggerExclusions = (List<ExclusionPeriod>)paramsArray[7];
			List<ExclusionPeriod> WorkflowExclusions = (List<ExclusionPeriod>)paramsArray[8];

			// Clearing the slots stops the caller's array from keeping the constructs alive.
			paramsArray[0] = null; paramsArray[1] = null;
			paramsArray[2] = null; paramsArray[3] = null;
			paramsArray[4] = null; paramsArray[5] = null;
			paramsArray[6] = null; paramsArray[7] = null;
			paramsArray[8] = null;
			paramsArray = null;

			// Triggered runs get no breakpoints, no chosen starting items and a new transaction
			// ID. ResumeFromFailure is false here because for triggered runs StartWorkflowPart1
			// reads the workflow's own ResumeFromFailure property instead.
			Dictionary<string, List<WorkflowBreakpoint>> Breakpoints = new Dictionary<string, List<WorkflowBreakpoint>>();
			List<string> StartingItemIDs = new List<string>();
			bool ResumeFromFailure = false;

			string TransactionID = InfoManager.NewGUID();

			StartWorkflowPart1(WorkFlow,
								Breakpoints,
								StartingItemIDs,
								string.Empty, //string ReportingConnectionID,
								Trigger,
								TriggerParameters,
								TriggeringAgentID,
								null, //EmbeddedWorkflowParameters theEmbeddedWorkflowParameters, 
								IgnoreWorkflowState,//ignorestate
								TriggeringAgent,
								ServerProperties,
								TriggerExclusions,
								WorkflowExclusions,
								ResumeFromFailure,
								TransactionID,
								null);
		}
		#endregion
		#region private & protected methods

		#region load management methods

		/// <summary>
		/// Runs on a Task so the ended handler is not held up. Under the priority-queue lock it
		/// walks the held requests in sorted order; for each whose own limit now has room it stops
		/// the timer and either starts the request, if the server cap allows, or moves it to the
		/// load queue. Locks are taken priority queue first, then load queue.
		/// </summary>
		private void EvaluateWorkflowPriorityQueue()
		{
			Task.Factory.StartNew(() =>
			{
				lock (m_PriorityQueuedWorkflowMessages)
				{
					if (m_PriorityQueuedWorkflowMessages.Count > 0)
					{
						try
						{
							Predicate<WorkflowManager.BeginWorkflowNotification> canStartAnyWorkflow = new Predicate<BeginWorkflowNotification>(CanStartWorkflowAnyInstance);
							Predicate<WorkflowManager.BeginWorkflowNotification> canStartSameWorkflow = new Predicate<BeginWorkflowNotification>(CanStartWorkflowSameInstance);

							for (int count = 0; count < m_PriorityQueuedWorkflowMessages.Count; count++)
							{
								PriorityQueueWorkflow theQueueWorkflowItem = m_PriorityQueuedWorkflowMessages[count];
								// Any-instance limits count every non-editor instance; other
								// concurrency types count only instances of the same workflow.
								Predicate<WorkflowManager.BeginWorkflowNotification> canStartWorkflow = theQueueWorkflowItem.WorkflowNotification.WorkFlowProperties.ConcurrencyType == CountLimitationType.AnyActiveInstance ? canStartAnyWorkflow : canStartSameWorkflow;

								if (canStartWorkflow(theQueueWorkflowItem.WorkflowNotification))
								{
									if (theQueueWorkflowItem.Timer != null)
									{
										theQueueWorkflowItem.Timer.Stop();
										theQueueWorkflowItem.Timer.Dispose();
									}

									if (CanStartWorkflow())
									{
										BeginWorkflowNotification theQueueWorkflowMessage = theQueueWorkflowItem.WorkflowNotification;
										// Removing at count-- keeps the loop index on the entry
										// that slides into this position.
										m_PriorityQueuedWorkflowMessages.RemoveAt(count--);

										// responsible for generating workflow instances
										StartWorkflowPart2(theQueueWorkflowMessage);
									}
									else
									{
										// The workflow's own limit has room but the server cap
										// does not; the request moves to the load queue for
										// ExamineWorkflowQueue to start.
										lock (m_QueuedWorkflowMessages)
										{
											m_QueuedWorkflowMessages.Add(theQueueWorkflowItem.WorkflowNotification);
											m_PriorityQueuedWorkflowMessages.RemoveAt(count--);
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
							StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", string.Format("Error processing priority queue: {0}.\n{1}", ex, ex.StackTrace), EventLogEntryType.Error);
						}
					}
				}
			});
		}
		#endregion
		
		#region workflow instance methods

		/// <summary>
		/// Screens one start request and queues it. Each check in turn can set numberOfTimesToStart
		/// to zero and log a blocked event: trigger matching, trigger exclusions, enabled state,
		/// workflow exclusions, agent staging, server staging and the concurrency limit with its
		/// priority action. For each start left it builds the notification and the
		/// RunningWorkFlowInstance, logs a trigger or manual start, and adds it to the start
		/// collection.
		/// </summary>
		private void StartWorkflowPart1(WorkFlowConstruct WorkFlow,
													Dictionary<string, List<WorkflowBreakpoint>> Breakpoints,
													List<string> StartingItemIDs,
													string ReportingConnectionID,
													TriggerConstruct Trigger,
													Dictionary<string, string> TriggerParameters,
													String TriggeringAgentID,
													EmbeddedWorkflowParameters theEmbeddedWorkflowParameters,
													bool IgnoreState,
													AgentConstruct TriggeringAgent,
													ServerPropertiesConstruct ServerProperties,
													List<ExclusionPeriod> TriggerExclusions,
													List<ExclusionPeriod> WorkflowExclusions,
													bool ResumeFromFailure,
													string TransactionID,
													UserConstruct User)
		{
			string TriggerID = string.Empty;
			WorkflowPropertiesConstruct WorkFlowProperties = null;
			DateTime ActionDateTime = DateTime.MinValue;

			// Action time is UTC shifted by the triggering agent's offsets; 10:00 UTC with offsets
			// 2 and 30 gives 12:30. Without an agent it stays MinValue.
			if (TriggeringAgent != null)
			{
				ActionDateTime = DateTime.UtcNow;
				ActionDateTime = ActionDateTime.AddHours(TriggeringAgent.UTCHourOffset);
				ActionDateTime = ActionDateTime.AddMinutes(TriggeringAgent.UTCMinuteOffset);
			}

			// Server local time, used for schedule-trigger exclusions and for workflow exclusions.
			DateTime _LocalTime = DateTime.Now;

			// One record reused for every blocked, trigger-fired and manual-start log entry below;
			// each block overwrites the fields it needs.
			RunningWorkflowItemInstanceInfo BlockedWorkflowRunningInfo = new RunningWorkflowItemInstanceInfo();
			BlockedWorkflowRunningInfo.WorkflowID = WorkFlow.ID;
			BlockedWorkflowRunningInfo.WorkflowName = WorkFlow.Name;
			BlockedWorkflowRunningInfo.WorkflowInstanceID = string.Empty;
			BlockedWorkflowRunningInfo.WorkflowItemID = string.Empty;
			BlockedWorkflowRunningInfo.WorkflowItemInstanceID = string.Empty;
			BlockedWorkflowRunningInfo.StartedAt = DateTime.UtcNow;
			BlockedWorkflowRunningInfo.EndedAt = DateTime.UtcNow;
			BlockedWorkflowRunningInfo.TransactionID = TransactionID;

			BlockedWorkflowRunningInfo.Status = WorkFlowItemExecutionStatus.Blocked;
	
			// Requests before the accepting time are dropped here with nothing logged and nothing
			// queued.
			if (m_WhenToBeginAcceptingWorkflows != DateTime.MinValue && DateTime.Now < m_WhenToBeginAcceptingWorkflows)
			{
				return;
			}

			List<string> WorkflowTriggerIDs = new List<string>();

			// A start without a trigger yields one instance; with a trigger the count is rebuilt
			// from the matching workflow triggers.
			int numberOfTimesToStart = 1;

			string theTriggerID = string.Empty;
			if (Trigger != null)
				theTriggerID = Trigger.ID;

			if (!string.IsNullOrEmpty(theTriggerID))
			{
				numberOfTimesToStart = 0;

				foreach (WorkFlowTriggerConstruct triggers in WorkFlow.Triggers)
				{
					// A workflow trigger counts only if it references the firing trigger, is
					// enabled and is parentless within this workflow.
					if ((triggers.ConstructID == theTriggerID && triggers.Enabled && WorkflowConstructExtensions.IsTriggerAParentlessTrigger(WorkFlow, triggers.ID)))
					{
						switch (triggers.TriggerType)
						{
						// Schedule triggers match with no agent check; two enabled schedule links
						// to the same trigger give a count of 2, each with its own workflow
						// trigger ID.
						case TriggerType.Schedule:
							WorkflowTriggerIDs.Add(triggers.ID);
							numberOfTimesToStart++;
							break;
						default:
							{
								string triggerAgentID = triggers.AgentID;
								List<string> potentialAgentIDs = new List<string>();

								// Among system agent IDs only the first case adds a candidate, the
								// workflow's DefaultAgentID from its composite properties; every
								// other system ID leaves the list empty, so that workflow trigger
								// does not match.
								if (InfoManager.IsVirtualAgentASystemAgent(triggerAgentID))
								{
									switch (triggerAgentID)
									{
									case "{CC3AD52F-C1DC-4d24-B6BE-32467159C86C}": //default agent
										if (WorkFlowProperties == null)
											WorkFlowProperties = GetCompositeWorkflowProperties(WorkFlow.ID, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", null);
										if (WorkFlowProperties != null)
											potentialAgentIDs.Add(WorkFlowProperties.DefaultAgentID);
										break;
									case "{C1E0C335-CF54-42f0-AA90-BB2854E37E8A}": //triggered agent
									case "{2C046FDD-97A9-4a79-B34F-0C7A97E9CE69}": //conditioned agent
									case "{AC557F76-ABFF-4860-9ED4-259CC8758C76}": //previous agent
									case "{EEF25965-316C-4a47-98F7-8D113F76333D}": //All Connected Agents
									default:
										break;
									}
								}
								else
								{
									// A plain agent ID matches the triggering agent ignoring case;
									// otherwise the ID is tried as an agent group, and an enabled
									// group offers all its agent IDs.
									if (triggerAgentID.ToLower() == TriggeringAgentID.ToLower())
									{
										potentialAgentIDs.Add(triggerAgentID);
									}
									else
									{
										AutomationConstruct ag = m_DataManager.GetRecord(triggerAgentID, ConstructType.AgentGroup);
										if (ag != null)
										{
											AgentGroupConstruct agentGroup = (AgentGroupConstruct)ag;
											if (agentGroup.Enabled)
												potentialAgentIDs = agentGroup.AgentIDs;
										}
									}
								}
								// The workflow trigger counts once if any candidate equals the
								// triggering agent ignoring case.
								foreach (string agt in potentialAgentIDs)
								{
									if (agt.ToLower() == TriggeringAgentID.ToLower())
									{
										WorkflowTriggerIDs.Add(triggers.ID);
										numberOfTimesToStart++;
										break;
									}
								}
							}
							break;
						}
					}
				}
			}

			// In this file only StartWorkflowByTrigger passes trigger exclusions, so a trigger is
			// present here. Schedule triggers are tested against server local time, other triggers
			// against the agent-shifted action time; the first exclusion covering the time blocks
			// the whole request.
			if (numberOfTimesToStart > 0 && TriggerExclusions != null)
			{
				bool bPreventTrigger = false;
				foreach (ExclusionPeriod ep in TriggerExclusions)
				{
					bool bHolidayExclusion = false;

					if (Trigger.TriggerType == TriggerType.Schedule)
					{
						ScheduleExclusion excludedSchedule = ScheduleExclusion.FromExclusionPeriod(ep);
						bHolidayExclusion = ScheduleInstance.IsInsideExcludeSchedule((new DateTimeOffset(_LocalTime)), excludedSchedule, InfoManager.HolidayFile);
					}
					else
					{
						ScheduleExclusion excludedSchedule = ScheduleExclusion.FromExclusionPeriod(ep);
						bHolidayExclusion = ScheduleInstance.IsInsideExcludeSchedule((new DateTimeOffset(ActionDateTime)), excludedSchedule, InfoManager.HolidayFile);
					}

					if (bHolidayExclusion)
					{
						bPreventTrigger = true;
						break;
					}
				}
				if (bPreventTrigger)
				{
					BlockedWorkflowRunningInfo.ConstructType = ConstructType.Trigger;
					BlockedWorkflowRunningInfo.ConstructID = Trigger.ID;
					BlockedWorkflowRunningInfo.ConstructName = Trigger.Name;

					AgentConstruct ag = null;
					if (TriggeringAgent == null)
						ag = (AgentConstruct)m_DataManager.GetRecord(TriggeringAgentID, ConstructType.Agent);
					else
						ag = TriggeringAgent;

					if (TriggeringAgent != null)
					{
						BlockedWorkflowRunningInfo.AgentName = TriggeringAgent.Name;
						BlockedWorkflowRunningInfo.Notes = string.Format(WorkflowManagerStrings.TriggeringConditionXFromAgentXExclusion, Trigger.Name, TriggeringAgent.Name);
					}
					else
					{
						BlockedWorkflowRunningInfo.AgentName = string.Empty;
						BlockedWorkflowRunningInfo.Notes = string.Format(WorkflowManagerStrings.TriggeringConditionXExclusion, Trigger.Name);
					}

					m_LoggingManager.LogConstructBlockedEvent(BlockedWorkflowRunningInfo, BlockedWorkflowRunningInfo.Notes, 2, string.Empty);
					numberOfTimesToStart = 0;
				}
			}

			if (numberOfTimesToStart > 0)
			{
				// A disabled workflow is blocked unless IgnoreState is set, as it is for manual
				// starts.
				if (!IgnoreState && !WorkFlow.Enabled)
				{
					BlockedWorkflowRunningInfo.ConstructType = ConstructType.Workflow;
					BlockedWorkflowRunningInfo.ConstructID = WorkFlow.ID;
					BlockedWorkflowRunningInfo.ConstructName = WorkFlow.Name;
					BlockedWorkflowRunningInfo.AgentName = string.Empty;
					BlockedWorkflowRunningInfo.Notes = string.Format(WorkflowManagerStrings.WorkflowXCouldNotBeRunBecauseItIsDisabled, WorkFlow.Name);

					m_LoggingManager.LogConstructBlockedEvent(BlockedWorkflowRunningInfo, BlockedWorkflowRunningInfo.Notes, 2, string.Empty);

					numberOfTimesToStart = 0;
				}
			}

			// Workflow exclusions are fetched here, replacing any passed in, and tested only for
			// triggered starts, against server local time.
			if (numberOfTimesToStart > 0 && Trigger != null)
			{
				WorkflowExclusions = GetCompositeExclusions(WorkFlow.ID, null, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", true, ConstructType.Workflow);

				if (WorkflowExclusions != null)
				{
					bool bPreventTrigger = false;
					foreach (ExclusionPeriod ep in WorkflowExclusions)
					{
						ScheduleExclusion excludedSchedule = ScheduleExclusion.FromExclusionPeriod(ep);
						bool bHolidayExclusion = ScheduleInstance.IsInsideExcludeSchedule((new DateTimeOffset(_LocalTime)), excludedSchedule, InfoManager.HolidayFile);

						if (bHolidayExclusion)
						{
							bPreventTrigger = true;
							break;
						}
					}
					if (bPreventTrigger)
					{
						BlockedWorkflowRunningInfo.ConstructType = ConstructType.Workflow;
						BlockedWorkflowRunningInfo.ConstructID = WorkFlow.ID;
						BlockedWorkflowRunningInfo.ConstructName = WorkFlow.Name;
						BlockedWorkflowRunningInfo.AgentName = string.Empty;
						BlockedWorkflowRunningInfo.Notes = string.Format(WorkflowManagerStrings.WorkflowXExclusion, WorkFlow.Name);

						m_LoggingManager.LogConstructBlockedEvent(BlockedWorkflowRunningInfo, BlockedWorkflowRunningInfo.Notes, 2, string.Empty);
						numberOfTimesToStart = 0;
					}
				}
			}

			if (numberOfTimesToStart > 0)
			{
				// Agent staging is checked only when both a trigger and a triggering agent ID are
				// known; a missing handler counts as failed staging.
				if (Trigger != null && TriggeringAgentID != string.Empty && !WorkflowInstance_OnDoesConstructMeetAgentStaging(Trigger, TriggeringAgentID))
				{//staging failed
					BlockedWorkflowRunningInfo.ConstructType = ConstructType.Trigger;
					BlockedWorkflowRunningInfo.ConstructID = Trigger.ID;
					BlockedWorkflowRunningInfo.ConstructName = Trigger.Name;
					AgentConstruct ag = null;
					if (TriggeringAgent == null)
						ag = (AgentConstruct)m_DataManager.GetRecord(TriggeringAgentID, ConstructType.Agent);
					else
						ag = TriggeringAgent;

					if (TriggeringAgent != null)
					{
						BlockedWorkflowRunningInfo.AgentName = TriggeringAgent.Name;
						BlockedWorkflowRunningInfo.Notes = string.Format(WorkflowManagerStrings.TriggeringConditionXFromAgentXOnWorkflowXStaging, Trigger.Name, TriggeringAgent.Name, WorkFlow.Name);
					}
					else
					{
						BlockedWorkflowRunningInfo.AgentName = string.Empty;
						BlockedWorkflowRunningInfo.Notes = string.Format(WorkflowManagerStrings.TriggeringConditionXOnWorkflowXStaging, Trigger.Name, WorkFlow.Name);
					}

					m_LoggingManager.LogConstructBlockedEvent(BlockedWorkflowRunningInfo, BlockedWorkflowRunningInfo.Notes, 2, string.Empty);

					numberOfTimesToStart = 0;
				}
			}

			if (numberOfTimesToStart > 0)
			{
				// Editor-instance workflows skip server staging; ServerProperties is null for
				// manual starts and is handed to the host as given.
				if (WorkFlow.ParentID != "{7A6D4D66-90FF-404D-807B-97C403F6198A}" && !WorkflowInstance_OnDoesConstructMeetServerStaging(WorkFlow, ServerProperties))
				{ // ConstructType.EditorWorkflowInstance
					BlockedWorkflowRunningInfo.ConstructType = ConstructType.Workflow;
					BlockedWorkflowRunningInfo.ConstructID = WorkFlow.ID;
					BlockedWorkflowRunningInfo.ConstructName = WorkFlow.Name;
					BlockedWorkflowRunningInfo.AgentName = string.Empty;
					BlockedWorkflowRunningInfo.Notes = string.Format(WorkflowManagerStrings.WorkflowXCouldNotBeRunBecauseOfInsufficientStaging, WorkFlow.Name);

					m_LoggingManager.LogConstructBlockedEvent(BlockedWorkflowRunningInfo, BlockedWorkflowRunningInfo.Notes, 2, string.Empty);

					numberOfTimesToStart = 0;
				}
			}

			if (numberOfTimesToStart > 0)
			{
				// Properties may already be loaded by the default-agent lookup; otherwise they are
				// fetched now.
				if (WorkFlowProperties == null)
					WorkFlowProperties = GetCompositeWorkflowProperties(WorkFlow.ID, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", null);

				bool CanRunWorkflow = false;

				// Decides whether the workflow's own limit has room. Example: AnyActiveInstance
				// with a maximum of 3, two running and one in the load queue gives 3 < 3, false,
				// so the priority action below decides.
				switch (WorkFlowProperties.ConcurrencyType)
				{
				case CountLimitationType.Unlimited:
					CanRunWorkflow = true;
					break;
				case CountLimitationType.AnyActiveInstance:
					{
						if (IsBelowAnyInstanceMax(WorkFlowProperties.MaxWorkflowInstances))
							CanRunWorkflow = true;
						break;
					}
				case CountLimitationType.SameActiveInstance:
					{
						if (IsBelowSameInstanceMax(WorkFlow.ID, WorkFlowProperties.MaxWorkflowInstances))
							CanRunWorkflow = true;
						break;
					}
				// None and unknown types are logged and leave CanRunWorkflow false, so the
				// priority action still applies.
				case CountLimitationType.None:
				default:
					StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", string.Format("Unrecognized concurrency type '{0}'.", (int)WorkFlowProperties.ConcurrencyType), EventLogEntryType.Error);
						break;
				}

				// Here and in most priority actions the count is set to exactly one, so at most
				// one instance follows and only the first matched workflow trigger ID is used.
				if (CanRunWorkflow)
				{
					numberOfTimesToStart = 1;
				}
				else
				{
					switch (WorkFlowProperties.PriorityAction)
					{
						// Abort drops the request; the log option is 1 when the failure action is
						// Continue and 2 otherwise.
						case PriorityAction.Abort:
							{
								BlockedWorkflowRunningInfo.ConstructType = ConstructType.Workflow;
								BlockedWorkflowRunningInfo.ConstructID = WorkFlow.ID;
								BlockedWorkflowRunningInfo.ConstructName = WorkFlow.Name;
								BlockedWorkflowRunningInfo.AgentName = string.Empty;
								BlockedWorkflowRunningInfo.Notes = string.Format("Workflow '{0}' could not be run because of priority settings", WorkFlow.Name);

								Int32 option = 2;
								if (WorkFlowProperties.WorkflowFailureAction == WorkflowFailureAction.Continue)
									option = 1;
								else if (WorkFlowProperties.WorkflowFailureAction == WorkflowFailureAction.Stop)
									option = 2;
								m_LoggingManager.LogConstructBlockedEvent(BlockedWorkflowRunningInfo, BlockedWorkflowRunningInfo.Notes, option, string.Empty);

								numberOfTimesToStart = 0;
							}
							break;
						// These proceed; ProcessStartWorkflowMessage checks the limit again and
						// parks the request in the priority queue if there is still no room.
						case PriorityAction.HoldAndRetry:
						case PriorityAction.Enqueue:
						case PriorityAction.HoldAndStopRunningInstancesThenStart:
							numberOfTimesToStart = 1;
							break;
						// Clears the load queue, logging each removed request as blocked, and
						// stops every paused, queued or running instance before this request goes
						// on.
						case PriorityAction.StopAllRunningInstancesThenStart:
							{
								ClearWorkflowQueue();
								StopAllWorkFlows();
								numberOfTimesToStart = 1;
								break;
							}
						case PriorityAction.StopInstanceThenStart:
							{
								// GetRunningWorkflowInstances returns a snapshot, so stopping
								// instances inside this loop does not change the collection being
								// enumerated.
								var instancesToStop = GetRunningWorkflowInstances();
								foreach (RunningWorkFlowInstance instanceToStop in instancesToStop)
								{
									if (instanceToStop.WorkFlow.ID == WorkFlow.ID)
									{
										StopWorkFlowInstance(instanceToStop.ID);
									}
								}
								numberOfTimesToStart = 1;
							}
							break;
						default:
							// An unknown action is only logged; the count is left as it was.
							StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", string.Format("Unrecognized priority action type '{0}'.", (int)WorkFlowProperties.PriorityAction), EventLogEntryType.Error);
							break;
					}
				}
			}

			if (numberOfTimesToStart > 0)
			{
				if (WorkFlowProperties == null)
					WorkFlowProperties = GetCompositeWorkflowProperties(WorkFlow.ID, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", null);
			}

			// A trigger that leads to at least one start gets its execution info stored with
			// result code 1.
			if (Trigger != null && numberOfTimesToStart > 0)
			{
				Trigger.StartedOn = DateTime.UtcNow;
				Trigger.EndedOn = DateTime.UtcNow;
				Trigger.ResultCode = 1;
				Trigger.ResultText = string.Empty;
				m_DataManager.UpdateRecordExecutionInfo(Trigger);
			}

			// Parsing and path lookup run once, on the shared construct that every notification of
			// this request references.
			if( numberOfTimesToStart > 0 )
			{
				WorkFlow.ParseWorkflow();
				WorkFlow.Path = m_DataManager.GetPath( WorkFlow );
			}

			for (int count = 0; count < numberOfTimesToStart; count++)
			{
				BeginWorkflowNotification theNotification = new BeginWorkflowNotification();
				theNotification.WorkFlow = WorkFlow;
				theNotification.WorkFlowProperties = WorkFlowProperties;
				theNotification.ReportingConnectionID = ReportingConnectionID;
				theNotification.TriggerID = theTriggerID;
				theNotification.AgentID = TriggeringAgentID;
				theNotification.TransactionID = TransactionID;
				theNotification.EmbeddedWorkflowParameters = theEmbeddedWorkflowParameters;

				// WorkflowTriggerIDs and count share indexes, so start number n uses the nth
				// matched workflow trigger.
				if (WorkflowTriggerIDs.Count > 0)
					theNotification.WorkflowTriggerID = WorkflowTriggerIDs[count];

				#region copy trigger parameters
				// Each notification gets its own parameter dictionary, so instances do not share
				// one map; the string values themselves are shared.
				if (TriggerParameters != null)
				{
					Dictionary<string, string> i_TriggerParameters = new Dictionary<string, string>();
					foreach (string key in TriggerParameters.Keys)
					{
						string value = TriggerParameters[key];
						i_TriggerParameters.Add(key, value);
					}
					theNotification.TriggerParameters = i_TriggerParameters;
				}
				#endregion
				#region copy breakpoints
				// The breakpoint map is new for each notification, but its lists are the caller's
				// own lists.
				if (Breakpoints != null)
				{
					Dictionary<string, List<WorkflowBreakpoint>> i_Breakpoints = new Dictionary<string, List<WorkflowBreakpoint>>();
					foreach (string key in Breakpoints.Keys)
					{
						List<WorkflowBreakpoint> value = Breakpoints[key];
						i_Breakpoints.Add(key, value);
					}
					theNotification.Breakpoints = i_Breakpoints;
				}
				#endregion
				#region copy starting items

				// Starting items carry only the workflow and item IDs; their other fields stay at
				// defaults.
				if (StartingItemIDs != null)
				{
					List<RunningWorkflowItemInstanceInfo> i_StartingItems = new List<RunningWorkflowItemInstanceInfo>();
					foreach (string i in StartingItemIDs)
					{
						RunningWorkflowItemInstanceInfo info = new RunningWorkflowItemInstanceInfo();
						info.WorkflowID = WorkFlow.ID;
						info.WorkflowItemID = i;
						i_StartingItems.Add(info);
					}
					theNotification.StartingItems = i_StartingItems;
				}
				#endregion
				// Manual runs use the ResumeFromFailure argument and triggered runs the workflow's
				// property; either way the stored error points replace the starting items chosen
				// above and the workflow's cache is cleaned.
				if ((string.IsNullOrEmpty(theTriggerID) && ResumeFromFailure) || (!string.IsNullOrEmpty(theTriggerID) && WorkFlowProperties.ResumeFromFailure))
				{
					theNotification.StartingItems = m_DataManager.GetErrorPoints(WorkFlow.ID);
					m_DataManager.CleanCacheOfWorkflow(WorkFlow.ID);
				}

				// The instance is built now, before any queueing. For a sub-workflow it takes the
				// parent item instance's ID; the ended handler compares those two IDs to tell such
				// runs apart when deciding on retries.
				RunningWorkFlowInstance WorkFlowInstance = new RunningWorkFlowInstance(theNotification.WorkFlow, theNotification.WorkFlowProperties, m_RunningWorkflowInstances.Count, theNotification.ReportingConnectionID);
				if (theNotification.EmbeddedWorkflowParameters != null) WorkFlowInstance.ID = theNotification.EmbeddedWorkflowParameters.ItemInstanceID;

				WorkFlowInstance.TriggerID = theNotification.TriggerID;
				WorkFlowInstance.TriggeringAgentID = theNotification.AgentID;
				WorkFlowInstance.WorkflowTriggerID = theNotification.WorkflowTriggerID;
				WorkFlowInstance.TransactionID = theNotification.TransactionID;
				WorkFlowInstance.EmbeddedWorkflowParameters = theNotification.EmbeddedWorkflowParameters;
				WorkFlowInstance.VariableEngineManager = m_VariableEngineManager;
				WorkFlowInstance.Breakpoints = theNotification.Breakpoints;
				WorkFlowInstance.StartingItems = theNotification.StartingItems;
				WorkFlowInstance.AddTriggerParametersToInstance(theNotification.TriggerParameters);

				if (Trigger != null)
					WorkFlowInstance.TriggerName = Trigger.Name;
				if (TriggeringAgent != null)
					WorkFlowInstance.TriggeringAgentName = TriggeringAgent.Name;
				if (User != null)
				{
					WorkFlowInstance.ManualRunUserID = User.ID;
					WorkFlowInstance.ManualRunUserName = User.Name;
				}

				// ResumingFromFailure is set as soon as one starting item has a status other than
				// Failed; an empty list leaves it unset.
				foreach (var startItem in theNotification.StartingItems)
				{
					if (startItem.Status != WorkFlowItemExecutionStatus.Failed)
					{
						WorkFlowInstance.ResumingFromFailure = true;
						break;
					}
				}

				// The shared record now describes an acknowledged start with a fresh item instance
				// ID.
				theNotification.RunningWorkflowInstance = WorkFlowInstance;
				BlockedWorkflowRunningInfo.WorkflowInstanceID = WorkFlowInstance.ID;
				BlockedWorkflowRunningInfo.WorkflowItemInstanceID = InfoManager.NewGUID();
				BlockedWorkflowRunningInfo.Status = WorkFlowItemExecutionStatus.Acknowledged;

				// Only triggered starts log the fired-condition entry, attributed to the trigger
				// and the triggering agent.
				if (!string.IsNullOrWhiteSpace(theNotification.TriggerID))
				{
					BlockedWorkflowRunningInfo.ConstructType = ConstructType.Trigger;
					BlockedWorkflowRunningInfo.ConstructID = WorkFlowInstance.TriggerID;
					BlockedWorkflowRunningInfo.ConstructName = WorkFlowInstance.TriggerName;
					BlockedWorkflowRunningInfo.AgentID = WorkFlowInstance.TriggeringAgentID;
					BlockedWorkflowRunningInfo.AgentName = WorkFlowInstance.TriggeringAgentName;

					#region log
					BlockedWorkflowRunningInfo.Notes = string.Format("The condition '{0}' fired, and started workflow '{1}'", WorkFlowInstance.TriggerName, BlockedWorkflowRunningInfo.WorkflowName);

					// MASTER_SWITCH chooses between the dedicated trigger log and the general
					// execution event log.
					if (!InfoManagerConstants.MASTER_SWITCH)
						m_LoggingManager.LogTriggeringCondition(theNotification.TriggerID, theNotification.AgentID, WorkFlowInstance.ID, WorkFlowInstance.TransactionID);
					else
						m_LoggingManager.LogExecutionEvent(BlockedWorkflowRunningInfo, theNotification.ReportingConnectionID);
					#endregion
				}

				// A run started by a user logs a start entry under that user's ID.
				if (!string.IsNullOrWhiteSpace(WorkFlowInstance.ManualRunUserID))
				{
					BlockedWorkflowRunningInfo.UserID = WorkFlowInstance.ManualRunUserID;

					// Editor-instance runs are named by their first item's task or process; other
					// item types leave the note as it was.
					if (WorkFlowInstance.WorkFlow.ParentID != "{7A6D4D66-90FF-404D-807B-97C403F6198A}") //Editor_WorkflowInstance
						BlockedWorkflowRunningInfo.Notes = string.Format("User '{0}' manually started workflow '{1}'", WorkFlowInstance.ManualRunUserName, BlockedWorkflowRunningInfo.WorkflowName);
					else
					{
						WorkFlowItemConstruct item = WorkFlowInstance.WorkFlow.Items[0];
						AutomationConstruct ac = null;
						switch (item.ConstructType)
						{
						case ConstructType.Task:
							ac = m_DataManager.GetRecord(item.ConstructID, ConstructType.Task);
							BlockedWorkflowRunningInfo.Notes = string.Format("User '{0}' manually started task '{1}'", WorkFlowInstance.ManualRunUserName, ac.Name);
							break;
						case ConstructType.Process:
							ac = m_DataManager.GetRecord(item.ConstructID, ConstructType.Process);
							BlockedWorkflowRunningInfo.Notes = string.Format("User '{0}' manually started process '{1}'", WorkFlowInstance.ManualRunUserName, ac.Name);
							break;
						}
					}

					// Without MASTER_SWITCH nothing is logged for manual starts.
					if( !InfoManagerConstants.MASTER_SWITCH )
					{
					
					}
					else
						m_LoggingManager.LogExecutionEvent(BlockedWorkflowRunningInfo, theNotification.ReportingConnectionID);
				}

				// With the switches as set, the notification goes to the BlockingCollection that
				// StartWorkflowProcessingLoop2 consumes.
				if (!USE_BLOCKINGCOLLECTION_FOR_LOOPS)
				{
					lock (m_StartWorkflowNotifications1)
					{
						m_StartWorkflowNotifications1.Add(theNotification);
					}
				}
				else
				{
					m_StartWorkflowNotifications2.Add(theNotification);
				}
			}
		}
		
		/// <summary>
		/// Object-array overload for ThreadPool.QueueUserWorkItem; the single slot is cleared
		/// before delegating.
		/// </summary>
		private void StartWorkflowPart2(Object parameters)
		{
			Object[] paramArray = (Object[])parameters;
			BeginWorkflowNotification theStartWorkflowMessage = (BeginWorkflowNotification)paramArray[0];
			paramArray[0] = null;
			paramArray = null;

			StartWorkflowPart2(theStartWorkflowMessage);
		}

		/// <summary>
		/// Wires each instance event and query to this manager's handlers, then starts the instance
		/// through StartWorkflowPart3. Retries call StartWorkflowPart3 directly and do not attach
		/// the handlers again.
		/// </summary>
		private void StartWorkflowPart2(BeginWorkflowNotification theStartWorkflowMessage)
		{
			RunningWorkFlowInstance WorkFlowInstance = theStartWorkflowMessage.RunningWorkflowInstance;
			// The instance leaves the notification, so the notification no longer references it.
			theStartWorkflowMessage.RunningWorkflowInstance = null;
			WorkFlowInstance.OnWorkflowInstanceEnded += new RunningWorkFlowInstance.OnWorkflowInstanceEndedEvent(WorkflowInstance_OnWorkflowInstanceEnded);
			WorkFlowInstance.OnWorkflowInstancePaused += new RunningWorkFlowInstance.OnWorkflowInstancePausedEvent(WorkflowInstance_OnWorkflowInstancePaused);
			WorkFlowInstance.OnWorkflowInstanceResumed += new RunningWorkFlowInstance.OnWorkflowInstanceResumedEvent(WorkflowInstance_OnWorkflowInstanceResumed);
			WorkFlowInstance.OnWorkflowItemInstanceStarted += new OnWorkflowItemInstanceStartedEvent(WorkflowInstance_OnWorkflowItemInstanceStarted);
			WorkFlowInstance.OnWorkflowItemInstanceEnded += new RunningWorkFlowInstance.OnWorkflowItemInstanceEndedEvent(WorkflowInstance_OnWorkflowItemInstanceEnded);
			WorkFlowInstance.OnWorkflowItemInstanceStopped += new RunningWorkFlowInstance.OnWorkflowItemInstanceStoppedEvent(WorkflowInstance_OnWorkflowItemInstanceStopped);
			WorkFlowInstance.OnWorkflowItemInstancePaused += new RunningWorkFlowInstance.OnWorkflowItemInstancePausedEvent(WorkflowInstance_OnWorkflowItemInstancePaused);
			WorkFlowInstance.OnWorkflowItemInstanceResumed += new RunningWorkFlowInstance.OnWorkflowItemInstanceResumedEvent(WorkflowInstance_OnWorkflowItemInstanceResumed);
			WorkFlowInstance.OnWorkflowItemInstanceFailed += new RunningWorkFlowInstance.OnWorkflowItemInstanceFailedEvent(WorkflowInstance_OnWorkFlowItemInstanceFailed);
			WorkFlowInstance.OnWorkflowItemInstanceStatusChanged += new OnWorkflowItemInstanceStatusChangedEvent(WorkflowInstance_OnWorkflowItemInstanceStatusChanged);
			WorkFlowInstance.OnGetTriggerConstruct += new OnGetTriggerConstructEvent(WorkflowInstance_OnGetTriggerConstruct);
			WorkFlowInstance.OnGetConstruct += new OnGetConstructEvent(WorkflowInstance_OnGetConstruct);
			WorkFlowInstance.OnGetAgentSessionID += new OnGetAgentSessionIDEvent(WorkflowInstance_OnGetAgentSessionID);

			WorkFlowInstance.OnIsAgentOnline += new OnIsAgentOnlineEvent(WorkflowInstance_OnIsAgentOnline);
			WorkFlowInstance.OnIsAgentEnabled += new OnIsAgentEnabledEvent(WorkflowInstance_OnIsAgentEnabled);
			WorkFlowInstance.OnIsAgentSystemDefined += new OnIsAgentSystemDefinedEvent(WorkflowInstance_OnIsAgentSystemDefined);
			WorkFlowInstance.OnGetAgentUtilization += new OnGetAgentUtilizationEvent(WorkflowInstance_OnGetAgentUtilization);
			WorkFlowInstance.OnIsTriggerTypeLicensed += new OnIsTriggerTypeLicensedEvent(WorkflowInstance_OnIsTriggerTypeLicensed);

			WorkFlowInstance.OnGetConstructTypeByID += new RunningWorkFlowInstance.OnGetConstructTypeByIDEvent(WorkflowInstance_OnGetConstructTypeByID);
			WorkFlowInstance.OnGetServerPropertiesConstruct += new OnGetServerPropertiesConstructEvent(WorkflowInstance_OnGetServerPropertiesConstruct);
			WorkFlowInstance.OnMapAgentGroupIDToAgentIDs += new OnMapAgentGroupIDToAgentIDsEvent(WorkflowInstance_OnMapAgentGroupIDToAgentIDs);
			WorkFlowInstance.OnGetAgentIDFromAgentName += new RunningWorkFlowInstance.OnGetAgentIDFromAgentNameEvent(WorkflowInstance_OnGetVirtualAgentIDFromAgentName);
			WorkFlowInstance.OnGetAgentGroup += new RunningWorkFlowInstance.OnGetAgentGroupEvent(WorkflowInstance_OnGetAgentGroup);

			WorkFlowInstance.OnGetCompositeWorkflowItemProperties += new RunningWorkFlowInstance.OnGetCompositeWorkflowItemPropertiesEvent(WorkflowInstance_OnGetCompositeWorkflowItemProperties);
			WorkFlowInstance.OnGetWorkflowItemProperties += new RunningWorkFlowInstance.OnGetWorkflowItemPropertiesEvent(WorkflowInstance_OnGetWorkflowItemProperties);
			WorkFlowInstance.OnUpdateWorkflowItemProperties += new RunningWorkFlowInstance.OnUpdateWorkflowItemPropertiesEvent(WorkflowInstance_OnUpdateWorkflowItemProperties);

			StartWorkflowPart3(WorkFlowInstance);
			theStartWorkflowMessage.CleanUp();
		}


		/// <summary>
		/// Stamps the start time, registers the instance under its ID, updates the lifetime and
		/// peak counters for non-editor instances, raises the started event and executes the
		/// instance. Dictionary.Add throws ArgumentException if an instance with that ID is already
		/// registered.
		/// </summary>
		private void StartWorkflowPart3(RunningWorkFlowInstance WorkFlowInstance)
		{
			WorkFlowInstance.StartedAt = DateTime.UtcNow;

			lock( m_RunningWorkflowInstances )
			{
				m_RunningWorkflowInstances.Add( WorkFlowInstance.ID, WorkFlowInstance );
			}

			if( WorkFlowInstance.WorkFlow.ParentID != "{7A6D4D66-90FF-404D-807B-97C403F6198A}" ) // ConstructType.EditorWorkflowInstance
			{
				// Taking the lock again is allowed because it is re-entrant; WorkflowInstanceCount
				// locks the same dictionary inside it. With three non-editor instances registered
				// and a peak of 2, the peak becomes 3.
				lock( m_RunningWorkflowInstances )
				{
					m_LifetimeWorkflowInstanceCount++;

					Int32 workflowInstanceCount = WorkflowInstanceCount;
					if( workflowInstanceCount > m_PeakWorkflowInstanceCount )
						m_PeakWorkflowInstanceCount = workflowInstanceCount;
				}
			}

			if (OnWorkflowInstanceStarted != null)
				OnWorkflowInstanceStarted(WorkFlowInstance, WorkFlowInstance.WorkFlow.Name);
			WorkFlowInstance.Execute();
		}
		#region public
		/// <summary>
		/// Stops a running instance, or cancels a queued request, whose ID matches ignoring case. A
		/// queued request is removed and reported through the ended handler with a Canceled result,
		/// so listeners see it end and both queues are re-examined. Requests in the priority queue
		/// are not searched, and exceptions in either step are swallowed.
		/// </summary>
		public void StopWorkFlowInstance(string WorkflowInstanceID)
		{
			lock (m_RunningWorkflowInstances)
			{
				try
				{
					// Every matching instance is stopped, not just the first.
					foreach (KeyValuePair<string, RunningWorkFlowInstance> KVP in m_RunningWorkflowInstances)
					{
						RunningWorkFlowInstance rw = KVP.Value;
						if (rw.ID.ToLower() == WorkflowInstanceID.ToLower())
							rw.Stop();
					}
				}
				catch (Exception e)
				{ }
			}

			// The load-queue lock is taken only after the running-instance lock has been released.
			lock (m_QueuedWorkflowMessages)
			{
				try
				{
					for (int i = 0; i < m_QueuedWorkflowMessages.Count; i++)
					{
						BeginWorkflowNotification queuedWorkflow = m_QueuedWorkflowMessages[i];
						// Queued requests are matched by the ID of the instance built for them in
						// StartWorkflowPart1; only the first match is removed.
						if (queuedWorkflow.RunningWorkflowInstance.ID.ToLower() == WorkflowInstanceID.ToLower())
						{
							m_QueuedWorkflowMessages.RemoveAt(i);
							#region log
							AutomationObjectRunResult WorkFlowRunResult = new AutomationObjectRunResult(WorkflowInstanceID, AutomationObjectRunResultType.Canceled, string.Empty, null);
							#endregion log
							// Runs with the load-queue lock held; the queue re-examination it
							// triggers runs on Tasks, which wait for this lock instead of
							// re-entering it.
							WorkflowInstance_OnWorkflowInstanceEnded(queuedWorkflow.RunningWorkflowInstance, queuedWorkflow.WorkFlow.ID, queuedWorkflow.WorkFlow.Name, WorkFlowRunResult);
							break;
						}
					}
				}
				catch (Exception e)
				{ }
			}
		}

		/// <summary>
		/// Stops every registered instance whose status is Paused, PausedOnBreakpoint, Queued or
		/// Running and leaves the rest. It walks a copy so the dictionary may change as instances
		/// stop, and logs any exception as information.
		/// </summary>
		public void StopAllWorkFlows()
		{
			lock (m_RunningWorkflowInstances)
			{
				try
				{
					foreach (KeyValuePair<string, RunningWorkFlowInstance> KVP in m_RunningWorkflowInstances.ToList())
					{
						RunningWorkFlowInstance rw = KVP.Value;
                        if ((rw.Status == WorkFlowItemExecutionStatus.Paused) || 
                            (rw.Status == WorkFlowItemExecutionStatus.PausedOnBreakpoint) ||
                            (rw.Status == WorkFlowItemExecutionStatus.Queued) ||
                            (rw.Status == WorkFlowItemExecutionStatus.Running)
                            )
                            rw.Stop();
					}
				}
                catch (Exception ex)
                {
                    StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", "Error stopping all workflows: " + ex.Message + ".\n" + ex.StackTrace, EventLogEntryType.Information);
                }
			}
		}

		/// <summary>
		/// Exact-key lookup; an unknown instance ID is ignored.
		/// </summary>
		public void StopWorkflowItemInstance(string WorkflowInstanceID, string WorkflowItemInstanceID)
		{
			lock (m_RunningWorkflowInstances)
			{
				if (m_RunningWorkflowInstances.ContainsKey(WorkflowInstanceID))
				{
					RunningWorkFlowInstance WorkFlowInstance = m_RunningWorkflowInstances[WorkflowInstanceID];
					WorkFlowInstance.StopRunningWorkFlowItemInstance( WorkflowItemInstanceID );
				}
			}
		}

		public void PauseWorkflowInstance(string WorkflowInstanceID)
		{
			lock (m_RunningWorkflowInstances)
			{
				if (m_RunningWorkflowInstances.ContainsKey(WorkflowInstanceID))
				{
					RunningWorkFlowInstance WorkFlowInstance = m_RunningWorkflowInstances[WorkflowInstanceID];
					WorkFlowInstance.PauseWorkFlowInstance();
				}
			}
		}

		public void PauseWorkflowItemInstance_Old(string WorkflowInstanceID, string WorkflowItemInstanceID)
		{
			lock (m_RunningWorkflowInstances)
			{
				if (m_RunningWorkflowInstances.ContainsKey(WorkflowInstanceID))
				{
					RunningWorkFlowInstance WorkFlowInstance = m_RunningWorkflowInstances[WorkflowInstanceID];
					WorkFlowInstance.PauseWorkFlowItemInstance(WorkflowItemInstanceID);
				}
			}
		}

		/// <summary>
		/// With a blank instance ID the item instance is looked for in every running instance, and
		/// only the first instance holding it is paused.
		/// </summary>
		public void PauseWorkflowItemInstance( string WorkflowInstanceID, string WorkflowItemInstanceID )
		{
			lock( m_RunningWorkflowInstances )
			{
				if( !string.IsNullOrWhiteSpace( WorkflowInstanceID ) )
				{
					if( m_RunningWorkflowInstances.ContainsKey( WorkflowInstanceID ) )
					{
						RunningWorkFlowInstance WorkFlowInstance = m_RunningWorkflowInstances[WorkflowInstanceID];
						WorkFlowInstance.PauseWorkFlowItemInstance( WorkflowItemInstanceID );
					}
				}
				else
				{
					foreach( RunningWorkFlowInstance WorkFlowInstance in m_RunningWorkflowInstances.Values )
					{
						if( WorkFlowInstance.RunningWorkflowItems.ContainsKey( WorkflowItemInstanceID ) )
						{
							WorkFlowInstance.PauseWorkFlowItemInstance( WorkflowItemInstanceID );
							break;
						}
					}
				}
			}
		}

		public void ResumeWorkflowInstance(string WorkflowInstanceID)
		{
			lock (m_RunningWorkflowInstances)
			{
				if (m_RunningWorkflowInstances.ContainsKey(WorkflowInstanceID))
				{
					RunningWorkFlowInstance WorkFlowInstance = m_RunningWorkflowInstances[WorkflowInstanceID];
					WorkFlowInstance.ResumeWorkFlowInstance();
				}
			}
		}

		public void ResumeWorkflowItemInstance_Old(string WorkflowInstanceID, string WorkflowItemInstanceID)
		{
			lock (m_RunningWorkflowInstances)
			{
				if (m_RunningWorkflowInstances.ContainsKey(WorkflowInstanceID))
				{
					RunningWorkFlowInstance WorkFlowInstance = m_RunningWorkflowInstances[WorkflowInstanceID];
					WorkFlowInstance.ResumeWorkFlowItemInstance(WorkflowItemInstanceID);
				}
			}
		}

		/// <summary>
		/// With a blank instance ID the item instance is looked for in every running instance, and
		/// only the first instance holding it is resumed.
		/// </summary>
		public void ResumeWorkflowItemInstance( string WorkflowInstanceID, string WorkflowItemInstanceID )
        {
            lock( m_RunningWorkflowInstances )
            {
                if( !string.IsNullOrWhiteSpace( WorkflowInstanceID ) )
                {
                    if( m_RunningWorkflowInstances.ContainsKey( WorkflowInstanceID ) )
                    {
                        RunningWorkFlowInstance WorkFlowInstance = m_RunningWorkflowInstances[WorkflowInstanceID];
                        WorkFlowInstance.ResumeWorkFlowItemInstance( WorkflowItemInstanceID );
                    }
                }
                else
                {
                    foreach( RunningWorkFlowInstance WorkFlowInstance in m_RunningWorkflowInstances.Values )
                    {
                        if( WorkFlowInstance.RunningWorkflowItems.ContainsKey( WorkflowItemInstanceID ) )
                        {
                            WorkFlowInstance.ResumeWorkFlowItemInstance( WorkflowItemInstanceID );
                            break;
                        }
                    }
                }
            }
        }

		public void StepWorkflowItem(string WorkflowInstanceID, string WorkflowItemID)
		{
			lock (m_RunningWorkflowInstances)
			{
				if (m_RunningWorkflowInstances.ContainsKey(WorkflowInstanceID))
				{
					RunningWorkFlowInstance WorkFlowInstance = m_RunningWorkflowInstances[WorkflowInstanceID];
					WorkFlowInstance.StepWorkFlowItem(WorkflowItemID);
				}
			}
		}

		public void AddWorkflowBreakpoint(string WorkflowInstanceID, string WorkflowItemID, BreakpointType Type)
		{
			lock (m_RunningWorkflowInstances)
			{
				if (m_RunningWorkflowInstances.ContainsKey(WorkflowInstanceID))
				{
					RunningWorkFlowInstance WorkFlowInstance = m_RunningWorkflowInstances[WorkflowInstanceID];
					WorkFlowInstance.AddWorkflowBreakpoint(WorkflowInstanceID, WorkflowItemID, Type);
				}
			}
		}

		public void RemoveWorkflowBreakpoint(string WorkflowInstanceID, string WorkflowItemID)
		{
			lock (m_RunningWorkflowInstances)
			{
				if (m_RunningWorkflowInstances.ContainsKey(WorkflowInstanceID))
				{
					RunningWorkFlowInstance WorkFlowInstance = m_RunningWorkflowInstances[WorkflowInstanceID];
					WorkFlowInstance.RemoveWorkflowBreakpoint(WorkflowInstanceID, WorkflowItemID);
				}
			}
		}
		#endregion

		/// <summary>
		/// Server-wide check against m_MaxRunningWorkflowInstances, counting every registered
		/// instance, editor ones included. A cap of 5 with 5 registered gives 5 - 5 = 0, not above
		/// zero, so false; a cap of 0 gives true.
		/// </summary>
		private bool CanStartWorkflow()
		{
			bool result = false;

			if (m_MaxRunningWorkflowInstances > 0 && !(m_MaxRunningWorkflowInstances - m_RunningWorkflowInstances.Count > 0))
			{
				result = false;
			}
			else
			{
				result = true;
			}

			return result;
		}

		/// <summary>
		/// Final gate run by the start loop for each notification. Editor-instance runs and
		/// sub-workflows bypass both queues; other requests go to the priority queue if their own
		/// limit is still full, to the load queue if the server cap is reached, and otherwise start
		/// on a new Task.
		/// </summary>
		private void ProcessStartWorkflowMessage(BeginWorkflowNotification theStartWorkflowMessage)
		{
			bool startWorkflow = false;

			if (theStartWorkflowMessage.WorkFlow.ParentID == "{7A6D4D66-90FF-404D-807B-97C403F6198A}") // ConstructType.EditorWorkflowInstance
			{
				startWorkflow = true;
			}
			else if (theStartWorkflowMessage.EmbeddedWorkflowParameters != null)
			{
				//This is a sub-workflow. We'll treat it like a editor agent workflow and always run it
				startWorkflow = true;
			}
			else
			{
				// The priority check comes first, so a request held for its own limit does not
				// enter the load queue until EvaluateWorkflowPriorityQueue moves it there.
				if (HasExceededWorkflowPriorityLimits(theStartWorkflowMessage))
				{
					AddWorkflowToPriorityQueue(theStartWorkflowMessage);

					RunningWorkflowItemInstanceInfo info = GetRunningWorkflowItemInstanceInfoLoggingPrototype(theStartWorkflowMessage);
					info.Status = WorkFlowItemExecutionStatus.Queued;
					info.Notes = "Workflow '" + theStartWorkflowMessage.WorkFlow.Name + "' queued due to priority settings.";
					if (!InfoManagerConstants.MASTER_SWITCH)
						m_LoggingManager.LogConstructQueuedEvent(info, theStartWorkflowMessage.ReportingConnectionID);
					else
						m_LoggingManager.LogExecutionEvent(info, theStartWorkflowMessage.ReportingConnectionID);
				}
				// Check the Load Management options
				else if (!CanStartWorkflow())
				{
					#region queue workflow
					lock (m_QueuedWorkflowMessages)
					{
						m_QueuedWorkflowMessages.Add(theStartWorkflowMessage);
					}

					RunningWorkflowItemInstanceInfo logInfo = new RunningWorkflowItemInstanceInfo();
					logInfo.WorkflowID = theStartWorkflowMessage.WorkFlow.ID;
					logInfo.WorkflowName = theStartWorkflowMessage.WorkFlow.Name;
					// RunningWorkflowInstance is still set here, as StartWorkflowPart2 has not yet
					// taken it; queued entries log the workflow and instance IDs in the item
					// fields as well.
					logInfo.WorkflowInstanceID = theStartWorkflowMessage.RunningWorkflowInstance.ID;
					logInfo.WorkflowItemID = theStartWorkflowMessage.WorkFlow.ID;
					logInfo.WorkflowItemInstanceID = theStartWorkflowMessage.RunningWorkflowInstance.ID;
					logInfo.ConstructType = ConstructType.Workflow;
					logInfo.ConstructID = theStartWorkflowMessage.WorkFlow.ID;
					logInfo.ConstructName = theStartWorkflowMessage.WorkFlow.Name;
					logInfo.AgentID = string.Empty;
					logInfo.AgentName = string.Empty;
					logInfo.StartedAt = DateTime.UtcNow;
					logInfo.EndedAt = DateTime.UtcNow;
					logInfo.TransactionID = theStartWorkflowMessage.TransactionID;

					logInfo.Status = WorkFlowItemExecutionStatus.Queued;
					logInfo.Notes = string.Format("Workflow '{0}' queued.", theStartWorkflowMessage.WorkFlow.Name);
					if (!InfoManagerConstants.MASTER_SWITCH)
						m_LoggingManager.LogConstructQueuedEvent(logInfo, theStartWorkflowMessage.ReportingConnectionID);
					else
						m_LoggingManager.LogExecutionEvent(logInfo, theStartWorkflowMessage.ReportingConnectionID);
					#endregion
				}
				else
				{
					startWorkflow = true;
				}
			}

			if (startWorkflow)
			{
				Object[] paramArray = new Object[1];
				paramArray[0] = theStartWorkflowMessage;
				// As configured this uses Task.Factory.StartNew, so the start loop goes on to the
				// next notification without waiting for the workflow.
				if (ENABLE_SPAWNWORKFLOW_MULTITHREADING)
				{
					if (!USE_TASKS_FOR_WORKFLOWS)
						ThreadPool.QueueUserWorkItem(StartWorkflowPart2, paramArray);
					else
						Task.Factory.StartNew( () => StartWorkflowPart2( theStartWorkflowMessage ) );
				}
				else
					StartWorkflowPart2(theStartWorkflowMessage);
			}
		}

		/// <summary>
		/// Blocks on the start collection and handles each notification in arrival order on this
		/// one thread. After Stop calls CompleteAdding the enumeration ends once the collection is
		/// empty, and the outer loop exits once m_Terminated is set.
		/// </summary>
		private void StartWorkflowProcessingLoop2()
		{
			while (!m_Terminated)
			{
				foreach (BeginWorkflowNotification message in m_StartWorkflowNotifications2.GetConsumingEnumerable())
					ProcessStartWorkflowMessage(message);
			}
		}

		/// <summary>
		/// Polling variant: handles the list under its lock every millisecond, so producers wait
		/// while a batch is processed.
		/// </summary>
		private void StartWorkflowProcessingLoop1()
		{
			while (!m_Terminated)
			{
				lock (m_StartWorkflowNotifications1)
				{
					foreach (BeginWorkflowNotification message in m_StartWorkflowNotifications1)
						ProcessStartWorkflowMessage(message);
					m_StartWorkflowNotifications1.Clear();
				}

				Thread.Sleep(1);
			}
		}

		/// <summary>
		/// Registers the slot an item's result will fill. In the direct mode used here the key is
		/// the item instance ID, and a second registration with the same ID makes Dictionary.Add
		/// throw ArgumentException.
		/// </summary>
		private void AddPendingNotification(WorkflowItemFinishedNotification thePendingNotification)
		{
			if (USE_RESULT_PROCESSING_LOOP)
			{
				if (!USE_BLOCKINGCOLLECTION_FOR_LOOPS)
				{
					lock (m_PendingNotifications1)
					{
						m_PendingNotifications1.Add(thePendingNotification);
					}
				}
				else
				{
					lock (m_PendingNotifications2)
					{
						m_PendingNotifications2.Add(thePendingNotification);
					}
				}
			}
			else
			{
				lock (m_PendingNotifications3)
				{
					m_PendingNotifications3.Add(thePendingNotification.RunningWorkFlowItemInstanceID, thePendingNotification);
				}
			}
		}

		/// <summary>
		/// Finds the owning instance under the lock but delivers the result outside it; if the
		/// instance has gone, the result is dropped. The notification is emptied afterwards either
		/// way.
		/// </summary>
		private void ProcessPendingMessage(WorkflowItemFinishedNotification PendingMessage)
		{
			RunningWorkFlowInstance WorkFlowInstance = null;
			lock (m_RunningWorkflowInstances)
			{
				if (m_RunningWorkflowInstances.ContainsKey(PendingMessage.RunningWorkFlowInstanceID))
					WorkFlowInstance = m_RunningWorkflowInstances[PendingMessage.RunningWorkFlowInstanceID];
			}

			string ItemInstanceID = PendingMessage.RunningWorkFlowItemInstanceID;
			AutomationObjectRunResult RunResult = PendingMessage.Result;

			if (WorkFlowInstance != null)
				WorkFlowInstance.ProcessWorkflowItemInstanceCompletion(ItemInstanceID, RunResult);

			PendingMessage.CleanUp();
		}

		/// <summary>
		/// Takes each slot from the blocking collection; a slot still without a result is put back
		/// at the end to be seen again.
		/// </summary>
		private void ObjectResultProcessingLoop2()
		{
			while (!m_Terminated)
			{
				foreach (WorkflowItemFinishedNotification PendingMessage in m_PendingNotifications2.GetConsumingEnumerable())
				{
					if (PendingMessage.Result != null)
					{
						ProcessPendingMessage(PendingMessage);
					}
					else
					{
						//results not yet processed, task notified a little too soon, this task must return the notification to the 2nd collection for reprocessing
						m_PendingNotifications2.Add(PendingMessage);
					}
				}
			}
		}

		/// <summary>
		/// Polling variant over the list, used only when USE_RESULT_PROCESSING_LOOP is set and
		/// blocking collections are off.
		/// </summary>
		private void ObjectResultProcessingLoop1()
		{
			while (!m_Terminated)
			{
				lock (m_PendingNotifications1)
				{
					foreach (WorkflowItemFinishedNotification PendingMessage in m_PendingNotifications1)
					{
						if (PendingMessage.Result != null)
						{
							ProcessPendingMessage(PendingMessage);
						}
					}
					m_PendingNotifications1.Clear();
				}
				Thread.Sleep(1);
			}
		}

		/// <summary>
		/// The new algo is able to act on the event directly so no polling is required
		/// </summary>
		public void PostAutomationObjectResult(AutomationObjectRunResult RunResult)
		{
			// In the loop modes the result is only attached to its matching slot for the loop to
			// deliver. In the direct mode used here it is delivered at once on the caller's
			// thread, with the dictionary lock held, and the slot is removed. A result whose
			// instance ID has no registered slot is ignored.
			if (USE_RESULT_PROCESSING_LOOP)
			{
				if (!USE_BLOCKINGCOLLECTION_FOR_LOOPS)
				{
					lock (m_PendingNotifications1)
					{
						foreach (WorkflowItemFinishedNotification PendingMessage in m_PendingNotifications1)
						{
							if (PendingMessage.RunningWorkFlowItemInstanceID == RunResult.InstanceID)
							{
								PendingMessage.Result = RunResult;
								PendingMessage.Pending = false;
							}
						}
					}
				}
				else
				{
					lock (m_PendingNotifications2)
					{
						foreach (WorkflowItemFinishedNotification PendingMessage in m_PendingNotifications2)
						{
							if (PendingMessage.RunningWorkFlowItemInstanceID == RunResult.InstanceID)
							{
								PendingMessage.Result = RunResult;
								PendingMessage.Pending = false;
							}
						}
					}
				}
			}
			else
			{
				lock (m_PendingNotifications3)
				{
					if (m_PendingNotifications3.ContainsKey(RunResult.InstanceID))
					{
						WorkflowItemFinishedNotification PendingMessage = m_PendingNotifications3[RunResult.InstanceID];
						PendingMessage.Result = RunResult;
						ProcessPendingMessage(PendingMessage);
						m_PendingNotifications3.Remove(RunResult.InstanceID);
					}
				}
			}
		}
		#endregion

		#region information retrieval methods
		/// <summary>
		/// Returns null for an unknown ID, because the indexer's KeyNotFoundException is caught.
		/// </summary>
		public RunningWorkFlowInstance GetRunningWorkflowInstance(string WorkflowInstanceID)
		{
			RunningWorkFlowInstance Result = null;

			lock (m_RunningWorkflowInstances)
			{
				try
				{
					Result = m_RunningWorkflowInstances[WorkflowInstanceID];
				}
				catch { }
			}

			return Result;
		}

		/// <summary>
		/// Returns a snapshot list, so callers may stop or remove instances while iterating it.
		/// </summary>
		public List<RunningWorkFlowInstance> GetRunningWorkflowInstances()
		{
			List<RunningWorkFlowInstance> Result = new List<RunningWorkFlowInstance>();

			lock (m_RunningWorkflowInstances)
			{
				foreach (RunningWorkFlowInstance RWI in m_RunningWorkflowInstances.Values)
				{
					Result.Add(RWI);
				}
			}

			return Result;
		}

		private void RemoveWorkflowInstanceFromList(RunningWorkFlowInstance Instance)
		{
			lock (m_RunningWorkflowInstances)
			{
				m_RunningWorkflowInstances.Remove(Instance.ID);
			}
		}

		/// <summary>
		/// Searches every instance and returns the first item instance with that ID, or null;
		/// exceptions from single instances are skipped.
		/// </summary>
		RunningWorkFlowItemInstance GetWorkflowItemInstance(string WorkflowItemInstanceID)
		{
			RunningWorkFlowItemInstance Result = null;

			lock (m_RunningWorkflowInstances)
			{
				try
				{
					foreach (RunningWorkFlowInstance RWI in m_RunningWorkflowInstances.Values)
					{
						try
						{
							RunningWorkFlowItemInstance RWII = RWI.GetRunningWorkflowItemInstance(WorkflowItemInstanceID);
							if (RWII != null)
							{
								Result = RWII;
								break;
							}
						}
						catch
						{ }
					}
				}
				catch
				{ }
			}

			return Result;
		}

		/// <summary>
		/// Returns false when no running instance holds the item instance.
		/// </summary>
		public Boolean UpdateRunningWorkFlowItemInstanceStatus(string WorkflowItemInstanceID, WorkFlowItemExecutionStatus NewStatus)
		{
			Boolean Result = false;
			RunningWorkFlowItemInstance RWII = GetWorkflowItemInstance(WorkflowItemInstanceID);
			if (RWII != null)
			{
				RWII.Status = NewStatus;
				Result = true;
			}
			return Result;
		}

		public Boolean UpdateRunningWorkFlowItemInstanceStatus(string WorkflowItemInstanceID, WorkFlowItemExecutionStatus NewStatus, string StatusText)
		{
			Boolean Result = false;
			RunningWorkFlowItemInstance RWII = GetWorkflowItemInstance(WorkflowItemInstanceID);
			if (RWII != null)
			{
				RWII.Status = NewStatus;
				RWII.StatusText = StatusText;
				Result = true;
			}
			return Result;
		}

		public Boolean UpdateRunningWorkFlowItemInstanceProgress(string WorkflowItemInstanceID, UInt32 Progress)
		{
			Boolean Result = false;
			RunningWorkFlowItemInstance RWII = GetWorkflowItemInstance(WorkflowItemInstanceID);
			if (RWII != null)
			{
				RWII.ProgressPercentage = Progress;
				Result = true;
			}
			return Result;
		}
		#endregion

		#region composite methods
		/// <summary>
		/// Each composite lookup returns null when no handler is attached.
		/// </summary>
		private WorkflowPropertiesConstruct GetCompositeWorkflowProperties(string WorkflowID, string ServerID, WorkflowPropertiesConstruct Prototype)
		{
			WorkflowPropertiesConstruct Result = null;

			if (OnGetCompositeWorkflowProperties != null)
				Result = OnGetCompositeWorkflowProperties(WorkflowID, ServerID, Prototype);

			return Result;
		}

		private WorkflowItemPropertiesConstruct GetCompositeWorkflowItemProperties(string WorkflowItemID, string WorkflowID, string ServerID, WorkflowItemPropertiesConstruct Prototype)
		{
			WorkflowItemPropertiesConstruct Result = null;

			if (OnGetCompositeWorkflowItemProperties != null)
				Result = OnGetCompositeWorkflowItemProperties(WorkflowItemID, WorkflowID, ServerID, Prototype);

			return Result;
		}

		private List<ExclusionPeriod> GetCompositeExclusions(String ConstructID, String WorkflowID, String ServerID, Boolean Trim, ConstructType SourceType)
		{
			List<ExclusionPeriod> Result = null;

			if(OnGetCompositeExclusions != null)
				Result = OnGetCompositeExclusions(ConstructID, WorkflowID, ServerID, Trim, SourceType);

			return Result;
		}
		#endregion

        #region expression evaluation methods                

        /// <summary>
        /// Evaluates each expression in the given instance's variable engine; an empty result,
        /// which the engine gives on errors, keeps the expression text, so "abc" in gives "abc"
        /// out.
        /// </summary>
        public List<string> EvaluateExpressions(string WorkflowInstanceID, List<string> Expressions)
        {
            List<string> Result = new List<string>();
            foreach (string exp in Expressions)
            {
                // returns string.empty if there are errors
                string res = m_VariableEngineManager.EvaluateComplexExpression(WorkflowInstanceID, exp);

				if (string.IsNullOrEmpty(res))
					res = exp;
				Result.Add(res);
            }

            return Result;
        }

        /// <summary>
        /// Evaluates outside any running workflow: creates a temporary variable engine, loads the
        /// server constants into it, evaluates, then uninitialises it.
        /// </summary>
        public List<string> EvaluateExpressions(List<string> Expressions)
        {
            List<string> Result = new List<string>();
            // The ID of a new FolderConstruct names the temporary engine.
            string TempWorkflowInstanceID = new FolderConstruct().ID;
            #region wait for slot

            // Up to 10 tries 100 ms apart, about one second in all; if none succeeds a
            // NullReferenceException is thrown.
            Int32 attempts = 0;
            Int32 max = 10;
            while (attempts < max)
            {
                Boolean result = false;
                result = m_VariableEngineManager.CreateAndInitializeVariableEngine(TempWorkflowInstanceID);

                if (!result)
                {
                    Thread.Sleep(100);
                    attempts++;
                }
                else
                {
                    attempts = 0;
                    break;
                }
            }

            if (attempts == max)
                throw new NullReferenceException();

            #endregion
            if (OnGetServerPropertiesConstruct != null)
            {
                ServerPropertiesConstruct theServerProperties = OnGetServerPropertiesConstruct();
                if (theServerProperties != null)
                {
                    // Server constants are copied into an ArrayList for the engine; without server
                    // properties the engine gets none.
                    ArrayList theConstants = new ArrayList(theServerProperties.Constants);
                    m_VariableEngineManager.CreateServerConstants(TempWorkflowInstanceID, theConstants);
                }
            }

            Result = EvaluateExpressions(TempWorkflowInstanceID, Expressions);

            m_VariableEngineManager.UninitializeVariableEngine(TempWorkflowInstanceID);

            return Result;
        }
        #endregion

        #region load management methods
        /// <summary>
        /// Runs on a Task. Under the load-queue lock it starts queued requests oldest first, each
        /// synchronously, while CanStartWorkflow allows; each start registers its instance before
        /// the cap is checked again. With a cap of 4, 2 registered and 3 queued, two start and one
        /// stays.
        /// </summary>
        public void ExamineWorkflowQueue()
        {
            Task.Factory.StartNew( () =>
            {
            lock (m_QueuedWorkflowMessages)
            {
                if (m_QueuedWorkflowMessages.Count > 0)
                {
                    while (CanStartWorkflow() && m_QueuedWorkflowMessages.Count > 0)
                    {
                        BeginWorkflowNotification theQueueWorkflowMessage = m_QueuedWorkflowMessages[0];
                        m_QueuedWorkflowMessages.RemoveAt(0);

                        Object[] paramArray = new Object[1];
                        paramArray[0] = theQueueWorkflowMessage;

                        // responsible for generating workflow instances
                        StartWorkflowPart2(theQueueWorkflowMessage);
                    }
                }
            }
            } );
        }
        
        /// <summary>
        /// Empties the load queue, logging each request as blocked; it iterates an array copy so
        /// removing from the list during the pass is allowed.
        /// </summary>
        protected void ClearWorkflowQueue()
        {
        	lock (m_QueuedWorkflowMessages)
        	{
        	    try
        	    {
					BeginWorkflowNotification[] queuedMessages = m_QueuedWorkflowMessages.ToArray();
        	
        	        foreach (BeginWorkflowNotification queuedMessage in queuedMessages)
        	        {
        	            bool success = m_QueuedWorkflowMessages.Remove(queuedMessage);
        	
        	            if (success)
        	            {
							RunningWorkflowItemInstanceInfo blockedWorkflowInfo = GetRunningWorkflowItemInstanceInfoLoggingPrototype(queuedMessage);
							if (blockedWorkflowInfo != null)
							{
								blockedWorkflowInfo.Status = WorkFlowItemExecutionStatus.Blocked;
								blockedWorkflowInfo.Notes = string.Format("Workflow '{0}' was removed from the queue due to a workflow stoppage event.", queuedMessage.WorkFlow.Name);

								// The failure action's integer value is passed as the log option.
								m_LoggingManager.LogConstructBlockedEvent(blockedWorkflowInfo, blockedWorkflowInfo.Notes, (Int32)queuedMessage.WorkFlowProperties.WorkflowFailureAction, string.Empty);
							}
						}
						else
						{
							StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", "Failed to remove workflow from workflow queue.", EventLogEntryType.Warning);
						}
					}
				}
				catch (Exception ex)
				{
					StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", string.Format("Error clearing the load managment queue: {0}.\n{1}", ex, ex.StackTrace), EventLogEntryType.Error);
				}
			}
		}

		/// <summary>
		/// Parks a request whose own limit is full. HoldAndStopRunningInstancesThenStart and
		/// HoldAndRetry get a one-shot timer of PriorityWaitTimeOut minutes; if it fires first, the
		/// former clears the load queue, stops all instances and starts the request, while the
		/// latter drops it with a blocked log. Other actions wait without a timer.
		/// </summary>
		protected void AddWorkflowToPriorityQueue(BeginWorkflowNotification theStartWorkflowMessage)
		{
			if (theStartWorkflowMessage == null)
			{
				throw new System.ArgumentNullException("theStartWorkflowMessage", "Parameter cannot be null.");
			}
			PriorityQueueWorkflow queueItem = new PriorityQueueWorkflow();
			queueItem.WorkflowNotification = theStartWorkflowMessage;
			// Each timer handler captures its own queue entry, so the elapsed handler removes
			// exactly that entry.
			switch (theStartWorkflowMessage.WorkFlowProperties.PriorityAction)
			{
				case PriorityAction.HoldAndStopRunningInstancesThenStart:
					queueItem.Timer = GetWorkflowPriorityTimer(theStartWorkflowMessage.WorkFlowProperties.PriorityWaitTimeOut);
                    queueItem.Timer.Elapsed += (object sender, ElapsedEventArgs e) =>
                    {
                        WorkflowInstance_OnQueueTimerElapsed(queueItem);
                    };

					break;
				case PriorityAction.HoldAndRetry:
                    queueItem.Timer = GetWorkflowPriorityTimer(theStartWorkflowMessage.WorkFlowProperties.PriorityWaitTimeOut);
                    queueItem.Timer.Elapsed += (object sender, ElapsedEventArgs e) =>
                    {
                        WorkflowInstance_OnHoldTimerElapsed(queueItem);
                    };
                    break;
				default:
					queueItem.Timer = null;
					break;
			}
			
			try
			{
				lock (m_PriorityQueuedWorkflowMessages)
				{
					m_PriorityQueuedWorkflowMessages.Add(queueItem);
				}

				// The timer starts only after the entry is in the list, so an early elapse finds
				// it there.
				if (queueItem.Timer != null)
				{
					queueItem.Timer.Start();
				}
				// Re-sorting puts hold-and-stop entries first; List.Sort is not stable, so entries
				// that compare equal may change order among themselves.
				if (m_PriorityQueuedWorkflowMessages.Count > 1)
				{
					lock (m_PriorityQueuedWorkflowMessages)
					{
						m_PriorityQueuedWorkflowMessages.Sort(WorkflowManager.PriorityQueueWorkflow.CompareQueuePriorityActions);
					}
				}
			}
			catch (Exception ex)
			{
				StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", string.Format("Error updating priority queue: {0}.\n{1}", ex, ex.StackTrace), EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// Converts minutes to a one-shot timer; values outside 1 to 999 throw
		/// ArgumentOutOfRangeException. Example: 5 minutes gives 5 × 60000 = 300000 ms; at 999 the
		/// product, 59940000, still fits in Int32.
		/// </summary>
		protected System.Timers.Timer GetWorkflowPriorityTimer(Int32 minutes)
		{
			if (minutes < 1 || minutes > 999)
			{
				throw new System.ArgumentOutOfRangeException("minutes", minutes, "Exceeds allowable range. Vaule must be between 0 and 1000.");
			}
			Int32 milliseconds = minutes * ONE_MINUTE;
			System.Timers.Timer timer = new System.Timers.Timer((double)milliseconds);
			timer.AutoReset = false;
			return timer;
		}

		/// <summary>
		/// True when running non-editor instances plus load-queued requests are below the maximum;
		/// a maximum of zero or less, or a counting error, gives false. Example: maximum 3 with 1
		/// running and 1 queued gives 2 &lt; 3, true.
		/// </summary>
		protected bool IsBelowAnyInstanceMax(int maxInstanceCount)
		{
			bool isBelow;

			if (maxInstanceCount <= 0)
			{
				isBelow = false;
			}
			else
			{
				try
				{
					isBelow = WorkflowInstanceCount + QueuedWorkflowInstanceCount < maxInstanceCount;
				}
				catch (Exception ex)
				{
					StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", string.Format("Error counting in progress workflows: {0}\n{1}", ex, ex.StackTrace), EventLogEntryType.Error);
					isBelow = false;
				}
			}

			return isBelow;
		}

		/// <summary>
		/// Same rule for one workflow: its non-editor running instances plus its load-queued
		/// requests must be below the maximum. A counting error leaves that count at zero. Example:
		/// maximum 2 with one running and none queued gives 1 &lt; 2, true.
		/// </summary>
		protected bool IsBelowSameInstanceMax(string workflowID, int maxInstanceCount)
		{
			if (string.IsNullOrEmpty(workflowID))
			{
				throw new System.ArgumentException("WorkflowID cannot be null or empty.");
			}

			bool isBelow;

			if (maxInstanceCount <= 0)
			{
				isBelow = false;
			}
			else
			{
				int activeInstances = 0;
				int queuedInstances = 0;

				lock (m_RunningWorkflowInstances)
				{
					try
					{
						// IDs are compared exactly, case included.
						activeInstances = m_RunningWorkflowInstances.Values.Count(x => workflowID == x.WorkFlow.ID && x.WorkFlow.ParentID != "{7A6D4D66-90FF-404D-807B-97C403F6198A}"); // ConstructType.EditorWorkflowInstance
					}
					catch (Exception ex)
					{
						StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", string.Format("Error counting in progress workflows by ID: {0}.\n{1}", ex, ex.StackTrace), EventLogEntryType.Error);
					}
				}

				lock (m_QueuedWorkflowMessages)
				{
					try
					{
						queuedInstances = m_QueuedWorkflowMessages.Count(x => workflowID == x.WorkFlow.ID);
					}
					catch (Exception ex)
					{
						StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", string.Format("Error counting queued workflows by ID: {0}.\n{1}", ex, ex.StackTrace), EventLogEntryType.Error);
					}
				}

				isBelow = activeInstances + queuedInstances < maxInstanceCount;
			}

			return isBelow;
		}

		/// <summary>
		/// Predicate forms used by EvaluateWorkflowPriorityQueue and
		/// HasExceededWorkflowPriorityLimits; they throw on a null request or null properties.
		/// </summary>
		protected bool CanStartWorkflowAnyInstance(BeginWorkflowNotification notification)
		{
			if (notification == null || notification.WorkFlowProperties == null)
			{
				throw new System.ArgumentNullException("Notification cannot be null.");
			}
			return IsBelowAnyInstanceMax(notification.WorkFlowProperties.MaxWorkflowInstances);
		}

		protected bool CanStartWorkflowSameInstance(BeginWorkflowNotification notification)
		{
			if (notification == null || notification.WorkFlowProperties == null)
			{
				throw new System.ArgumentNullException("Notification cannot be null.");
			}
			return IsBelowSameInstanceMax(notification.WorkFlow.ID, notification.WorkFlowProperties.MaxWorkflowInstances);
		}

		/// <summary>
		/// True when the request must wait in the priority queue. Concurrency types whose integer
		/// value is outside 1 to 3 throw before any check. None, Unlimited and the Abort and
		/// stop-then-start actions return false, as StartWorkflowPart1 settles those; an error
		/// while checking also returns false, so the request goes on.
		/// </summary>
		protected bool HasExceededWorkflowPriorityLimits(BeginWorkflowNotification notification)
		{
			if (notification == null || notification.WorkFlowProperties == null)
			{
				throw new System.ArgumentNullException("Notification cannot be null.");
			}

			if ((int)notification.WorkFlowProperties.ConcurrencyType < 1 || (int)notification.WorkFlowProperties.ConcurrencyType > 3)
			{
				throw new System.ArgumentOutOfRangeException(string.Format("Unrecognized concurrency type value '{0}'", (int)notification.WorkFlowProperties.ConcurrencyType));
			}

			bool hasExceeded;
			if (notification.WorkFlowProperties.ConcurrencyType == CountLimitationType.None
				|| notification.WorkFlowProperties.ConcurrencyType == CountLimitationType.Unlimited
				|| notification.WorkFlowProperties.PriorityAction == PriorityAction.Abort
				|| notification.WorkFlowProperties.PriorityAction == PriorityAction.StopAllRunningInstancesThenStart
				|| notification.WorkFlowProperties.PriorityAction == PriorityAction.StopInstanceThenStart)
			{
				hasExceeded = false;
			}
			else
			{
				try
				{
					Predicate<BeginWorkflowNotification> canStartAnyWorkflow = new Predicate<BeginWorkflowNotification>(CanStartWorkflowAnyInstance);
					Predicate<BeginWorkflowNotification> canStartSameWorkflow = new Predicate<BeginWorkflowNotification>(CanStartWorkflowSameInstance);
					Predicate<BeginWorkflowNotification> canStart = notification.WorkFlowProperties.ConcurrencyType == CountLimitationType.AnyActiveInstance ? canStartAnyWorkflow : canStartSameWorkflow;

					// No room under the workflow's own limit means the limit is exceeded.
					hasExceeded = !canStart(notification);
				}
				catch (Exception ex)
				{
					StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", string.Format("Priority limit checking failed: {0}.\n{1}", ex, ex.StackTrace), EventLogEntryType.Error);
					hasExceeded = false;
				}
			}

			return hasExceeded;
		}
		#endregion
		#endregion

		#region events

		/// <summary>
		/// Handles an instance's end: raises the ended event, unregisters the instance, then
		/// retries or finishes it. A retry needs an Abort, Failure or Timeout result,
		/// RetryOnFailure, a run that is not a sub-workflow, and the construct's RetryCount below
		/// the allowed count; with an allowed count of 2, counts 0 and 1 retry and 2 does not.
		/// </summary>
		void WorkflowInstance_OnWorkflowInstanceEnded(RunningWorkFlowInstance WorkflowInstance, string WorkFlowItemID, string WorkFlowName, AutomationObjectRunResult RunResult)
		{
			if (OnWorkflowInstanceEnded != null)
				OnWorkflowInstanceEnded(WorkflowInstance, WorkFlowName, RunResult);

			RemoveWorkflowInstanceFromList(WorkflowInstance);

			bool restartWorkflow = false;

			if (RunResult.Result == AutomationObjectRunResultType.Abort || RunResult.Result == AutomationObjectRunResultType.Failure || RunResult.Result == AutomationObjectRunResultType.Timeout)
			{
				if (WorkflowInstance.WorkFlowProperties.RetryOnFailure)
				{
					if (WorkflowInstance.EmbeddedWorkflowParameters == null || WorkflowInstance.EmbeddedWorkflowParameters.ItemInstanceID != WorkflowInstance.ID)
					{
						//only retry if this is not an embedded workflow execution. We need to let the embedded task handle all failures there
						if( WorkflowInstance.WorkFlow.RetryCount < WorkflowInstance.WorkFlowProperties.RetryCount )
							restartWorkflow = true;
					}
				}
			}

			if (restartWorkflow)
			{
				// The retry resets the instance, waits RetryDelay seconds on this thread, and
				// re-registers and executes the same instance through StartWorkflowPart3, so its
				// handlers stay attached.
				WorkflowInstance.PrepWorkflowForRetry();

				// Incremented before the next run, so that run's end compares the updated count.
				WorkflowInstance.WorkFlow.RetryCount ++;
				Thread.Sleep(WorkflowInstance.WorkFlowProperties.RetryDelay * 1000);

				StartWorkflowPart3(WorkflowInstance);
			}
			else
			{
				// A finished sub-workflow posts its result under the parent item instance ID,
				// which fills that item's pending slot in the parent workflow.
				if (WorkflowInstance.EmbeddedWorkflowParameters != null)
				{
					string PARENTInstanceID = WorkflowInstance.EmbeddedWorkflowParameters.ItemInstanceID;
					if (!string.IsNullOrEmpty(PARENTInstanceID))
					{
						// The merged result keeps the result type, result data and variable data
						// but carries the parent's ID.
						AutomationObjectRunResult mergedResult = new AutomationObjectRunResult(PARENTInstanceID, RunResult.Result, RunResult.ResultData, RunResult.VariableData);
						PostAutomationObjectResult(mergedResult);
					}
				}
				// Cleanup happens only on the non-retry path, after the instance has left the
				// dictionary.
				WorkflowInstance.CleanUp();

				// The freed capacity is offered first to the load queue, then to the priority
				// queue; each pass runs on its own Task.
				ExamineWorkflowQueue();

				EvaluateWorkflowPriorityQueue();
			}
		}

		void WorkflowInstance_OnWorkflowInstancePaused(RunningWorkFlowInstance WorkflowInstance, string WorkFlowItemID, string WorkFlowName)
		{
			if (OnWorkflowInstancePaused != null)
				OnWorkflowInstancePaused(WorkflowInstance, WorkFlowName);
		}

		void WorkflowInstance_OnWorkflowInstanceResumed(RunningWorkFlowInstance WorkflowInstance, string WorkFlowItemID, string WorkFlowName)
		{
			if (OnWorkflowInstanceResumed != null)
				OnWorkflowInstanceResumed(WorkflowInstance, WorkFlowName);
		}

		/// <summary>
		/// Before the host is told an item started, loads what the instance needs to record the
		/// item's parameters: for processes and tasks the construct, its path, the agent and the
		/// agent properties, fetched in parallel and cached on the item instance. If the item
		/// registers itself, its result slot is created before the host starts the item.
		/// </summary>
		ConstructExecutionResult WorkflowInstance_OnWorkflowItemInstanceStarted(RunningWorkFlowInstance WorkflowInstance, RunningWorkFlowItemInstance WorkflowItemInstance, string PhysicalAgentID)
		{
			#region embedded
			switch (WorkflowItemInstance.ConstructType)
			{
				case ConstructType.Process:
					{
						ProcessConstruct Process = (ProcessConstruct)WorkflowItemInstance.RunningConstruct;
						if (Process == null)
						{
							// The construct is cached on the item instance, so later events for it
							// skip the lookup.
							Process = (ProcessConstruct)m_DataManager.GetRecord(WorkflowItemInstance.RunningConstructID, ConstructType.Process);
							WorkflowItemInstance.RunningConstruct = Process;
						}
						if (Process != null)
						{
							Task tp = Task.Factory.StartNew(() =>
							{
								// Path, agent and agent-properties lookups run as separate tasks
								// and are joined below.
								if (string.IsNullOrEmpty(Process.Path))
									Process.Path = m_DataManager.GetPath(Process);
							}, TaskCreationOptions.PreferFairness);

							AgentConstruct Agent = null;
							Task ta = Task.Factory.StartNew(() =>
							{
								Agent = (AgentConstruct)WorkflowItemInstance.Agent;
								if (Agent == null)
								{
									Agent = (AgentConstruct)m_DataManager.GetRecord(WorkflowItemInstance.AgentID, ConstructType.Agent);
									WorkflowItemInstance.Agent = Agent;
								}
							}, TaskCreationOptions.PreferFairness);

							AgentPropertiesConstruct AgentProperties = null;
							Task tap = Task.Factory.StartNew(() =>
							{
								AgentProperties = WorkflowItemInstance.AgentProperties;
								if (AgentProperties == null)
								{
									AgentProperties = OnGetAgentPropertiesConstruct(WorkflowItemInstance.AgentID);
									WorkflowItemInstance.AgentProperties = AgentProperties;
								}
							}, TaskCreationOptions.PreferFairness);

							// All lookups must finish before the parameters are updated; Agent and
							// AgentProperties are assigned inside the tasks.
							Task.WaitAll(tp, ta, tap);

							// Without an agent the process parameters are not updated.
							if (Agent != null)
								WorkflowInstance.UpdateCurrentProcessParameters(Process, Agent, 0, string.Empty);
						}
						break;
					}
				case ConstructType.Task:
					{
						TaskConstruct theTask = (TaskConstruct)WorkflowItemInstance.RunningConstruct;
						if (theTask == null)
						{
							theTask = (TaskConstruct)m_DataManager.GetRecord(WorkflowItemInstance.RunningConstructID, ConstructType.Task);
							WorkflowItemInstance.RunningConstruct = theTask;
						}
						if (theTask != null)
						{
							Task tp = Task.Factory.StartNew(() =>
							{
								if (string.IsNullOrEmpty(theTask.Path))
									theTask.Path = m_DataManager.GetPath(theTask);
							}, TaskCreationOptions.PreferFairness);

							Task t = Task.Factory.StartNew(() =>
							{
								if (string.IsNullOrEmpty(theTask.AML))
								{
									// Steps are read only when the task has none yet; the ended
									// handler reads them again every time.
									string aml = m_DataManager.GetSteps(WorkflowItemInstance.RunningConstructID);
									theTask.AML = aml;
								}
							}, TaskCreationOptions.PreferFairness);

							AgentConstruct Agent = null;
							Task ta = Task.Factory.StartNew(() =>
							{
								Agent = (AgentConstruct)WorkflowItemInstance.Agent;
								if (Agent == null)
								{
									Agent = (AgentConstruct)m_DataManager.GetRecord(WorkflowItemInstance.AgentID, ConstructType.Agent);
									WorkflowItemInstance.Agent = Agent;
								}
							}, TaskCreationOptions.PreferFairness);

							AgentPropertiesConstruct AgentProperties = null;
							Task tap = Task.Factory.StartNew(() =>
							{
								AgentProperties = WorkflowItemInstance.AgentProperties;
								if (AgentProperties == null)
								{
									AgentProperties = OnGetAgentPropertiesConstruct(WorkflowItemInstance.AgentID);
									WorkflowItemInstance.AgentProperties = AgentProperties;
								}
							}, TaskCreationOptions.PreferFairness);

							Task.WaitAll(tp, t, ta, tap);

							if (Agent != null)
							{
								WorkflowInstance.UpdateCurrentTaskParameters(theTask, Agent, 0);
								// The item inherits the instance's serialized variables and
								// persistent constants.
								WorkflowItemInstance.VariableData.Base64Serialization = WorkflowInstance.VariableData.Base64Serialization;
								WorkflowItemInstance.VariableData.PersistantConstantList = WorkflowInstance.VariableData.PersistantConstantList;
							}
						}
						break;
					}
			}
			#endregion embedded

			// Unknown is returned when no host handler is attached, and then no result slot is
			// registered either.
			ConstructExecutionResult Result = ConstructExecutionResult.Unknown;

			if (OnWorkflowItemInstanceStarted != null)
			{
				// Only items with RegisterInstance set get a result slot; its TriggerID is the
				// item's running construct ID.
				if (WorkflowItemInstance.RegisterInstance)
				{
					WorkflowItemFinishedNotification notification = new WorkflowItemFinishedNotification(WorkflowItemInstance.RunningWorkFlowInstanceID, WorkflowItemInstance.ID);
					notification.TriggerID = WorkflowItemInstance.RunningConstructID;
					AddPendingNotification(notification);
				}

				Result = OnWorkflowItemInstanceStarted(WorkflowInstance, WorkflowItemInstance, PhysicalAgentID);
			}

			return Result;
		}

		/// <summary>
		/// Pushes a finished item's outcome into its instance. Processes and tasks update their
		/// parameters with the error code once construct, path and agent are loaded, tasks
		/// re-reading their steps each time; a workflow item updates the workflow parameters. The
		/// ended event is raised afterwards.
		/// </summary>
		void WorkflowInstance_OnWorkflowItemInstanceEnded(RunningWorkFlowInstance WorkflowInstance, RunningWorkFlowItemInstance WorkflowItemInstance, int ErrorCode, string ErrorText)
		{
			switch (WorkflowItemInstance.ConstructType)
			{
				case ConstructType.Process:
					#region embedded
					{
						ProcessConstruct Process = (ProcessConstruct)WorkflowItemInstance.RunningConstruct;
						if (Process == null)
						{
							Process = (ProcessConstruct)m_DataManager.GetRecord(WorkflowItemInstance.RunningConstructID, ConstructType.Process);
							WorkflowItemInstance.RunningConstruct = Process;
						}
						if (Process != null)
						{
							Task tp = Task.Factory.StartNew(() =>
							{
								if (string.IsNullOrEmpty(Process.Path))
									Process.Path = m_DataManager.GetPath(Process);
							}, TaskCreationOptions.PreferFairness);
							

							AgentConstruct Agent = null;
							Task ta = Task.Factory.StartNew(() =>
							{
								Agent = (AgentConstruct)WorkflowItemInstance.Agent;
								if (Agent == null)
								{
									Agent = (AgentConstruct)m_DataManager.GetRecord(WorkflowItemInstance.AgentID, ConstructType.Agent);
									WorkflowItemInstance.Agent = Agent;
								}
							}, TaskCreationOptions.PreferFairness);
							Task.WaitAll(tp, ta);

							if(Agent!=null)
								WorkflowInstance.UpdateProcessParameters(Process, Agent, ErrorCode, WorkflowItemInstance.Output );
						}
					}
					#endregion embedded
					break;
				case ConstructType.Task:
					#region embedded
					{
						TaskConstruct theTask = (TaskConstruct)WorkflowItemInstance.RunningConstruct;
						if (theTask == null)
						{
							theTask = (TaskConstruct)m_DataManager.GetRecord(WorkflowItemInstance.RunningConstructID, ConstructType.Task);
							WorkflowItemInstance.RunningConstruct = theTask;
						}
						if (theTask != null)
						{
							Task tp = Task.Factory.StartNew(() =>
							{
								if (string.IsNullOrEmpty(theTask.Path))
									theTask.Path = m_DataManager.GetPath(theTask);
							}, TaskCreationOptions.PreferFairness);
							

							Task t = Task.Factory.StartNew(() =>
							{
								string aml = m_DataManager.GetSteps(theTask.ID);
								theTask.AML = aml;
							}, TaskCreationOptions.PreferFairness);

							

							AgentConstruct Agent = null;
							Task ta = Task.Factory.StartNew(() =>
							{
								Agent = (AgentConstruct)WorkflowItemInstance.Agent;
								if (Agent == null)
								{
									Agent = (AgentConstruct)m_DataManager.GetRecord(WorkflowItemInstance.AgentID, ConstructType.Agent);
									WorkflowItemInstance.Agent = Agent;
								}
							}, TaskCreationOptions.PreferFairness);
							Task.WaitAll(tp, t, ta);

							if (Agent != null)
								WorkflowInstance.UpdateTaskParameters(theTask, Agent, ErrorCode);
						}
                    }
					#endregion embedded
					break;
				case ConstructType.Workflow:
					{
						WorkFlowConstruct theWorkFlow = (WorkFlowConstruct)WorkflowItemInstance.RunningConstruct;
						if (theWorkFlow == null)
						{
							theWorkFlow = (WorkFlowConstruct)m_DataManager.GetRecord(WorkflowItemInstance.RunningConstructID, ConstructType.Workflow);
							WorkflowItemInstance.RunningConstruct = theWorkFlow;
						}
						if (theWorkFlow != null)
						{
							if (string.IsNullOrEmpty(theWorkFlow.Path))
								theWorkFlow.Path = m_DataManager.GetPath(theWorkFlow);
							WorkflowInstance.UpdateWorkflowParameters(theWorkFlow, ErrorCode);
						}
						break;
					}
				default:
					break;
			}

			if (OnWorkflowItemInstanceEnded != null)
				OnWorkflowItemInstanceEnded(WorkflowInstance, WorkflowItemInstance, ErrorCode, ErrorText);
		}

		/// <summary>
		/// A failed item's result goes through the same path as a normal result and fills its
		/// pending slot.
		/// </summary>
		void WorkflowInstance_OnWorkFlowItemInstanceFailed(AutomationObjectRunResult RunResult)
		{
			PostAutomationObjectResult(RunResult);
		}

		/// <summary>
		/// A stopped workflow item stops every running instance of that workflow, matched ignoring
		/// case; other stopped items are passed on to the host.
		/// </summary>
		void WorkflowInstance_OnWorkflowItemInstanceStopped(RunningWorkFlowInstance WorkflowInstance, RunningWorkFlowItemInstance WorkflowItemInstance, string AgentID)
		{
			#region embedded
			if (WorkflowItemInstance.ConstructType == ConstructType.Workflow)
			{
				List<RunningWorkFlowInstance> instances = new List<RunningWorkFlowInstance>();
				lock (m_RunningWorkflowInstances)
				{
					foreach (RunningWorkFlowInstance RW in m_RunningWorkflowInstances.Values)
						instances.Add(RW);
				}
				// The loop iterates over a copy because StopWorkFlowInstance may end instances
				// while it runs; it runs outside the lock, as StopWorkFlowInstance takes the
				// running list's lock and then the load queue's, which the queue's examination
				// takes in the other order.
				foreach (RunningWorkFlowInstance RW in instances)
					if (RW.WorkFlow.ID.ToLower() == WorkflowItemInstance.RunningConstructID.ToLower())
						StopWorkFlowInstance(RW.ID);
				instances.Clear();
				instances = null;
			}
			else
			{
				if (OnWorkflowItemInstanceStopped != null)
					OnWorkflowItemInstanceStopped(WorkflowItemInstance, AgentID, WorkflowInstance.WorkFlow.ID);
			}
			#endregion
		}

		/// <summary>
		/// Pausing a workflow item pauses each running instance of that workflow; this runs inside
		/// the lock, which PauseWorkflowInstance takes again on the same thread.
		/// </summary>
		void WorkflowInstance_OnWorkflowItemInstancePaused(RunningWorkFlowInstance WorkflowInstance, RunningWorkFlowItemInstance WorkflowItemInstance, string AgentID)
		{ 
			#region embedded
			if (WorkflowItemInstance.ConstructType == ConstructType.Workflow)
			{
				lock (m_RunningWorkflowInstances)
				{
					foreach (RunningWorkFlowInstance RW in m_RunningWorkflowInstances.Values)
						if (RW.WorkFlow.ID.ToLower() == WorkflowItemInstance.RunningConstructID.ToLower())
							PauseWorkflowInstance(RW.ID);
				}
			}
			else
			{
				if (OnWorkflowItemInstancePaused != null)
					OnWorkflowItemInstancePaused(WorkflowItemInstance, AgentID, WorkflowInstance.WorkFlow.ID);
			}
			#endregion
		}

		/// <summary>
		/// Resuming a workflow item resumes each running instance of that workflow;
		/// ResumeWorkflowInstance re-enters the same lock on this thread.
		/// </summary>
		void WorkflowInstance_OnWorkflowItemInstanceResumed(RunningWorkFlowInstance WorkflowInstance, RunningWorkFlowItemInstance WorkflowItemInstance, string AgentID)
		{
			#region embedded
			if (WorkflowItemInstance.ConstructType == ConstructType.Workflow)
			{
				lock (m_RunningWorkflowInstances)
				{
					foreach (RunningWorkFlowInstance RW in m_RunningWorkflowInstances.Values)
						if (RW.WorkFlow.ID.ToLower() == WorkflowItemInstance.RunningConstructID.ToLower())
							ResumeWorkflowInstance(RW.ID);
				}
			}
			else
			{
				if (OnWorkflowItemInstanceResumed != null)
					OnWorkflowItemInstanceResumed(WorkflowItemInstance, AgentID, WorkflowInstance.WorkFlow.ID);
			}
			#endregion
		}

		void WorkflowInstance_OnWorkflowItemInstanceStatusChanged(RunningWorkFlowInstance WorkflowInstance, RunningWorkFlowItemInstance WorkflowItemInstance, WorkFlowItemExecutionStatus OldStatus)
		{
			if (OnWorkflowItemInstanceStatusChanged != null)
				OnWorkflowItemInstanceStatusChanged(WorkflowInstance, WorkflowItemInstance, OldStatus);
		}

		/// <summary>
		/// Collects every agent group record into a list; the list is empty when none are returned.
		/// </summary>
		private List<AgentGroupConstruct> WorkflowInstance_OnGetAgentGroups()
		{
			List<AgentGroupConstruct> tag = new List<AgentGroupConstruct>();
			ConstructCollection cons = m_DataManager.GetAllConstructs(ConstructType.AgentGroup);
			if (cons != null)
			{
				for (int i = 0; i < cons.Count; i++)
				{
					AgentGroupConstruct item = (AgentGroupConstruct)cons[i];
					tag.Add(item);
				}
			}
			return tag;
		}

		private BelveNex.Constructs.v11.AgentGroupConstruct WorkflowInstance_OnGetAgentGroup(string AgentGroupID)
		{
			AutomationConstruct agCons = m_DataManager.GetRecord(AgentGroupID, ConstructType.AgentGroup);
			return (AgentGroupConstruct)agCons;
		}

		private TriggerConstruct WorkflowInstance_OnGetTriggerConstruct(string TriggerConstructID)
		{
			if (OnGetTriggerConstruct != null)
				return OnGetTriggerConstruct(TriggerConstructID);
			else
				return null;
		}

		private AutomationConstruct WorkflowInstance_OnGetConstruct(string ConstructID, ConstructType ConstructType)
		{
			AutomationConstruct Result = m_DataManager.GetRecord(ConstructID, ConstructType);
			return Result;
		}

		private ServerPropertiesConstruct WorkflowInstance_OnGetServerPropertiesConstruct()
		{
			if (OnGetServerPropertiesConstruct != null)
				return OnGetServerPropertiesConstruct();
			else
				return null;
		}

		private AgentPropertiesConstruct WorkflowInstance_OnGetAgentPropertiesConstruct(string AgentID)
		{
			if(OnGetAgentPropertiesConstruct !=null)
				return OnGetAgentPropertiesConstruct(AgentID);
			else
				return null;
		}
		private WorkflowItemPropertiesConstruct WorkflowInstance_OnGetCompositeWorkflowItemProperties(string WorkflowItemID, string WorkflowID)
		{
			WorkflowItemPropertiesConstruct Result = null;
			Result = GetCompositeWorkflowItemProperties(WorkflowItemID, WorkflowID, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", null);
			return Result;
		}
		/// <summary>
		/// Returns the first properties record whose parent is the item; if none exists, a new one
		/// is created, stored and returned, so the result is not null.
		/// </summary>
		private WorkflowItemPropertiesConstruct WorkflowInstance_OnGetWorkflowItemProperties(string WorkflowItemID)
		{
			WorkflowItemPropertiesConstruct Result = null;
			ConstructCollection cons = m_DataManager.GetConstructsByParentID(ConstructType.WorkflowItemProperties, WorkflowItemID);
			if( (null != cons) && ( cons.Count > 0 ) )
				Result = (WorkflowItemPropertiesConstruct) cons[0];
			else
			{
				Result = new WorkflowItemPropertiesConstruct();
				Result.CreatedBy = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
				Result.ParentID = WorkflowItemID;

				m_DataManager.CreateRecord(Result);
			}

			return Result;
		}

		/// <summary>
		/// Saves the item properties, passing a fixed ID as UpdateRecord's second argument.
		/// </summary>
		private void WorkflowInstance_OnUpdateWorkflowItemProperties(WorkflowItemPropertiesConstruct theWorkflowItemProperties)
		{
			m_DataManager.UpdateRecord( theWorkflowItemProperties, "{D861132E-8459-4201-A487-7349CA0AAA80}" );
		}

		/// <summary>
		/// The one-argument form asks the host with no server properties.
		/// </summary>
		private bool WorkflowInstance_OnDoesConstructMeetServerStaging(AutomationConstruct Construct)
		{
			if (OnDoesConstructMeetServerStaging != null)
				return OnDoesConstructMeetServerStaging(Construct, null);
			else
				return false;
		}

		private bool WorkflowInstance_OnDoesConstructMeetServerStaging(AutomationConstruct Construct, ServerPropertiesConstruct ServerProperties)
		{
			if (OnDoesConstructMeetServerStaging != null)
				return OnDoesConstructMeetServerStaging(Construct, ServerProperties);
			else
				return false;
		}

		private bool WorkflowInstance_OnDoesConstructMeetAgentStaging(AutomationConstruct Construct, string AgentID)
		{
			if (OnDoesConstructMeetAgentStaging != null)
				return OnDoesConstructMeetAgentStaging(Construct, AgentID);
			else
				return false;
		}

		private List<string> WorkflowInstance_OnMapAgentGroupIDToAgentIDs(string AgentGroupID)
		{
			List<string> Result = new List<string>();
			if (OnMapAgentGroupIDToAgentIDs != null)
				Result = OnMapAgentGroupIDToAgentIDs(AgentGroupID);
			return Result;
		}

		private string WorkflowInstance_OnGetAgentSessionID(string VirtualAgentID)
		{
			string Result = "";
			if (OnGetAgentSessionID != null)
				Result = OnGetAgentSessionID(VirtualAgentID);
			return Result;
		}

		private bool WorkflowInstance_OnIsAgentOnline(string VirtualAgentID)
		{
			bool Result = false;
			if (OnIsAgentOnline != null)
				Result = OnIsAgentOnline(VirtualAgentID);
			return Result;
		}

		/// <summary>
		/// Enabled state comes from the data store, not from the OnIsAgentEnabled event.
		/// </summary>
		private bool WorkflowInstance_OnIsAgentEnabled(string VirtualAgentID)
		{
			bool Result = false;
			Result = m_DataManager.IsConstructEnabled(VirtualAgentID);
			return Result;
		}

		private ConstructType WorkflowInstance_OnGetConstructTypeByID(string ConstructID)
		{
			return m_DataManager.GetConstructTypeByID(ConstructID);
		}

		private bool WorkflowInstance_OnIsAgentSystemDefined(string VirtualAgentID)
		{
			bool Result = false;
			if (OnIsAgentSystemDefined != null)
				Result = OnIsAgentSystemDefined(VirtualAgentID);
			return Result;
		}

		/// <summary>
		/// Int32.MinValue stands for no utilization figure when no handler is attached.
		/// </summary>
		private Int32 WorkflowInstance_OnGetAgentUtilization(string VirtualAgentID)
		{
			Int32 Result = Int32.MinValue;
			if (OnGetAgentUtilization != null)
				Result = OnGetAgentUtilization(VirtualAgentID);
			return Result;
		}

		private bool WorkflowInstance_OnIsTriggerTypeLicensed(TriggerType theTriggerType)
		{
			bool Result = false;
			if (OnIsTriggerTypeLicensed != null)
				Result = OnIsTriggerTypeLicensed(theTriggerType);
			return Result;
		}

		/// <summary>
		/// Resolves an agent name: first any agent whose name matches ignoring case, first match
		/// winning; otherwise one of four exact, case-sensitive names maps to a fixed system agent
		/// ID; anything else gives an empty string.
		/// </summary>
		private String WorkflowInstance_OnGetVirtualAgentIDFromAgentName(String AgentName)
		{
			String Result = String.Empty;
			if (Result == String.Empty)
			{
                ConstructCollection ac = m_DataManager.GetAllConstructs(ConstructType.Agent);
                for (int i = 0; i < ac.Count; i++)
				{
					AgentConstruct ag = (AgentConstruct)ac[i];

					if(ag.Name.ToLower()==AgentName.ToLower())
					{
						Result = ag.ID;
						break;
					}
				}
			}

			if (Result == String.Empty)
			{
				switch (AgentName)
				{
					case "Default Agent":
						Result = "{CC3AD52F-C1DC-4d24-B6BE-32467159C86C}";
						break;
					case "Triggered Agent":
						Result = "{C1E0C335-CF54-42f0-AA90-BB2854E37E8A}";
						break;
					case "Condition Agent":
						Result = "{2C046FDD-97A9-4a79-B34F-0C7A97E9CE69}";
						break;
					case "Previous Agent":
						Result = "{AC557F76-ABFF-4860-9ED4-259CC8758C76}";
						break;
					default:
						break;
				}
			}

			return Result;
		}

		/// <summary>
		/// A held request's wait ran out: stops and disposes the timer, removes the request from
		/// the priority queue and logs it as blocked, with log option 2 for a Stop failure action
		/// and 1 otherwise. The request is not started.
		/// </summary>
		protected void WorkflowInstance_OnHoldTimerElapsed(PriorityQueueWorkflow workflow)
		{
			if (workflow == null)
			{
				throw new System.ArgumentNullException("Workflow", "Parameter cannot be null");
			}
			if(workflow?.Timer != null)
			{
				workflow.Timer.Stop();
				workflow.Timer.Dispose();
			}

			try
			{
				lock (m_PriorityQueuedWorkflowMessages)
				{
					m_PriorityQueuedWorkflowMessages.Remove(workflow);
				}

				int loggingWorkflowAction = 2;
				if (workflow.WorkflowNotification.WorkFlowProperties.WorkflowFailureAction != WorkflowFailureAction.Stop)
				{
					loggingWorkflowAction = 1;
				}

				string workflowName = workflow.WorkflowNotification.WorkFlow.Name;
				int waitTime = workflow.WorkflowNotification.WorkFlowProperties.PriorityWaitTimeOut;
				RunningWorkflowItemInstanceInfo workflowToBlock = GetRunningWorkflowItemInstanceInfoLoggingPrototype(workflow.WorkflowNotification);
				workflowToBlock.Status = WorkFlowItemExecutionStatus.Blocked;
				workflowToBlock.Notes = string.Format("Workflow '{0}' was aborted after exceeding the {1} minute hold duration on the priority queue.", workflowName, waitTime);
				m_LoggingManager.LogConstructBlockedEvent(workflowToBlock, workflowToBlock.Notes, loggingWorkflowAction, string.Empty);
			}
			catch (Exception ex)
			{
				StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", string.Format("Error hanlding hold timer event: {0}.\n{1}", ex, ex.StackTrace), EventLogEntryType.Information);
			}
		}

		/// <summary>
		/// A hold-and-stop wait ran out: under the priority lock it removes the request, clears the
		/// load queue, stops all paused, queued and running instances, and starts this request
		/// directly through StartWorkflowPart2. Errors are logged as information.
		/// </summary>
		private void WorkflowInstance_OnQueueTimerElapsed(PriorityQueueWorkflow workflow)
		{
			if (workflow == null)
			{
				throw new System.ArgumentNullException("Workflow", "Parameter cannot be null");
			}
			if (workflow?.Timer != null)
			{
				workflow.Timer.Stop();
				workflow.Timer.Dispose();
			}

			lock (m_PriorityQueuedWorkflowMessages)
			{
				try
				{
					m_PriorityQueuedWorkflowMessages.Remove(workflow);
					ClearWorkflowQueue();
					StopAllWorkFlows();

					StartWorkflowPart2(workflow.WorkflowNotification);
				}
				catch (Exception ex)
				{
					StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", string.Format("Error handling stopAllInstances timer: {0}.\n{1}", ex, ex.StackTrace), EventLogEntryType.Information);
				}
			}
		}

		/// <summary>
		/// Shared base for queue and block log records: the workflow as construct, blank instance
		/// IDs, both times set to now. Callers set Status and Notes.
		/// </summary>
		protected RunningWorkflowItemInstanceInfo GetRunningWorkflowItemInstanceInfoLoggingPrototype(BeginWorkflowNotification notification)
		{
			RunningWorkflowItemInstanceInfo response = new RunningWorkflowItemInstanceInfo();
			response.WorkflowID = notification.WorkFlow.ID;
			response.WorkflowName = notification.WorkFlow.Name;
			response.WorkflowInstanceID = string.Empty;
			response.WorkflowItemID = string.Empty;
			response.WorkflowItemInstanceID = string.Empty;
			response.StartedAt = DateTime.UtcNow;
			response.EndedAt = DateTime.UtcNow;
			response.TransactionID = notification.TransactionID;
			response.ConstructType = ConstructType.Workflow;
			response.ConstructID = notification.WorkFlow.ID;
			response.ConstructName = notification.WorkFlow.Name;
			response.AgentName = string.Empty;
			return response;
		}
		#endregion
	}
}
