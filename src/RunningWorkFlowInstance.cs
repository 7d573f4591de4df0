/*
 * Runs one instance of a workflow. Execute hands the work to Execute_OnThread, which sets up the
 * variable engine, the wait lists, the timeout and agent-check timers, and the entry points in
 * parallel tasks. Once all of those tasks finish, it starts every entry-point item as a branch.
 * The tasks, timer callbacks and control methods share the instance's dictionaries, and several of
 * those are locked where they are touched. Stop either ends the run or stops the items still
 * running. CleanUp disposes the timers and releases the collections and event handlers. With the
 * flags as set, Execute and CleanUp run on Tasks; the dedicated thread and the pending-message
 * queue are used only when USE_TASKS is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelveNex.BPAServer.Execution.ResourceStrings;
using BelveNex.Constructs.v11;
using BelveNex.Utilities.v11;

namespace BelveNex.BPAServer.Execution
{
	public partial class RunningWorkFlowInstance
	{
		#region
		private string m_EventLogSourceName = "Belvenex Execution Server 2022";
		#endregion

		#region Events
		public event OnWorkflowInstanceEndedEvent OnWorkflowInstanceEnded = null;
		public event OnWorkflowInstancePausedEvent OnWorkflowInstancePaused = null;
		public event OnWorkflowInstanceResumedEvent OnWorkflowInstanceResumed = null;

		public event OnWorkflowItemInstanceStartedEvent OnWorkflowItemInstanceStarted = null;
		public event OnWorkflowItemInstanceEndedEvent OnWorkflowItemInstanceEnded = null;
		public event OnWorkflowItemInstanceStoppedEvent OnWorkflowItemInstanceStopped = null;
		public event OnWorkflowItemInstancePausedEvent OnWorkflowItemInstancePaused = null;
		public event OnWorkflowItemInstanceResumedEvent OnWorkflowItemInstanceResumed = null;
		public event OnWorkflowItemInstanceFailedEvent OnWorkflowItemInstanceFailed = null;
		public event OnWorkflowItemInstanceStatusChangedEvent OnWorkflowItemInstanceStatusChanged = null;

		/// <summary>
		/// These are the query events through which the instance asks its host for constructs,
		/// agent state, licensing and item properties. CleanUp_OnThread detaches every handler from
		/// them, as it does for the lifecycle events above.
		/// </summary>
		public event OnGetServerPropertiesConstructEvent OnGetServerPropertiesConstruct = null;
		public event OnGetTriggerConstructEvent OnGetTriggerConstruct = null;
		public event OnGetConstructEvent OnGetConstruct = null;
		public event OnMapAgentGroupIDToAgentIDsEvent OnMapAgentGroupIDToAgentIDs = null;
		public event OnGetAgentSessionIDEvent OnGetAgentSessionID = null;
		public event OnIsAgentOnlineEvent OnIsAgentOnline = null;
		public event OnIsAgentEnabledEvent OnIsAgentEnabled = null;
		public event OnIsAgentSystemDefinedEvent OnIsAgentSystemDefined = null;
		public event OnGetAgentUtilizationEvent OnGetAgentUtilization = null;
		public event OnIsTriggerTypeLicensedEvent OnIsTriggerTypeLicensed = null;
		public event OnGetAgentIDFromAgentNameEvent OnGetAgentIDFromAgentName = null;
		public event OnGetAgentGroupEvent OnGetAgentGroup = null;
		public event OnGetConstructTypeByIDEvent OnGetConstructTypeByID = null;
		public event OnUpdateWorkflowItemPropertiesEvent OnUpdateWorkflowItemProperties = null;
		public event OnGetCompositeWorkflowItemPropertiesEvent OnGetCompositeWorkflowItemProperties = null;
		public event OnGetWorkflowItemPropertiesEvent OnGetWorkflowItemProperties = null;
		#endregion

		#region Constants
		private const string PATH = "C:\\Dev\\OUTPUT"; // note the lack of trailing "\"
		#endregion

		#region Properties

		/// <summary>
		/// A fresh GUID is made for each instance. It is also the key under which Execute_OnThread
		/// creates the variable engine and CleanUp_OnThread uninitializes it, so both calls must
		/// see the same value.
		/// </summary>
		private string m_ID = InfoManager.NewGUID();

		public string ID
		{
			get { return m_ID; }
			set { m_ID = value; }
		}


		private string m_TransactionID = string.Empty;
		public string TransactionID
		{
			get { return m_TransactionID; }
			set { m_TransactionID = value; }
		}


		private string m_Name = string.Empty;
		public string Name
		{
			get { return m_Name; }
		}


		private string m_TriggerID;
		public string TriggerID
		{
			get { return m_TriggerID; }
			set { m_TriggerID = value; }
		}

		private string m_TriggerName;
		public string TriggerName
		{
			get { return m_TriggerName; }
			set { m_TriggerName = value; }
		}


		private string m_WorkflowTriggerID;
		public string WorkflowTriggerID
		{
			get { return m_WorkflowTriggerID; }
			set { m_WorkflowTriggerID = value; }
		}


		private string m_TriggeringAgentID;
		public string TriggeringAgentID
		{
			get { return m_TriggeringAgentID; }
			set { m_TriggeringAgentID = value; }
		}

		private string m_TriggeringAgentName;
		public string TriggeringAgentName
		{
			get { return m_TriggeringAgentName; }
			set { m_TriggeringAgentName = value; }
		}

		private string m_ManualRunUserID;
		public string ManualRunUserID
		{
			get { return m_ManualRunUserID; }
			set { m_ManualRunUserID = value; }
		}

		private string m_ManualRunUserName;
		public string ManualRunUserName
		{
			get { return m_ManualRunUserName; }
			set { m_ManualRunUserName = value; }
		}

		private WorkFlowConstruct m_WorkFlow = null;
		public WorkFlowConstruct WorkFlow
		{
			get { return m_WorkFlow; }
		}

		private WorkflowPropertiesConstruct m_WorkFlowProperties;
		public WorkflowPropertiesConstruct WorkFlowProperties
		{
			get { return m_WorkFlowProperties; }
			set { m_WorkFlowProperties = value; }
		}


		/// <summary>
		/// Execute_OnThread starts entry items only while Status is still NotStarted once its setup
		/// tasks have finished.
		/// </summary>
		private WorkFlowItemExecutionStatus m_Status = WorkFlowItemExecutionStatus.NotStarted;

		private int m_AbortCode = 0;
		public int AbortCode
		{
			get { return m_AbortCode; }
		}

		/// <summary>
		/// Stays -1 only until the constructor stores the index it was given.
		/// </summary>
		private int m_Index = -1;

		public int Index
		{
			get { return m_Index; }
		}

		private EmbeddedWorkflowParameters m_EmbeddedWorkflowParameters;
		public EmbeddedWorkflowParameters EmbeddedWorkflowParameters
		{
			get { return m_EmbeddedWorkflowParameters; }
			set { m_EmbeddedWorkflowParameters = value; }
		}


		/// <summary>
		/// Holds InfoManager's minimum date until Execute_OnThread sets it to DateTime.UtcNow, just
		/// before the entry items start.
		/// </summary>
		private DateTime m_StartedAt = InfoManager.GetMinDateTime();
		public DateTime StartedAt
		{
			get { return m_StartedAt; }
			set { m_StartedAt = value; }
		}

		private DateTime m_EndedAt = InfoManager.GetMinDateTime();
		public DateTime EndedAt
		{
			get { return m_EndedAt; }
		}

		public WorkFlowItemExecutionStatus Status
		{
			get { return m_Status; }
		}

		private string m_ReportingConnectionID;
		public string ReportingConnectionID
		{
			get { return m_ReportingConnectionID; }
		}

		/// <summary>
		/// Running items keyed by string ID. Stop looks at whether this map is empty to choose
		/// between ending the workflow itself and stopping the running items. CleanUp_OnThread
		/// clears the map and sets it to null.
		/// </summary>
		private Dictionary<string, RunningWorkFlowItemInstance> m_RunningWorkFlowItems =
			new Dictionary<string, RunningWorkFlowItemInstance>();
		public Dictionary<string, RunningWorkFlowItemInstance> RunningWorkflowItems
		{
			get { return m_RunningWorkFlowItems; }
		}

		private Dictionary<string, List<WorkflowBreakpoint>> m_SteppingBreakpoints =
			new Dictionary<string, List<WorkflowBreakpoint>>();
		private List<string> m_ListOfSteppedWorkflowItemIDs = new List<string>();

		private Dictionary<string, List<WorkflowBreakpoint>> m_Breakpoints;
		public Dictionary<string, List<WorkflowBreakpoint>> Breakpoints
		{
			get { return m_Breakpoints; }
			set { m_Breakpoints = value; }
		}

		private List<RunningWorkflowItemInstanceInfo> m_StartingItems;
		public List<RunningWorkflowItemInstanceInfo> StartingItems
		{
			get { return m_StartingItems; }
			set { m_StartingItems = value; }
		}

		/// <summary>
		/// Keyed by running item instance ID. Stop copies these keys under the lock and then stops
		/// each of those instances outside it.
		/// </summary>
		private Dictionary<string, List<object>> m_HaltedWorkflowItems =
			new Dictionary<string, List<object>>();
		private Dictionary<string, List<object>> m_PausedWorkflowItems =
			new Dictionary<string, List<object>>();
		/// <summary>
		/// Keyed by wait item ID. Each inner map goes from a parent construct ID to that parent's
		/// result, and every entry starts as Ready. For example, a wait item W with parents A and B
		/// gives W -&gt; {A: Ready, B: Ready}.
		/// </summary>
		private Dictionary<string, Dictionary<string, AutomationObjectRunResultType>> m_WaitLists =
			new Dictionary<string, Dictionary<string, AutomationObjectRunResultType>>();
		private Dictionary<string, List<AgentDistributionGroupInstance>> m_AgentDistributionGroupLists =
			new Dictionary<string, List<AgentDistributionGroupInstance>>();
		private Dictionary<string, Dictionary<string, int>> m_WorkflowItemInstanceRetryCounts =
			new Dictionary<string, Dictionary<string, int>>();
		/// <summary>
		/// Each timer maps to the query ID it serves. CleanUp_OnThread disposes every timer key,
		/// ignoring any error from Dispose, before it clears the map.
		/// </summary>
		private Dictionary<Timer, string> m_TimerToAgentMetricQueryIDs = new Dictionary<Timer, string>();
		private Dictionary<string, AutomationObjectRunResultType> m_AgentMetricQueryIDToResult =
			new Dictionary<string, AutomationObjectRunResultType>();
		private Dictionary<Timer, string> m_TimerToAgentUtilizationQueryIDs = new Dictionary<Timer, string>();
		private Dictionary<string, int> m_AgentUtilizationQueryIDToResult = new Dictionary<string, int>();

		private bool m_ResumingFromFailure = false;
		public bool ResumingFromFailure
		{
			get { return m_ResumingFromFailure; }
			set { m_ResumingFromFailure = value; }
		}


		private Dictionary<string, string> m_TriggerParameters = new Dictionary<string, string>();
		private Dictionary<string, string> m_ConditionParameters = new Dictionary<string, string>();

		private VariableListDataConstruct m_VariableData = new VariableListDataConstruct();
		public VariableListDataConstruct VariableData
		{
			get { return m_VariableData; }
		}
		private VariableEngineManager m_VariableEngineManager = null;

		public VariableEngineManager VariableEngineManager
		{
			set { m_VariableEngineManager = value; }
		}

		private ArrayList m_Constants = null;

		#endregion Properties



		#region Common Properties

		/// <summary>
		/// Set to the number of entry-point items when the run starts, so three entry points give
		/// 3.
		/// </summary>
		private int m_BranchCount = 0;
		private bool m_WorkflowFailed = false;
		private Timer m_AgentCheckTimer = null;
		private int CheckPeriodInMilliseconds = 20000;
		private Timer m_TimeoutTimer = null;
		private Dictionary<string, Timer> m_WorkflowItemTimeoutTimers = new Dictionary<string, Timer>();
		#endregion Common Properties

		#region Misc Properties

		public StringBuilder Report = new StringBuilder();

		#endregion Misc Properties

		#region Thread Properties

		/// <summary>
		/// Ends the DoWork loop. CleanUp_OnThread sets it inside its one-time release block.
		/// </summary>
		private bool m_Terminated = false;

		/// <summary>
		/// Set only after the release block finishes without an exception. If an exception occurs,
		/// a later CleanUp tries the release again. Once it is set, a repeat call skips the release
		/// and only disposes the agent-check and timeout timers again, because those fields are
		/// never set to null.
		/// </summary>
		private bool m_CleanedUp = false;
		private List<PendingMessage> m_PendingMessages = new List<PendingMessage>();

		/// <summary>
		/// Dispatch switches. With USE_TASKS true, Task.Factory is used in Execute and CleanUp. The
		/// other flags matter only when USE_TASKS is false: USE_THREADPOOL chooses between the
		/// thread pool and the dedicated thread, and turning ENABLE_WORKFLOWINSTANCE_MULTITHREADING
		/// off runs the work inline on the caller's thread.
		/// </summary>
		private bool USE_THREADPOOL = false;
		private bool USE_THREADPOOL_STARTWORKFLOWITEM = false;
		private bool USE_TASKS = true;
		private bool ENABLE_WORKFLOWINSTANCE_MULTITHREADING = true;

		private Thread WorkflowInstanceThread;

		#endregion Thread Properties

		#region Constructors

		/// <summary>
		/// Stores the construct, properties, index and reporting connection. The dedicated pump
		/// thread is created only when Tasks are not used, because only that path of Execute starts
		/// it. VariableEngineManager must be set before Execute. Without it the variable task
		/// throws, Task.WaitAll rethrows, and the run ends with FatalEngineError.
		/// </summary>
		public RunningWorkFlowInstance(WorkFlowConstruct Construct, WorkflowPropertiesConstruct WorkFlowProperties, int NewIndex, string NewReportingConnectionID)
		{
			m_WorkFlow = Construct;
			m_Index = NewIndex;
			m_ReportingConnectionID = NewReportingConnectionID;
			m_WorkFlowProperties = WorkFlowProperties;
			if (USE_TASKS)
			{
				
			}
			else
			{
				WorkflowInstanceThread = new Thread(new ThreadStart(DoWork));
				WorkflowInstanceThread.Name = "WorkflowInstance Thread";
			}
		}
		#endregion Constructors

		#region Control

		public void Stop()
		{
			Stop(WorkFlowItemExecutionStatus.Stopped);
		}

		/// <summary>
		/// Changes the status and resets the abort code before stopping halted items. If no items
		/// are running, it ends the workflow here: Stopped becomes Failure and Aborted becomes
		/// Aborted, and any other status ends nothing. If items are running, or the map has already
		/// been set to null by CleanUp, it stops all running items instead.
		/// </summary>
		private void Stop(WorkFlowItemExecutionStatus theStatus)
		{
			ChangeStatus(theStatus);
			m_AbortCode = 0;
			string[] WorkFlowItemInstanceIDs = null;
			// The keys are copied under the lock, so stopping an instance below can change the
			// dictionary without breaking the loop.
			lock (m_HaltedWorkflowItems)
			{
				WorkFlowItemInstanceIDs = new string[m_HaltedWorkflowItems.Keys.Count];
				m_HaltedWorkflowItems.Keys.CopyTo(WorkFlowItemInstanceIDs, 0);
			}
			for (int t = 0; t < WorkFlowItemInstanceIDs.Length; t++)
			{
				string RunningWorkFlowItemInstanceID = WorkFlowItemInstanceIDs[t];
				StopRunningWorkFlowItemInstance(RunningWorkFlowItemInstanceID);
			}

			if ((m_RunningWorkFlowItems != null) && m_RunningWorkFlowItems.Values.Count == 0)
			{
				switch (theStatus)
				{
					case WorkFlowItemExecutionStatus.Stopped:
						EndWorkFlow(AutomationObjectRunResultType.Failure);
						break;
					case WorkFlowItemExecutionStatus.Aborted:
						EndWorkFlow(AutomationObjectRunResultType.Aborted);
						break;
				}
			}
			else
			{
				StopAllRunningWorkFlowItemInstances();
			}
		}
		#endregion Controler


		private void GuardedWriteToFile(string Filename, string content)
		{
		}

		#region ThreadMessagePump

		/// <summary>
		/// Has the WaitCallback signature that ThreadPool.QueueUserWorkItem needs, and simply runs
		/// the pump.
		/// </summary>
		private void DoWork(object parameters)
		{
			DoWork();
		}

		/// <summary>
		/// Works through the queue in first-in, first-out order. One message is removed under the
		/// lock, then handled outside the lock, so a handler can queue further messages without
		/// blocking on itself. Stop messages are dropped. When the queue is empty the loop sleeps 1
		/// ms, and it exits once CleanUp_OnThread sets m_Terminated.
		/// </summary>
		private void DoWork()
		{
			while (!m_Terminated)
			{
				if ((m_PendingMessages != null) && (m_PendingMessages.Count > 0))
				{
					PendingMessage PendingMessage;
					lock (m_PendingMessages)
					{
						PendingMessage = m_PendingMessages[0];
						m_PendingMessages.RemoveAt(0);
					}
					switch (PendingMessage.Type)
					{
						case PendingMessageType.Execute:
							Execute_OnThread();
							break;
						case PendingMessageType.ProcessWorkFlowItemCompletion:
							ProcessWorkflowItemInstanceCompletion_OnThread(PendingMessage.RunningWorkFlowItemInstanceID, PendingMessage.Result);
							break;
						case PendingMessageType.Stop:
							break;
						case PendingMessageType.CleanUp:
							CleanUp_OnThread();
							break;
					}
					PendingMessage.CleanUp();
				}
				else
				{
					Thread.Sleep(1);
				}
			}
		}
		#endregion ThreadMessagePump


		/// <summary>
		/// With Tasks, this returns before cleanup has finished. On the queue path, the CleanUp
		/// message runs after any messages already queued ahead of it, such as item completions.
		/// </summary>
		public void CleanUp()
		{
			if (USE_TASKS)
			{
				Task.Factory.StartNew(() => CleanUp_OnThread());
			}
			else
			{
				if (ENABLE_WORKFLOWINSTANCE_MULTITHREADING)
				{
					PendingMessage PendingMessage = new PendingMessage();
					PendingMessage.Type = PendingMessageType.CleanUp;
					lock (m_PendingMessages)
					{
						m_PendingMessages.Add(PendingMessage);
					}
				}
				else
				{
					CleanUp_OnThread();
				}
			}
		}

		/// <summary>
		/// Disposes the timers first, then clears and releases all state once, guarded by
		/// m_CleanedUp. Any exception is passed to the exception manager, and m_CleanedUp then
		/// stays false.
		/// </summary>
		private void CleanUp_OnThread()
		{
			try
			{
				if (m_AgentCheckTimer != null)
				{
					StopAgentCheckTimer();
					m_AgentCheckTimer.Dispose();
				}
				if (m_WorkflowItemTimeoutTimers != null)
				{
					lock (m_WorkflowItemTimeoutTimers)
					{
						foreach (Timer theTimer in m_WorkflowItemTimeoutTimers.Values)
							theTimer.Dispose();
						m_WorkflowItemTimeoutTimers.Clear();
					}
					// This is set to null outside the one-time block, so a second call skips this
					// step entirely.
					m_WorkflowItemTimeoutTimers = null;
				}
				if (m_TimeoutTimer != null)
				{
					m_TimeoutTimer.Dispose();
				}

				if (!m_CleanedUp)
				{
					// Set first, so the pump loop stops after the message it is currently
					// handling.
					m_Terminated = true;

					m_TriggerID = null;
					m_TriggeringAgentID = null;
					m_ReportingConnectionID = null;
					m_WorkFlowProperties = null;
					m_VariableData = null;
					m_EmbeddedWorkflowParameters = null;

					WorkflowInstanceThread = null;
					if (m_WorkFlow != null)
					{
						m_WorkFlow = null;
					}
					if (m_RunningWorkFlowItems != null)
					{
						m_RunningWorkFlowItems.Clear();
						m_RunningWorkFlowItems = null;
					}
					if (m_TriggerParameters != null)
					{
						m_TriggerParameters.Clear();
						m_TriggerParameters = null;
					}

					if (m_ConditionParameters != null)
					{
						m_ConditionParameters.Clear();
						m_ConditionParameters = null;
					}
					if (m_Breakpoints != null)
					{
						foreach (List<WorkflowBreakpoint> breakpoints in m_Breakpoints.Values) breakpoints.Clear();
						m_Breakpoints.Clear();
						m_Breakpoints = null;
					}
					if (m_WaitLists != null)
					{
						foreach (Dictionary<string, AutomationObjectRunResultType> waitList in m_WaitLists.Values) if (waitList != null) waitList.Clear();
						m_WaitLists.Clear();
						m_WaitLists = null;
					}
					if (m_AgentDistributionGroupLists != null)
					{
						foreach (List<AgentDistributionGroupInstance> groupList in m_AgentDistributionGroupLists.Values) if (groupList != null) { foreach (AgentDistributionGroupInstance item in groupList) { if (item != null) item.Clear(); } groupList.Clear(); }
						m_AgentDistributionGroupLists.Clear();
						m_AgentDistributionGroupLists = null;
					}
					if (m_TimerToAgentMetricQueryIDs != null)
					{
						foreach (Timer t in m_TimerToAgentMetricQueryIDs.Keys) { try { if (t != null) t.Dispose(); } catch { } }
						m_TimerToAgentMetricQueryIDs.Clear();
						m_TimerToAgentMetricQueryIDs = null;
					}
					if (m_AgentMetricQueryIDToResult != null)
					{
						m_AgentMetricQueryIDToResult.Clear();
						m_AgentMetricQueryIDToResult = null;
					}
					if (m_TimerToAgentUtilizationQueryIDs != null)
					{
						foreach (Timer t in m_TimerToAgentUtilizationQueryIDs.Keys) { try { if (t != null) t.Dispose(); } catch { } }
						m_TimerToAgentUtilizationQueryIDs.Clear();
						m_TimerToAgentUtilizationQueryIDs = null;
					}
					if (m_AgentUtilizationQueryIDToResult != null)
					{
						m_AgentUtilizationQueryIDToResult.Clear();
						m_AgentUtilizationQueryIDToResult = null;
					}
					if (m_PendingMessages != null)
					{
						m_PendingMessages.Clear();
						m_PendingMessages = null;
					}
					if (m_StartingItems != null)
					{
						m_StartingItems.Clear();
						m_StartingItems = null;
					}
					if (m_Constants != null)
					{
						m_Constants.Clear();
						m_Constants = null;
					}

					// Pairs with CreateAndInitializeVariableEngine(m_ID) in Execute_OnThread.
					m_VariableEngineManager.UninitializeVariableEngine(m_ID);
					m_VariableEngineManager = null;

					OnWorkflowInstanceEnded = null;
					OnWorkflowInstancePaused = null;
					OnWorkflowInstanceResumed = null;
					OnWorkflowItemInstanceStarted = null;
					OnWorkflowItemInstanceEnded = null;
					OnWorkflowItemInstanceStopped = null;
					OnWorkflowItemInstancePaused = null;
					OnWorkflowItemInstanceResumed = null;
					OnWorkflowItemInstanceFailed = null;
					OnWorkflowItemInstanceStatusChanged = null;

					OnGetServerPropertiesConstruct = null;
					OnGetTriggerConstruct = null;
					OnGetConstruct = null;
					OnMapAgentGroupIDToAgentIDs = null;
					OnGetAgentSessionID = null;
					OnIsAgentOnline = null;
					OnIsAgentEnabled = null;
					OnIsAgentSystemDefined = null;
					OnGetAgentUtilization = null;
					OnIsTriggerTypeLicensed = null;
					OnGetAgentIDFromAgentName = null;
					OnGetAgentGroup = null;
					OnUpdateWorkflowItemProperties = null;
					OnGetCompositeWorkflowItemProperties = null;
					OnGetWorkflowItemProperties = null;
					OnGetConstructTypeByID = null;
				}

				m_CleanedUp = true;
			}
			catch (Exception e)
			{
				ExceptionManager.HandleServerException("Belvenex Execution Server 2022", e);
			}
		}



		/// <summary>
		/// Hands Execute_OnThread to a Task, the queue, or the current thread. Errors inside
		/// Execute_OnThread are handled there. The catch here covers the hand-off itself, for
		/// example Thread.Start throwing ThreadStateException if Execute is called twice on the
		/// dedicated-thread path.
		/// </summary>
		public void Execute()
		{
			try
			{
				if (USE_TASKS)
				{
					Task.Factory.StartNew(() => Execute_OnThread());
				}
				else
				{
					if (ENABLE_WORKFLOWINSTANCE_MULTITHREADING)
					{
						PendingMessage PendingMessage = new PendingMessage();
						PendingMessage.Type = PendingMessageType.Execute;
						lock (m_PendingMessages)
						{
							m_PendingMessages.Add(PendingMessage);
						}
						if (USE_THREADPOOL)
							ThreadPool.QueueUserWorkItem(new WaitCallback(DoWork), null);
						else
							WorkflowInstanceThread.Start();
					}
					else
					{
						Execute_OnThread();
					}
				}
			}
			catch (Exception e)
			{
				ExceptionManager.HandleServerException("Belvenex Execution Server 2022", e);
				EndWorkFlow(AutomationObjectRunResultType.Exception, RunningWorkflowInstanceStrings.FatalEngineError);
			}
		}

		#region ExecuteThread

		/// <summary>
		/// Starts five setup tasks in parallel and waits for all of them. It then checks the
		/// variable-engine flags in order, and the first false flag chooses the error the run ends
		/// with. Entry items start only if all three flags are true and Status is still NotStarted.
		/// The elapsed time is appended to Report.
		/// </summary>
		private void Execute_OnThread()
		{
			Report.AppendFormat("Workflow: {0}\r\n", m_WorkFlow.Name);
			System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
			sw.Start();
			try
			{
				// These flags are written inside variableEngineTask and read only after
				// Task.WaitAll, so the values seen below are final.
				bool VariableEngineInitialized = false;
				bool ServerConstantsCreated = false;
				bool SharedVariablesCreated = false;
				// Tries to create the engine up to 10 times, sleeping 100 ms after each failure,
				// which is about 10 × 100 = 1000 ms before giving up. On give-up it returns with
				// all three flags false.
				Task variableEngineTask = Task.Factory.StartNew(() =>
				{
					int failCount = 0;
					int failLimit = 10;
					while (failCount < failLimit)
					{
						bool success = false;
						success = m_VariableEngineManager.CreateAndInitializeVariableEngine(m_ID);

						if (!success)
						{
							Thread.Sleep(100);
							failCount++;
						}
						else
						{
							// Reset to 0 so that the failCount == failLimit test after the loop is
							// false whenever an attempt succeeded.
							failCount = 0;
							VariableEngineInitialized = true;
							break;
						}
					}
					if (failCount == failLimit)
					{
						return;
					}
					else
					{
						try
						{
							CreateServerConstants();
							ServerConstantsCreated = true;
						}
						catch (Exception e)
						{
							ExceptionManager.HandleServerException(e);
						}
						try
						{
							CreateVariablesInEngine();
							SharedVariablesCreated = true;
						}
						catch (Exception e)
						{
							ExceptionManager.HandleServerException(e);
						}

						// This call is not wrapped in its own try. If it throws, the task faults,
						// Task.WaitAll rethrows, and the outer catch ends the run with
						// FatalEngineError.
						ApplyParentSharedVariableValues();

						try
						{
							lock (m_VariableData)
							{
								// Stores the engine's serialized variable state while holding the
								// lock on m_VariableData.
								m_VariableData.Base64Serialization = m_VariableEngineManager.GetBase64Serialization(m_ID);
							}
						}
						catch (Exception e)
						{
							ExceptionManager.HandleServerException(e);
						}
						SetTriggerParameters();
					}
				}, TaskCreationOptions.PreferFairness);
				// Builds one wait list for each enabled wait item, from its parent constructs. A
				// wait item that already has a list keeps it unchanged, and a parent that appears
				// twice is added only once.
				Task waitListsTask = Task.Factory.StartNew(() =>
				{
					List<WorkFlowItemConstruct> WaitItems = m_WorkFlow.GetWaitItems();
					foreach (WorkFlowItemConstruct WaitItem in WaitItems)
					{
						if (WaitItem.Enabled)
						{
							List<WorkFlowItemConstruct> ConstructsToWaitFor =
								m_WorkFlow.GetParentConstructs(WaitItem, false);
							Dictionary<string, AutomationObjectRunResultType> WaitList = null;
							if (!m_WaitLists.ContainsKey(WaitItem.ID))
							{
								WaitList = new Dictionary<string, AutomationObjectRunResultType>();
								m_WaitLists.Add(WaitItem.ID, WaitList);
								foreach (WorkFlowItemConstruct ConstructToWaitFor in ConstructsToWaitFor)
								{
									if (!WaitList.ContainsKey(ConstructToWaitFor.ID)) WaitList.Add(ConstructToWaitFor.ID, AutomationObjectRunResultType.Ready);
								}
							}
						}
					}
				}, TaskCreationOptions.PreferFairness);
				// Reads m_WorkFlowProperties without a null check. If it is null, the task faults
				// and the run ends through the outer catch.
				Task timeoutTimerTask = Task.Factory.StartNew(() =>
				{
					if (m_WorkFlowProperties.TimeoutEnabled)
					{
						StartWorkflowInstanceTimeoutTimer();
					}
				}, TaskCreationOptions.PreferFairness);
				List<WorkFlowItemConstruct> EntryPointItems = null;
				Dictionary<string, string> WorkflowItemIDToSerializedVariables = new Dictionary<string, string>();
				// When StartingItems is non-empty, each ID resolves either to a workflow item or
				// to a trigger item, and an ID that matches neither is skipped. Otherwise, an
				// empty m_TriggerID selects the first executable items, and any other value looks
				// up the items triggered by m_WorkflowTriggerID.
				Task entryPointsTask = Task.Factory.StartNew(() =>
				{
					if ((m_StartingItems != null)
						&& (m_StartingItems.Count > 0))
					{
						EntryPointItems = new List<WorkFlowItemConstruct>();
						foreach (RunningWorkflowItemInstanceInfo StartingItem in m_StartingItems)
						{
							string ID = StartingItem.WorkflowItemID;
							if (m_WorkFlow.ItemIDToItem.ContainsKey(ID))
							{
								WorkFlowItemConstruct EntryPointItem = m_WorkFlow.ItemIDToItem[ID];
								EntryPointItems.Add(EntryPointItem);
								// A starting item ID that appears twice makes Add throw, and the
								// run then ends with FatalEngineError.
								WorkflowItemIDToSerializedVariables.Add(ID, StartingItem.SerializedVariables);
							}
							else if (m_WorkFlow.TriggerItemIDToTriggerItem.ContainsKey(ID))
							{
								// A trigger item expands into every item it triggers, and all of
								// them share the starting item's serialized variables.
								// Dictionary.Add throws if the same item ID comes up twice, and the
								// run then ends with an error.
								List<WorkFlowItemConstruct> EPs = GetTriggeredExecutableWorkFlowItems(ID);
								foreach (WorkFlowItemConstruct EP in EPs)
								{
									EntryPointItems.Add(EP);
									WorkflowItemIDToSerializedVariables.Add(EP.ID, StartingItem.SerializedVariables);
								}
							}
						}
					}
					else
					{
						if (string.IsNullOrEmpty(m_TriggerID))
							EntryPointItems = GetFirstExecutableWorkFlowItems();
						else
							EntryPointItems = GetTriggeredExecutableWorkFlowItems(m_WorkflowTriggerID);
					}

				}, TaskCreationOptions.PreferFairness);
				Task agentCheckTimerTask = Task.Factory.StartNew(() =>
				{
					// Created with an infinite due time and period, so HandleAgentCheck does not
					// fire until StartAgentCheckTimer schedules it.
					m_AgentCheckTimer = new Timer(new TimerCallback(HandleAgentCheck), null,
						Timeout.Infinite, Timeout.Infinite);
					StartAgentCheckTimer();
				}, TaskCreationOptions.PreferFairness);

				// Blocks until every task has ended. If any task faulted, it throws an
				// AggregateException after all of them complete, and the catch below handles it.
				Task.WaitAll(new Task[] { variableEngineTask, waitListsTask, timeoutTimerTask, entryPointsTask, agentCheckTimerTask });

				if (!VariableEngineInitialized)
				{
					EndWorkFlow(AutomationObjectRunResultType.Error, RunningWorkflowInstanceStrings.ProblemInitializingTheVariableEngine);
				}
				else if (!ServerConstantsCreated)
				{
					EndWorkFlow(AutomationObjectRunResultType.Error, "Server Constants could not be created.");
				}
				else if (!SharedVariablesCreated)
				{
					EndWorkFlow(AutomationObjectRunResultType.Error, "Shared Variables could not be created.");
				}
				else
				{
					// If Status is anything other than NotStarted once setup finishes, no item is
					// started and nothing here ends the run.
					if (Status == WorkFlowItemExecutionStatus.NotStarted)
					{
						UpdateCurrentWorkflowParameters(m_WorkFlow, 0);

						ChangeStatus(WorkFlowItemExecutionStatus.Running);
						m_StartedAt = DateTime.UtcNow;
						// For example, two entry items set m_BranchCount to 2 and start two
						// branches. An empty list ends the run with
						// MissingOrAmbiguousStartingPoint.
						if (EntryPointItems.Count > 0)
						{
							m_BranchCount = EntryPointItems.Count;
							// A run without parent parameters gets a default object, so the two
							// parent agent IDs passed below can still be read.
							if (m_EmbeddedWorkflowParameters == null) m_EmbeddedWorkflowParameters = new EmbeddedWorkflowParameters();
							foreach (WorkFlowItemConstruct EntryPointItem in EntryPointItems)
							{
								string serializedVariables = null;
								// Only items that came from StartingItems have serialized
								// variables, and all other entry items start with null.
								if (WorkflowItemIDToSerializedVariables.ContainsKey(EntryPointItem.ID)) serializedVariables = WorkflowItemIDToSerializedVariables[EntryPointItem.ID];
								StartWorkFlowItem(EntryPointItem, EmbeddedWorkflowParameters.ParentLastInlineConditionAgentID, EmbeddedWorkflowParameters.ParentPreviousExecutionAgentID, String.Empty, false, serializedVariables, String.Empty);
							}
						}
						else
						{
							EndWorkFlow(AutomationObjectRunResultType.Error, RunningWorkflowInstanceStrings.MissingOrAmbiguousStartingPoint);
						}
					}
				}
			}
			catch (Exception e)
			{
				// A failed setup ends the run, as a failed dispatch does in Execute, so it does not
				// stay NotStarted with its timers running and no end reported.
				ExceptionManager.HandleServerException("Belvenex Execution Server 2022", e);
				EndWorkFlow(AutomationObjectRunResultType.Exception, RunningWorkflowInstanceStrings.FatalEngineError);
			}
			sw.Stop();
			// D4 pads the milliseconds to at least four digits, so 37 ms is written as 0037.
			Report.AppendFormat("Execute_OnThread: {0:D4}\r\n", sw.ElapsedMilliseconds);
		}
		#endregion ExecuteThread
	}
}
