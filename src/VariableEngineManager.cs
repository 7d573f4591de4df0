/*
 * Runs variable engines on a fixed set of worker threads and gives workflow code blocking calls
 * into them, keyed by workflow instance ID. Start creates eight workers; each builds its own pool
 * of engines, and Start waits until every worker reports Initialized. Each message-sending method
 * packs its arguments into an Object[] and sends a VariableEngineMessage through
 * ProcessMessage_Sync. That method pins the instance ID to one worker, the least loaded on first
 * use, so later calls reach the engine that worker bound to it. The worker runs the matching
 * _OnThread handler and posts the message back with Results, which the wrapper unpacks by index.
 * When ENABLE_VARENGINE is false, Start returns at once and the wrappers return defaults without
 * sending anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using BelveNex.Constructs.v11;
using BelveNex.Utilities.v11;
using System.Diagnostics;

using BelveNex.VariableEngine;
using System.Runtime.CompilerServices;
using BelveNex.BPAServer.DataManager.v11;

namespace BelveNex.BPAServer.Execution
{
    public class VariableEngineManager : CommonBase
    {
        #region CONSTANTS
        private const string BPASEXEC_KILLSWITCH_INPUTFILENAME = "BPASEXEC_Debug_VariableEngineManagerKillSwitch.xml";
        /// <summary>
        /// Number of worker threads Start creates. Each worker builds INITIAL_VAR_ENGINES engines,
        /// so a full start holds 8 × 4 = 32 engines when every one initializes.
        /// </summary>
        private const int INITIAL_THREADS = 8;
        #endregion

        #region Constructors
        public VariableEngineManager() { }
        #endregion

        #region Fields
        private string m_ProcessName = String.Empty;
        private bool m_CleanedUp = false;
        private string m_InputFile = String.Format("{0}{1}", InfoManager.GetExePath(), BPASEXEC_KILLSWITCH_INPUTFILENAME);

        /// <summary>
        /// Worker threads created by Start. The list stays null until Start runs, and
        /// FindLeastUtilizedThread and Stop both read it, so Start must run first.
        /// </summary>
        private List<VariableEngineThread> m_ThreadPool = null;
        /// <summary>
        /// Pins each workflow instance ID to the worker that holds its engine. Engine bindings live
        /// in that worker's own map, so a call routed to another worker would not find them.
        /// Entries are added on first use and removed by UninitializeVariableEngine1.
        /// </summary>
        private Dictionary<string, VariableEngineThread> m_WorkflowInstanceIDToThread = null;
		private string m_EventLogSource = "Belvenex Execution Server 2022";

        /// <summary>
        /// When false, Start creates nothing, and each message-sending method returns its default
        /// (true, an empty string or an empty dictionary) without touching the workers.
        /// </summary>
        private bool ENABLE_VARENGINE = true;
        private bool POOL_VARENGINES = true;
        #endregion

        #region MessagingEnums
        /// <summary>
        /// One value per operation a worker can run. ProcessMessage_OnThread has a case for each.
        /// The Parameters and Results layout for each value is fixed by its wrapper and _OnThread
        /// handler pair, so both sides must change together.
        /// </summary>
        public enum VariableEngineMessageType
        {
            ApplyChildSharedVariableValues,
            ApplyParentSharedVariableValues,
            CreateAndInitializeVariableEngine,
            UninitializeVariableEngine,
            CreateVariablesInEngine,
            CreateServerConstants,
            UpdateNameValuePairs,
            GetBase64Serialization,
            SetBase64Serialization,
            SetConditionParameters,
            EvaluateExpression,
            EvaluateComplexExpression,
            GetVariableAgentID,
            CheckAvailability,
            GetVariableValue,
            GetNameValuePairs,
            UpdateParameters,
        }
        /// <summary>
        /// Holds one request and its reply. The caller fills MessageType, WorkflowInstanceID and
        /// Parameters, the worker fills Results, and the same object travels back through
        /// ProcessedMessages.
        /// </summary>
        public class VariableEngineMessage
        {
            /// <summary>
            /// A fresh GUID for each message. VariableEngineThread1.ProcessMessage finds the reply
            /// by this value, so it must stay unique while the message is in flight.
            /// </summary>
            public string ID = Guid.NewGuid().ToString();
            public string WorkflowInstanceID = String.Empty;
            public VariableEngineMessageType MessageType;
            public Object[] Parameters = null;
            public Object[] Results = null;

            /// <summary>
            /// Called by ProcessMessage_Sync only after Results has been copied, so nothing read
            /// later depends on these fields.
            /// </summary>
            public void CleanUp()
            {
                ID = null;
                WorkflowInstanceID = null;
                Parameters = null;
                Results = null;
            }
        }
        #endregion

        #region Interface
        #region Items
        /// <summary>
        /// Builds the worker pool and blocks the caller until each worker's MessageLoop has set up
        /// its engine pool.
        /// </summary>
        public void Start()
        {
            if (!ENABLE_VARENGINE)
                return;

            // The process name is read into m_ProcessName, and the Process handle is disposed
            // right after.
            Process myProcess = Process.GetCurrentProcess();
            m_ProcessName = myProcess.ProcessName;
            myProcess.Dispose();

            m_ThreadPool = new List<VariableEngineThread>();
            m_WorkflowInstanceIDToThread = new Dictionary<string, VariableEngineThread>();
            for (int i = 0; i < INITIAL_THREADS; i++)
            {
                // StartProcessing launches MessageLoop, which runs InitVarEnginePool on the new
                // thread. Initialized turns true only when that setup finishes.
                VariableEngineThread theThread = new VariableEngineThread1();
                theThread.StartProcessing();
                lock (m_ThreadPool)
                {
                    m_ThreadPool.Add(theThread);
                }
            }

            // Let's make sure that all threads have completed initialization before we allow ourselves to stop this thread
            bool bAllThreadsInitialized = false;
            // Polls every millisecond until all workers report Initialized. InitVarEnginePool sets
            // the flag even when none of its engines could be built (it logs an error instead), so
            // the loop ends once every worker has run its setup.
            while (!bAllThreadsInitialized)
            {
                bAllThreadsInitialized = true;
                lock (m_ThreadPool)
                {
                    foreach (VariableEngineThread thread in m_ThreadPool)
                        if (!thread.Initialized)
                            bAllThreadsInitialized = false;
                }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Only sets each worker's terminate flag and returns without waiting. Each MessageLoop
        /// finishes its current message, leaves its loop and disposes its engines on its own
        /// thread. Callers still waiting in ProcessMessage stop polling and get null.
        /// </summary>
        public void Stop()
        {
            lock (m_ThreadPool)
            {
                foreach (VariableEngineThread thread in m_ThreadPool)
                    thread.StopProcessing();
            }
        }

        /// <summary>
        /// Maps the workflow's variable type to the engine's explicit text type. NumberType gives
        /// Number, TextType gives Expression, and any other type falls through to Unspecified.
        /// </summary>
        static BelveNexVariableExplicitTextType MapVariableTextTypes(VariableType theType)
        {
            BelveNexVariableExplicitTextType theRetValue = BelveNexVariableExplicitTextType.Unspecified;
            switch (theType)
            {
                case VariableType.NumberType:
                    theRetValue = BelveNexVariableExplicitTextType.Number;
                    break;
                case VariableType.TextType:
                    theRetValue = BelveNexVariableExplicitTextType.Expression;
                    break;
            }
            return theRetValue;
        }

        /// <summary>
        /// Renames trigger parameter names to condition parameter names, matching without regard to
        /// case. For example, "triggeredOn" becomes "AGENT", and both TRIGGEREDDATETIME and
        /// DATETIMETRIGGERING become "DATETIME". An unmatched name is returned as passed, in its
        /// original case, and a null name throws from ToUpper.
        /// </summary>
        public static string MapTriggerParamToConditionParam(string TriggerParamName)
        {
            string theRetValue = TriggerParamName;
            switch (TriggerParamName.ToUpper())
            {
                case "TRIGGER":
                    theRetValue = "NAME";
                    break;
                case "TRIGGEREDDATETIME":
                    theRetValue = "DATETIME";
                    break;
                case "TRIGGEREDON":
                    theRetValue = "AGENT";
                    break;
                case "DATETIMETRIGGERING":
                    theRetValue = "DATETIME";
                    break;
                case "TRIGGERTAG":
                    theRetValue = "AML";
                    break;

            }
            return theRetValue;
        }
        #endregion

        #region Processing
        /// <summary>
        /// Chooses the worker for an instance ID that has no pin yet. The fewest UsedEngines wins,
        /// a tie goes to the worker with more TotalEngines, and a full tie keeps the earlier one.
        /// With (used, total) of (2,4), (1,4), (1,5), the third is chosen. Reading element 0 needs
        /// a non-empty pool, which Start provides.
        /// </summary>
        VariableEngineThread FindLeastUtilizedThread()
        {
            VariableEngineThread theLeastUtilized = m_ThreadPool[0];
            lock (m_ThreadPool)
            {
                VariableEngineThread theCurrentThread = null;
                // Element 0 is the starting candidate, so the scan begins at index 1.
                for (int i = 1; i < m_ThreadPool.Count; i++)
                {
                    theCurrentThread = m_ThreadPool[i];
                    if (theCurrentThread.UsedEngines < theLeastUtilized.UsedEngines)
                    {
                        theLeastUtilized = theCurrentThread;
                    }
                    else
                    {
                        if (theCurrentThread.UsedEngines == theLeastUtilized.UsedEngines)
                        {
                            if (theCurrentThread.TotalEngines > theLeastUtilized.TotalEngines)
                            {
                                theLeastUtilized = theCurrentThread;
                            }
                        }
                    }
                }
            }
            return theLeastUtilized;
        }

        /// <summary>
        /// Sends one message and blocks until its reply comes back. The instance ID goes to its
        /// pinned worker, or is pinned now to the least loaded one, and that worker's
        /// ProcessMessage does the waiting.
        /// </summary>
        private Object[] ProcessMessage_Sync(string WorkflowInstanceID, VariableEngineMessageType MessageType, Object[] Parameters)
        {
            Object[] theRetValue = null;
            VariableEngineThread theThread = null;

            bool bContainsKey = false;
            lock(m_WorkflowInstanceIDToThread)
            {
                bContainsKey = m_WorkflowInstanceIDToThread.TryGetValue(WorkflowInstanceID, out theThread);
            }


            // The check and the Add take the lock separately. If another caller pins the same ID
            // between the two steps, its thread is taken.
            if (bContainsKey == false)
            {
                // The choice is made outside this map's lock; FindLeastUtilizedThread only reads
                // the workers' counters under the pool lock.
                theThread = FindLeastUtilizedThread();
                lock (m_WorkflowInstanceIDToThread)
                {
                    if (m_WorkflowInstanceIDToThread.ContainsKey(WorkflowInstanceID))
                        theThread = m_WorkflowInstanceIDToThread[WorkflowInstanceID];
                    else
                        m_WorkflowInstanceIDToThread.Add(WorkflowInstanceID, theThread);
                }
            }

            VariableEngineMessage theMessage = new VariableEngineMessage();
            theMessage.MessageType = MessageType;
            theMessage.WorkflowInstanceID = WorkflowInstanceID;
            theMessage.Parameters = Parameters;
            // Blocks on the calling thread. The reply is null when the worker was told to stop
            // before answering. Its Results is null when the handler threw, because MessageLoop
            // posts the message back from a finally block without Results having been set.
            VariableEngineMessage theResponse = theThread.ProcessMessage(theMessage);
            if (theResponse != null)
            {
                if (theResponse.Results != null)
                {
                    // Array.Clone makes a shallow copy. The returned array is separate from the
                    // message that CleanUp then clears, but its elements are the same objects.
                    theRetValue = theResponse.Results.Clone() as Object[];
                }
                theResponse.CleanUp();
            }
            return theRetValue;
        }

        /// <summary>
        /// Returns true without doing anything when engines are disabled, so callers see that case
        /// as success.
        /// </summary>
        public bool CreateAndInitializeVariableEngine(string WorkflowInstanceID)
        {
            if (ENABLE_VARENGINE == false)
                return true;

            return CreateAndInitializeVariableEngine1(WorkflowInstanceID);
        }
        /// <summary>
        /// Asks the pinned worker to bind a pooled engine to the ID. The handler answers with
        /// Results[0] = true, which is unboxed here.
        /// </summary>
        private bool CreateAndInitializeVariableEngine1(string WorkflowInstanceID)
        {
            bool bRetValue = false;

            string strForDebug = "CreateAndInitializeVariableEngine1";
            VariableEngineMessageType messageType = VariableEngineMessageType.CreateAndInitializeVariableEngine;

            Stopwatch timer = StartStopwatch();
            // This per-call Guid travels in the last parameter slot, so the worker's handler
            // passes the same value to its own StopStopWatch. Every wrapper below follows the same
            // pattern: the instance ID first and the Guid last.
            string Guid = System.Guid.NewGuid().ToString();

            // The slot order must match CreateAndInitializeVariableEngine_OnThread: [0] is the
            // instance ID and [1] is the Guid.
            Object[] Params = new Object[2];
            Params[0] = WorkflowInstanceID;
            Params[1] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            bRetValue = (bool)Results[0];

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
            return bRetValue;
        }

        /// <summary>
        /// Gives a workflow item that starts with saved variables (a resumed run) an engine of its
        /// own, keyed by the item's ID and loaded with them; a previous engine of the item is
        /// released first.
        /// </summary>
        public void CreateWorkflowItemVariableEngine(string WorkflowItemID, string SerializedVariables)
        {
            // A null or empty serialization leaves any existing engine for the item as it is.
            if (String.IsNullOrEmpty(SerializedVariables))
                return;
            // Releasing first gives the item a clean engine. If nothing is bound yet, the worker's
            // handler throws, MessageLoop swallows the failure, and the release still removes the
            // pin.
            UninitializeVariableEngine(WorkflowItemID);
            // With the pin removed, the new engine may land on a different worker.
            // SetBase64Serialization then replaces that engine's contents with the saved
            // variables.
            if (CreateAndInitializeVariableEngine(WorkflowItemID))
                SetBase64Serialization(WorkflowItemID, SerializedVariables);
        }

        /// <summary>
        /// Returns the engine bound to the ID to its worker's pool and drops the ID's pin.
        /// </summary>
        public void UninitializeVariableEngine(string WorkflowInstanceID)
        {
            if (ENABLE_VARENGINE == false)
                return;

            UninitializeVariableEngine1(WorkflowInstanceID);
        }
        private void UninitializeVariableEngine1(string WorkflowInstanceID)
        {
            string strForDebug = "UninitializeVariableEngine1";
            VariableEngineMessageType messageType = VariableEngineMessageType.UninitializeVariableEngine;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();


            Object[] Params = new Object[2];
            Params[0] = WorkflowInstanceID;
            Params[1] = Guid;

            // A null ID returns here, before any message is sent or dictionary lookup made, since
            // Dictionary rejects null keys.
            if (WorkflowInstanceID == null)
                return;

            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            // The pin is dropped only after the worker has handled the message, so the release
            // reaches the worker that holds the engine. The next create for this ID picks a worker
            // afresh.
            lock (m_WorkflowInstanceIDToThread)
            {
                if (m_WorkflowInstanceIDToThread.ContainsKey(WorkflowInstanceID))
                {
                    m_WorkflowInstanceIDToThread.Remove(WorkflowInstanceID);
                }
            }

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
        }

        /// <summary>
        /// Creates the workflow's variables in the instance's engine, then writes the list of
        /// created names and the saved engine state into VariableData.
        /// </summary>
        public void CreateVariablesInEngine(string WorkflowInstanceID, ArrayList WorkflowVariables, VariableListDataConstruct VariableData)
        {
            if (ENABLE_VARENGINE == false)
                return;

            CreateVariablesInEngine1(WorkflowInstanceID, WorkflowVariables, VariableData);
        }
        private void CreateVariablesInEngine1(string WorkflowInstanceID, ArrayList WorkflowVariables, VariableListDataConstruct VariableData)
        {
            string strForDebug = "CreateVariablesInEngine1";
            VariableEngineMessageType messageType = VariableEngineMessageType.CreateVariablesInEngine;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();

            // The slots are [0] instance ID, [1] the list of VariableConstruct and [2] Guid. The
            // worker reorders this same ArrayList object in place, so the caller's list comes back
            // with referenced variables moved to the front.
            Object[] Params = new Object[3];
            Params[0] = WorkflowInstanceID;
            Params[1] = WorkflowVariables;
            Params[2] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            // Null results mean the handler threw, or gave up on the dependency order and returned
            // null.
            if (Results == null)
                throw new Exception("Problem initializing Shared Variables");

            // Results[0] holds each created name followed by CR LF. Results[1] is the engine's
            // SaveSharedVariablesToXmlString output.
            VariableData.PersistantConstantList = (string)Results[0];
            VariableData.Base64Serialization = (string)Results[1];


            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
        }

        public void CreateServerConstants(string WorkflowInstanceID, ArrayList ServerConstants)
        {
            if (ENABLE_VARENGINE == false)
                return;

            CreateServerConstants1(WorkflowInstanceID, ServerConstants);
        }
        /// <summary>
        /// Adds the enabled server constants to the instance's engine. The handler returns an empty
        /// Results, so nothing is read back.
        /// </summary>
        private void CreateServerConstants1(string WorkflowInstanceID, ArrayList ServerConstants)
        {
            string strForDebug = "CreateServerConstants1";
            VariableEngineMessageType messageType = VariableEngineMessageType.CreateServerConstants;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();


            Object[] Params = new Object[3];
            Params[0] = WorkflowInstanceID;
            Params[1] = ServerConstants;
            Params[2] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
        }

        public void ApplyParentSharedVariableValues(string WorkflowInstanceID, string Base64Serialization, ArrayList WorkflowVariables)
        {
            if (ENABLE_VARENGINE == false)
                return;

            ApplyParentSharedVariableValues1(WorkflowInstanceID, Base64Serialization, WorkflowVariables);
        }
        /// <summary>
        /// Sends [0] ID, [1] the parent's serialization, [2] the variable list and [3] Guid. The
        /// handler may write new values into the list entries' InitalValue.
        /// </summary>
        private void ApplyParentSharedVariableValues1(string WorkflowInstanceID, string Base64Serialization, ArrayList WorkflowVariables)
        {
            string strForDebug = "ApplyParentSharedVariableValues1";
            VariableEngineMessageType messageType = VariableEngineMessageType.ApplyParentSharedVariableValues;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();

            Object[] Params = new Object[4];
            Params[0] = WorkflowInstanceID;
            Params[1] = Base64Serialization;
            Params[2] = WorkflowVariables;
            Params[3] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
        }

        public string ApplyChildSharedVariableValues(string WorkflowInstanceID, string Base64Serialization, ArrayList WorkflowVariables)
        {
            // A disabled engine gives an empty string, not null.
            if (ENABLE_VARENGINE == false)
                return String.Empty;

            return ApplyChildSharedVariableValues1(WorkflowInstanceID, Base64Serialization, WorkflowVariables);

        }

        /// <summary>
        /// Returns the child's serialization with this instance's Private variable values applied.
        /// The result is empty when the worker's copy failed as a whole.
        /// </summary>
        string ApplyChildSharedVariableValues1(string WorkflowInstanceID, string Base64Serialization, ArrayList WorkflowVariables)
        {
            string theRetValue = null;

            string strForDebug = "ApplyChildSharedVariableValues1";
            VariableEngineMessageType messageType = VariableEngineMessageType.ApplyChildSharedVariableValues;

            Stopwatch timer = StartStopwatch();

            string Guid = System.Guid.NewGuid().ToString();

            Object[] Params = new Object[4];
            Params[0] = WorkflowInstanceID;
            Params[1] = Base64Serialization;
            Params[2] = WorkflowVariables;
            Params[3] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            theRetValue = (string)Results[0];

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);

            return theRetValue;
        }

        public Dictionary<string, string> GetNameValuePairs(string WorkflowInstanceID)
        {
            // A disabled engine gives a new empty dictionary rather than null.
            if (ENABLE_VARENGINE == false)
                return new Dictionary<string, string>();

            return GetNameValuePairs1(WorkflowInstanceID);
        }
        /// <summary>
        /// Returns the engine's shared plain variables as pairs of name and string value.
        /// </summary>
        private Dictionary<string, string> GetNameValuePairs1(string WorkflowInstanceID)
        {
            Dictionary<string, string> theRetValue = null;

            string strForDebug = "GetNameValuePairs1";
            VariableEngineMessageType messageType = VariableEngineMessageType.GetNameValuePairs;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();

            Object[] Params = new Object[2];
            Params[0] = WorkflowInstanceID;
            Params[1] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            theRetValue = (Dictionary<string, string>)Results[0];

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
            return theRetValue;
        }

        public void UpdateNameValuePairs(string WorkflowInstanceID, Dictionary<string, string> NameValuePairs)
        {
            if (ENABLE_VARENGINE == false)
                return;

            UpdateNameValuePairs1(WorkflowInstanceID, NameValuePairs);
        }
        /// <summary>
        /// Sets existing variables from the pairs. A name the engine lacks makes the handler throw,
        /// which this method never sees, and the pairs set before that name stay applied.
        /// </summary>
        private void UpdateNameValuePairs1(string WorkflowInstanceID, Dictionary<string, string> NameValuePairs)
        {
            string strForDebug = "UpdateNameValuePairs1";
            VariableEngineMessageType messageType = VariableEngineMessageType.UpdateNameValuePairs;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();


            Object[] Params = new Object[3];
            Params[0] = WorkflowInstanceID;
            Params[1] = NameValuePairs;
            Params[2] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
        }

        public void UpdateParameters(string WorkflowInstanceID, Dictionary<string, string> NameValuePairs)
        {
            if (ENABLE_VARENGINE == false)
                return;

            UpdateParameters1(WorkflowInstanceID, NameValuePairs);
        }
        /// <summary>
        /// Works like UpdateNameValuePairs, but a name the engine lacks is created as a shared
        /// variable instead of stopping the rest.
        /// </summary>
        private void UpdateParameters1(string WorkflowInstanceID, Dictionary<string, string> NameValuePairs)
        {
            string strForDebug = "UpdateParameters1";
            VariableEngineMessageType messageType = VariableEngineMessageType.UpdateParameters;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();

            Object[] Params = new Object[3];
            Params[0] = WorkflowInstanceID;
            Params[1] = NameValuePairs;
            Params[2] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
        }

        public string GetBase64Serialization(string WorkflowInstanceID)
        {
            if (ENABLE_VARENGINE == false)
                return String.Empty;

            return GetBase64Serialization1(WorkflowInstanceID);
        }
        /// <summary>
        /// Returns the engine's saved shared variables as a string.
        /// </summary>
        private string GetBase64Serialization1(string WorkflowInstanceID)
        {
            string theRetValue = null;

            string strForDebug = "GetBase64Serialization1";
            VariableEngineMessageType messageType = VariableEngineMessageType.GetBase64Serialization;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();

            Object[] Params = new Object[2];
            Params[0] = WorkflowInstanceID;
            Params[1] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            theRetValue = (string)Results[0];

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
            return theRetValue;
        }

        public void SetBase64Serialization(string WorkflowInstanceID, string Base64Serialization)
        {
            if (ENABLE_VARENGINE == false)
                return;

            SetBase64Serialization1(WorkflowInstanceID, Base64Serialization);
        }
        /// <summary>
        /// Replaces the engine's contents: the handler clears the engine before loading the given
        /// serialization.
        /// </summary>
        private void SetBase64Serialization1(string WorkflowInstanceID, string Base64Serialization)
        {
            string strForDebug = "SetBase64Serialization1";
            VariableEngineMessageType messageType = VariableEngineMessageType.SetBase64Serialization;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();

            Object[] Params = new Object[3];
            Params[0] = WorkflowInstanceID;
            Params[1] = Base64Serialization;
            Params[2] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
        }

        public void SetConditionParameters(string WorkflowInstanceID, Dictionary<string, string> ConditionParameters)
        {
            if (ENABLE_VARENGINE == false)
                return;

            SetConditionParameters1(WorkflowInstanceID, ConditionParameters);
        }
        /// <summary>
        /// Sets condition parameters with the same set-or-create rule as UpdateParameters.
        /// </summary>
        private void SetConditionParameters1(string WorkflowInstanceID, Dictionary<string, string> ConditionParameters)
        {
            string strForDebug = "SetConditionParameters1";
            VariableEngineMessageType messageType = VariableEngineMessageType.SetConditionParameters;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();

            Object[] Params = new Object[3];
            Params[0] = WorkflowInstanceID;
            Params[1] = ConditionParameters;
            Params[2] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
        }

        /// <summary>
        /// ErrorText and ErrorNumber go in by value and come back from the results. The disabled
        /// path returns an empty string and leaves both unchanged.
        /// </summary>
        public string EvaluateExpression(string WorkflowInstanceID, string Expression, ref string ErrorText, ref int ErrorNumber)
        {
            if (ENABLE_VARENGINE == false)
                return string.Empty;

            return EvaluateExpression1(WorkflowInstanceID, Expression, ref ErrorText, ref ErrorNumber);
        }
        private string EvaluateExpression1(string WorkflowInstanceID, string Expression, ref string ErrorText, ref int ErrorNumber)
        {
            string theRetValue = null;

            string strForDebug = "EvaluateExpression1";
            VariableEngineMessageType messageType = VariableEngineMessageType.EvaluateExpression;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();

            // The slots are [0] ID, [1] expression, [2] error text, [3] error number (boxed) and
            // [4] Guid. The handler's Results hold [0] value, [1] text and [2] number.
            Object[] Params = new Object[5];
            Params[0] = WorkflowInstanceID;
            Params[1] = Expression;
            Params[2] = ErrorText;
            Params[3] = ErrorNumber;
            Params[4] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            theRetValue = (string)Results[0];
            ErrorText = (string)Results[1];
            // The unboxing relies on the handler storing an int in this slot, which it does on
            // each of its paths.
            ErrorNumber = (int)Results[2];

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
            return theRetValue;
        }

        public string EvaluateComplexExpression(string WorkflowInstanceID, string Expression)
        {
            if (ENABLE_VARENGINE == false)
                return string.Empty;

            return EvaluateComplexExpression1(WorkflowInstanceID, Expression);
        }
        /// <summary>
        /// Returns the evaluated expression, or the expression itself when the engine could not
        /// evaluate it.
        /// </summary>
        private string EvaluateComplexExpression1(string WorkflowInstanceID, string Expression)
        {
            string theRetValue = null;

            string strForDebug = "EvaluateComplexExpression1";
            VariableEngineMessageType messageType = VariableEngineMessageType.EvaluateComplexExpression;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();

            Object[] Params = new Object[3];
            Params[0] = WorkflowInstanceID;
            Params[1] = Expression;
            Params[2] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            theRetValue = (string)Results[0];

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
            return theRetValue;
        }

        public string GetVariableAgentID(string WorkflowInstanceID)
        {
            if (ENABLE_VARENGINE == false)
                return string.Empty;

            return GetVariableAgentID1(WorkflowInstanceID);
        }
        /// <summary>
        /// Reads the VariableAgent variable that CreateVariablesInEngine adds, or an empty string
        /// when that read fails.
        /// </summary>
        private string GetVariableAgentID1(string WorkflowInstanceID)
        {
            string theRetValue = null;

            string strForDebug = "GetVariableAgentID1";
            VariableEngineMessageType messageType = VariableEngineMessageType.GetVariableAgentID;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();

            Object[] Params = new Object[2];
            Params[0] = WorkflowInstanceID;
            Params[1] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            theRetValue = (string)Results[0];

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
            return theRetValue;
        }

        public bool CheckAvailability(string WorkflowInstanceID)
        {
            // Returns true when engines are disabled, so a disabled server reports every instance
            // as available.
            if (ENABLE_VARENGINE == false)
                return true;

            return CheckAvailability1(WorkflowInstanceID);
        }
        /// <summary>
        /// Returns true only when the pinned worker has an engine bound to the ID. Asking about an
        /// unknown ID also pins it to a worker, through ProcessMessage_Sync.
        /// </summary>
        private bool CheckAvailability1(string WorkflowInstanceID)
        {
            bool theRetValue = false;

            string strForDebug = "CheckAvailability1";
            VariableEngineMessageType messageType = VariableEngineMessageType.CheckAvailability;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();

            Object[] Params = new Object[2];
            Params[0] = WorkflowInstanceID;
            Params[1] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            theRetValue = (bool)Results[0];

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
            return theRetValue;
        }

        public string GetVariableValue(string WorkflowInstanceID, string VariableName)
        {
            if (ENABLE_VARENGINE == false)
                return string.Empty;

            return GetVariableValue1(WorkflowInstanceID, VariableName);
        }
        /// <summary>
        /// Returns one variable's value as a string, or an empty string when the read failed.
        /// </summary>
        private string GetVariableValue1(string WorkflowInstanceID, string VariableName)
        {
            string theRetValue = null;

            string strForDebug = "GetVariableValue1";
            VariableEngineMessageType messageType = VariableEngineMessageType.GetVariableValue;

            Stopwatch timer = StartStopwatch();
            string Guid = System.Guid.NewGuid().ToString();

            Object[] Params = new Object[3];
            Params[0] = WorkflowInstanceID;
            Params[1] = VariableName;
            Params[2] = Guid;
            Object[] Results = ProcessMessage_Sync(WorkflowInstanceID, messageType, Params);

            theRetValue = (string)Results[0];

            StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
            return theRetValue;
        }
        #endregion
        #endregion

        #region Engine Threads
        /// <summary>
        /// One pooled engine plus its checkout state. CheckOutEngine skips wrappers whose Locked
        /// flag is set.
        /// </summary>
        private class VariableEngineWrapper
        {
            public string ID = Guid.NewGuid().ToString();
            public bool Locked = false;
            /// <summary>
            /// Counts checkouts since Checkout last rebuilt the engine.
            /// </summary>
            private int LifeTimeCheckouts = 0;
            public BelveNex.VariableEngine.VariableEngine AMVariableEngine = null;

            public VariableEngineWrapper() { }

            public void CreateVariableEngine()
            {
                try
                {
                    // An engine that fails to construct or initialize leaves AMVariableEngine null
                    // after the error is reported. Callers test for null to drop the wrapper or
                    // try again.
                    AMVariableEngine = new BelveNex.VariableEngine.VariableEngine(true, 1033);
                    AMVariableEngine.Initialize();
                }
                catch (Exception ex)
                {
                    AMVariableEngine = null;
                    ExceptionManager.HandleServerException(ex);
                }
            }

            public void DisposeVariableEngine()
            {
                AMVariableEngine.Shutdown();
                AMVariableEngine = null;
            }

            /// <summary>
            /// On the 101st checkout since the last rebuild (the counter reaches 101, which is more
            /// than 100), the engine is shut down and rebuilt, and the counter starts again at 0.
            /// </summary>
            public void Checkout()
            {
                Locked = true;
                LifeTimeCheckouts++;
                if (LifeTimeCheckouts > 100)
                {
                    LifeTimeCheckouts = 0;
                    DisposeVariableEngine();
                    CreateVariableEngine();
                }
            }

            /// <summary>
            /// Only clears the flag; CheckInEngine rebuilds the engine before calling this.
            /// </summary>
            public void Checkin()
            {
                Locked = false;
            }
        }

        /// <summary>
        /// A worker thread with its own engine pool and its own map from instance to engine. The
        /// handlers run on m_Thread, while the manager reads the counters and Initialized from
        /// other threads.
        /// </summary>
        private abstract class VariableEngineThread : CommonBase
        {
            /// <summary>
            /// Engines built during pool setup. CheckOutEngine grows the pool past this when every
            /// engine is checked out.
            /// </summary>
            private const int INITIAL_VAR_ENGINES = 4;

            public string ID = Guid.NewGuid().ToString();
            private Thread m_Thread = null;
            /// <summary>
            /// Maps an instance ID to the wrapper bound to it. A bound wrapper stays Locked until
            /// UninitializeVariableEngine_OnThread, or a rebind of the same ID, checks it in.
            /// </summary>
            public Dictionary<string, VariableEngineWrapper> WorkflowInstanceIDToVariableEngine = null;
            public List<VariableEngineWrapper> VarEnginePool = null;
            /// <summary>
            /// UsedEngines counts checked-out wrappers, both bound ones and scratch ones borrowed
            /// for parent or child copies. TotalEngines counts the wrappers in the pool.
            /// FindLeastUtilizedThread balances on both.
            /// </summary>
            public int UsedEngines = 0;
            public int TotalEngines = 0;
            public bool Initialized = false;
            private string m_EventLogSource = "Belvenex Execution Server 2022";

            public VariableEngineThread()
            {
                WorkflowInstanceIDToVariableEngine = new Dictionary<string, VariableEngineWrapper>();
                VarEnginePool = new List<VariableEngineWrapper>();
            }

            protected abstract void MessageLoop();
            public abstract VariableEngineMessage ProcessMessage(VariableEngineMessage thePendingMessage);

            /// <summary>
            /// The thread is created with default settings, so it is a foreground thread and keeps
            /// the process running until MessageLoop ends.
            /// </summary>
            public void StartProcessing()
            {
                m_Thread = new Thread(new ThreadStart(() => MessageLoop()));
                m_Thread.Name = "Variable Engine Manager Thread";
                m_Thread.Start();
            }

            /// <summary>
            /// Sets the inherited terminate flag, which both MessageLoop and ProcessMessage's wait
            /// check.
            /// </summary>
            public void StopProcessing()
            {
                m_Terminated = true;
            }

            /// <summary>
            /// Runs the handler for the message type. Each enum value has a case, and a value
            /// outside them returns null.
            /// </summary>
            protected Object[] ProcessMessage_OnThread(VariableEngineMessageType MessageType, Object[] Parameters)
            {
                Object[] theRetValue = null;
                switch (MessageType)
                {
                    case VariableEngineMessageType.ApplyParentSharedVariableValues:
                        theRetValue = ApplyParentSharedVariableValues_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.ApplyChildSharedVariableValues:
                        theRetValue = ApplyChildSharedVariableValues_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.CreateAndInitializeVariableEngine:
                        theRetValue = CreateAndInitializeVariableEngine_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.UninitializeVariableEngine:
                        theRetValue = UninitializeVariableEngine_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.CreateVariablesInEngine:
                        theRetValue = CreateVariablesInEngine_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.CreateServerConstants:
                        theRetValue = CreateServerConstants_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.UpdateNameValuePairs:
                        theRetValue = UpdateNameValuePairs_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.GetBase64Serialization:
                        theRetValue = GetBase64Serialization_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.SetBase64Serialization:
                        theRetValue = SetBase64Serialization_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.SetConditionParameters:
                        theRetValue = SetConditionParameters_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.EvaluateExpression:
                        theRetValue = EvaluateExpression_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.EvaluateComplexExpression:
                        theRetValue = EvaluateComplexExpression_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.GetVariableAgentID:
                        theRetValue = GetVariableAgentID_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.CheckAvailability:
                        theRetValue = CheckAvailability_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.GetVariableValue:
                        theRetValue = GetVariableValue_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.GetNameValuePairs:
                        theRetValue = GetNameValuePairs_OnThread(Parameters);
                        break;
                    case VariableEngineMessageType.UpdateParameters:
                        theRetValue = UpdateParameters_OnThread(Parameters);
                        break;
                }
                return theRetValue;
            }

            /// <summary>
            /// Builds up to four engines; one that fails to build is left out and not retried here.
            /// Returns at once if the pool already holds engines. Initialized is set at the end
            /// even when TotalEngines stays 0, so Start's wait can finish.
            /// </summary>
            protected void InitVarEnginePool()
            {
                if (VarEnginePool.Count > 0)
                    return;

                for (int i = 0; i < INITIAL_VAR_ENGINES; i++)
                {
                    VariableEngineWrapper theWrapper = new VariableEngineWrapper();
                    theWrapper.CreateVariableEngine();
                    if (theWrapper.AMVariableEngine != null)
                    {
                        lock (VarEnginePool)
                        {
                            VarEnginePool.Add(theWrapper);
                        }
                        TotalEngines++;
                    }
                }

                if (TotalEngines == 0)
                    StringManager.GuardedWriteToEventLog(m_EventLogSource, "Problems initializing the variable engine", EventLogEntryType.Error);

                Initialized = true;
            }

            protected void DisposeVarEnginePool()
            {
                lock (VarEnginePool)
                {
                    foreach (VariableEngineWrapper theWrapper in VarEnginePool)
                        theWrapper.DisposeVariableEngine();
                    VarEnginePool.Clear();
                }
            }

            /// <summary>
            /// Hands out the first unlocked wrapper in pool order. If every wrapper is locked, it
            /// builds one more and adds it. If that build fails, it sleeps 1 ms and tries again, so
            /// it returns only with a wrapper whose engine exists.
            /// </summary>
            private VariableEngineWrapper CheckOutEngine()
            {
                VariableEngineWrapper theRetValue = null;
                while (theRetValue == null)
                {
                    lock (VarEnginePool)
                    {
                        foreach (VariableEngineWrapper theWrapper in VarEnginePool)
                        {
                            if (!theWrapper.Locked)
                            {
                                theWrapper.Checkout();
                                UsedEngines++;
                                return theWrapper;
                            }
                        }
                    }

                    VariableEngineWrapper theNewWrapper = new VariableEngineWrapper();
                    theNewWrapper.CreateVariableEngine();
                    if (theNewWrapper.AMVariableEngine != null)
                    {
                        theNewWrapper.Checkout();
                        UsedEngines++;
                        lock (VarEnginePool)
                        {
                            VarEnginePool.Add(theNewWrapper);
                        }
                        TotalEngines++;
                        return theNewWrapper;
                    }
                    Thread.Sleep(1);
                }
                return theRetValue;
            }

            /// <summary>
            /// Rebuilds the engine before handing it back, so the next borrower gets an engine with
            /// none of the previous user's variables. The flag and the counter change together
            /// under the pool lock.
            /// </summary>
            private void CheckInEngine(VariableEngineWrapper theWrapper)
            {
                theWrapper.DisposeVariableEngine();
                theWrapper.CreateVariableEngine();
                lock (VarEnginePool)
                {
                    theWrapper.Checkin();
                    UsedEngines--;
                }
            }

            /// <summary>
            /// Returns null when no wrapper is bound to the ID. CheckAvailability_OnThread uses it
            /// directly, so a missing binding reports false instead of throwing.
            /// </summary>
            private BelveNex.VariableEngine.VariableEngine GetEngine(string WorkflowInstanceID)
            {
                BelveNex.VariableEngine.VariableEngine theEngine = null;
                VariableEngineWrapper theWrapper = null;
                lock (WorkflowInstanceIDToVariableEngine)
                {
                    WorkflowInstanceIDToVariableEngine.TryGetValue(WorkflowInstanceID, out theWrapper);
                }
                if (theWrapper != null)
                    theEngine = theWrapper.AMVariableEngine;
                return theEngine;
            }

            /// <summary>
            /// Throws when nothing is bound. MessageLoop catches the exception, and the caller's
            /// Results come back null.
            /// </summary>
            private BelveNex.VariableEngine.VariableEngine GetRequiredEngine(string WorkflowInstanceID)
            {
                BelveNex.VariableEngine.VariableEngine theEngine = GetEngine(WorkflowInstanceID);
                if (theEngine == null)
                    throw new NullReferenceException();
                return theEngine;
            }

            /// <summary>
            /// Binds a pooled engine to the instance. If the ID is already bound, the old entry is
            /// replaced, which keeps the Add below from throwing on a duplicate key, and its engine
            /// goes back to the pool. A null ID is rejected before any engine is checked out.
            /// </summary>
            private Object[] CreateAndInitializeVariableEngine_OnThread(Object[] Parameters)
            {
                string strForDebug = "CreateAndInitializeVariableEngine_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                string Guid = (string)Parameters[1];

                if (WorkflowInstanceID == null)
                    throw new ArgumentNullException("WorkflowInstanceID is NULL");

                // The new wrapper is checked out before the map changes. The old one is still
                // Locked, so the old and new bindings never share a wrapper.
                VariableEngineWrapper theWrapper = CheckOutEngine();
                VariableEngineWrapper theOldWrapper = null;
                lock (WorkflowInstanceIDToVariableEngine)
                {
                    if (WorkflowInstanceIDToVariableEngine.TryGetValue(WorkflowInstanceID, out theOldWrapper))
                        WorkflowInstanceIDToVariableEngine.Remove(WorkflowInstanceID);
                    WorkflowInstanceIDToVariableEngine.Add(WorkflowInstanceID, theWrapper);
                }
                // The old wrapper is checked in after the swap, which rebuilds it and discards the
                // old instance's variables.
                if (theOldWrapper != null)
                    CheckInEngine(theOldWrapper);

                Object[] Results = new Object[1];
                Results[0] = true;

                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            private Object[] UninitializeVariableEngine_OnThread(Object[] Parameters)
            {
                string strForDebug = "UninitializeVariableEngine_OnThread";
                Stopwatch timer = StartStopwatch();
                // Throws when no engine is bound, leaving the map and pool unchanged; the caller
                // ignores that failure.
                string WorkflowInstanceID = (string)Parameters[0];
                string Guid = (string)Parameters[1];

                VariableEngineWrapper theWrapper = null;
                lock (WorkflowInstanceIDToVariableEngine)
                {
                    WorkflowInstanceIDToVariableEngine.TryGetValue(WorkflowInstanceID, out theWrapper);
                }
                if (theWrapper == null || theWrapper.AMVariableEngine == null)
                    throw new NullReferenceException();

                lock (WorkflowInstanceIDToVariableEngine)
                {
                    WorkflowInstanceIDToVariableEngine.Remove(WorkflowInstanceID);
                }
                // Check-in rebuilds the engine, so the instance's variables are discarded here.
                CheckInEngine(theWrapper);

                Object[] Results = new Object[0];
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            private Object[] CreateVariablesInEngine_OnThread(Object[] Parameters)
            {
                string strForDebug = "CreateVariablesInEngine_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                ArrayList WorkflowVariables = (ArrayList)Parameters[1];
                string Guid = (string)Parameters[2];

                BelveNex.VariableEngine.VariableEngine theEngine = GetRequiredEngine(WorkflowInstanceID);

                string theConstantList = String.Empty;
                string theSerialization = String.Empty;

                // Collect the variables that are referenced by the initial values of other variables
                List<VariableConstruct> theReferenced = new List<VariableConstruct>();
                for (int i = 0; i < WorkflowVariables.Count; i++)
                {
                    VariableConstruct theVariable = (VariableConstruct)WorkflowVariables[i];
                    // Only plain variables whose initial value contains % can refer to others.
                    // Dataset and Array entries, and literal values, are skipped as referrers.
                    if (theVariable.DataType != GlobalDataType.Variable || !theVariable.InitalValue.Contains("%"))
                        continue;

                    for (int j = 0; j < WorkflowVariables.Count; j++)
                    {
                        if (i == j)
                            continue;
                        VariableConstruct theOther = (VariableConstruct)WorkflowVariables[j];
                        // Matching is a case-insensitive substring test on the name. A variable
                        // named B counts as referenced by "%b%+1", and also by any value that
                        // merely contains the letter b. Each referenced variable is listed once,
                        // in the order first found.
                        if (theVariable.InitalValue.ToLower().Contains(theOther.Name.ToLower()) && !theReferenced.Contains(theOther))
                            theReferenced.Add(theOther);
                    }
                }

                // Order the referenced variables so that each one comes after the ones it depends on
                bool bSorted = false;
                int passes = 0;
                while (!bSorted)
                {
                    bSorted = true;
                    // With circular references such as A = %B% and B = %A%, the order never
                    // settles. After 101 passes the handler logs and returns null, and
                    // CreateVariablesInEngine1 then throws.
                    if (passes > 100)
                    {
                        StringManager.GuardedWriteToEventLog(m_EventLogSource, "Problem initializing variable engine: could not resolve Shared Variable dependency order", EventLogEntryType.Error);
                        return null;
                    }
                    passes++;

                    for (int k = theReferenced.Count - 1; k >= 0; k--)
                    {
                        VariableConstruct theCurrent = theReferenced[k];
                        // Takes each referenced variable out of the main list; they go back at the
                        // front once ordered. In later passes the Remove finds nothing and does
                        // nothing.
                        WorkflowVariables.Remove(theCurrent);
                        if (!theCurrent.InitalValue.Contains("%"))
                            continue;

                        // A variable that mentions one placed after it moves to the end and forces
                        // another pass. Example: with A = %B%+1, B = %C% and C = 5, the list [B,
                        // C] becomes [C, B] in pass one and stays that way in pass two.
                        for (int n = k + 1; n < theReferenced.Count; n++)
                        {
                            if (theCurrent.InitalValue.ToLower().Contains(theReferenced[n].Name.ToLower()))
                            {
                                theReferenced.RemoveAt(k);
                                theReferenced.Add(theCurrent);
                                bSorted = false;
                                break;
                            }
                        }
                    }
                }

                // Inserting from the last index backwards keeps the order. [C, B] placed ahead of
                // A gives C, B, A, so each variable is created after the variables its value uses.
                for (int i = theReferenced.Count - 1; i >= 0; i--)
                    WorkflowVariables.Insert(0, theReferenced[i]);

                for (int i = 0; i < WorkflowVariables.Count; i++)
                {
                    VariableConstruct theVariable = (VariableConstruct)WorkflowVariables[i];
                    if (theVariable.DataType == GlobalDataType.Variable)
                    {
                        string theValue = null;
                        // A number with a blank initial value starts at "0" without evaluation.
                        // Every other plain variable's initial value is evaluated in this engine,
                        // where the variables created before it already exist.
                        if (theVariable.VariableType == VariableType.NumberType && String.IsNullOrWhiteSpace(theVariable.InitalValue))
                            theValue = "0";
                        if (theValue != "0")
                            theValue = theEngine.EvaluateBelveNexExpression(theVariable.InitalValue);
                        theEngine.CreateSharedVariable(theVariable.Name, theValue, MapVariableTextTypes(theVariable.VariableType));
                    }
                    else if (theVariable.DataType == GlobalDataType.Dataset)
                    {
                        theEngine.CreateEmptySharedDataset(theVariable.Name);
                    }
                    else if (theVariable.DataType == GlobalDataType.Array)
                    {
                        theEngine.CreateEmptySharedArray(theVariable.Name);
                    }
                    // Every entry's name goes into the list, whatever its type, each followed by
                    // CR LF.
                    theConstantList = theConstantList + theVariable.Name + "\r\n";
                }

                // VariableAgent and WorkflowInstanceName are added to each instance as empty text
                // variables after the workflow's own. GetVariableAgentID_OnThread reads
                // VariableAgent.
                VariableConstruct theAgentVariable = new VariableConstruct();
                theAgentVariable.Name = "VariableAgent";
                theAgentVariable.DataType = GlobalDataType.Variable;
                theAgentVariable.VariableType = VariableType.TextType;
                theAgentVariable.InitalValue = String.Empty;
                theAgentVariable.CurrentValue = String.Empty;
                theEngine.CreateSharedVariable(theAgentVariable.Name, theAgentVariable.InitalValue, MapVariableTextTypes(theAgentVariable.VariableType));
                theConstantList = theConstantList + theAgentVariable.Name + "\r\n";

                VariableConstruct theInstanceNameVariable = new VariableConstruct();
                theInstanceNameVariable.Name = "WorkflowInstanceName";
                theInstanceNameVariable.DataType = GlobalDataType.Variable;
                theInstanceNameVariable.VariableType = VariableType.TextType;
                theInstanceNameVariable.InitalValue = String.Empty;
                theInstanceNameVariable.CurrentValue = String.Empty;
                theEngine.CreateSharedVariable(theInstanceNameVariable.Name, theInstanceNameVariable.InitalValue, MapVariableTextTypes(theInstanceNameVariable.VariableType));
                theConstantList = theConstantList + theInstanceNameVariable.Name + "\r\n";

                // The saved state includes the two added variables and is returned as Results[1].
                theSerialization = theEngine.SaveSharedVariablesToXmlString();

                Object[] Results = new Object[2];
                Results[0] = theConstantList;
                Results[1] = theSerialization;

                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            private Object[] CreateServerConstants_OnThread(Object[] Parameters)
            {
                string strForDebug = "CreateServerConstants_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                ArrayList ServerConstants = (ArrayList)Parameters[1];
                string Guid = (string)Parameters[2];

                BelveNex.VariableEngine.VariableEngine theEngine = GetRequiredEngine(WorkflowInstanceID);

                // Each entry is cast to ConstantConstruct. Disabled constants are skipped, and the
                // rest become constant variables with no catalog parameters.
                foreach (ConstantConstruct theConstant in ServerConstants)
                {
                    if (theConstant.Enabled)
                        theEngine.CreateConstantVariable(theConstant.Name, theConstant.Value, (VariableCatalogEntryParameters)null);
                }

                Object[] Results = new Object[0];
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            /// <summary>
            /// Copies parameter values from the parent into this instance. The parent's
            /// serialization is loaded into a borrowed scratch engine, and each plain variable
            /// flagged Parameter takes its value from there. The value is also written back into
            /// the variable's InitalValue, so the caller's list reflects it. A variable that fails
            /// to copy is skipped without stopping the rest; a parent serialization that fails to
            /// load is reported, and no value is copied.
            /// </summary>
            private Object[] ApplyParentSharedVariableValues_OnThread(Object[] Parameters)
            {
                string strForDebug = "ApplyParentSharedVariableValues_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                string Base64Serialization = (string)Parameters[1];
                ArrayList WorkflowVariables = (ArrayList)Parameters[2];
                string Guid = (string)Parameters[3];

                BelveNex.VariableEngine.VariableEngine theEngine = GetRequiredEngine(WorkflowInstanceID);

                BelveNex.VariableEngine.VariableEngine theParentEngine = null;
                VariableEngineWrapper theParentWrapper = null;
                try
                {
                    for (int i = 0; i < WorkflowVariables.Count; i++)
                    {
                        VariableConstruct theVariable = (VariableConstruct)WorkflowVariables[i];
                        if (theVariable.DataType != GlobalDataType.Variable || !theVariable.Parameter)
                            continue;

                        // The scratch engine is borrowed only at the first parameter variable. A
                        // list without parameters loads nothing and borrows nothing.
                        if (theParentWrapper == null)
                        {
                            theParentWrapper = CheckOutEngine();
                            if (theParentWrapper != null)
                                theParentEngine = theParentWrapper.AMVariableEngine;
                            if (theParentEngine == null)
                                throw new NullReferenceException();
                            theParentEngine.LoadSharedVariablesFromString(Base64Serialization);
                        }

                        try
                        {
                            string theValue = theParentEngine.GetVariableValueAsString(theVariable.Name);
                            theEngine.SetVariableValue(theVariable.Name, theValue);
                            theVariable.InitalValue = theValue;
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionManager.HandleServerException(ex);
                }
                finally
                {
                    // The scratch engine goes back through CheckInEngine, which rebuilds it and so
                    // drops the parent's variables.
                    if (theParentEngine != null)
                    {
                        CheckInEngine(theParentWrapper);
                        theParentEngine = null;
                    }
                }

                Object[] Results = new Object[0];
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            /// <summary>
            /// Copies this instance's Private plain variables into a scratch engine loaded with the
            /// child's serialization, and returns the updated serialization. If the copy as a whole
            /// fails (the serialization fails to load, say), it is reported, the scratch engine goes
            /// back to the pool and an empty string is returned. A single variable that fails is
            /// simply skipped.
            /// </summary>
            private Object[] ApplyChildSharedVariableValues_OnThread(Object[] Parameters)
            {
                string strForDebug = "ApplyChildSharedVariableValues_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                string Base64Serialization = (string)Parameters[1];
                ArrayList WorkflowVariables = (ArrayList)Parameters[2];
                string Guid = (string)Parameters[3];
                string theSerialization = String.Empty;

                BelveNex.VariableEngine.VariableEngine theEngine = GetRequiredEngine(WorkflowInstanceID);

                BelveNex.VariableEngine.VariableEngine theChildEngine = null;
                VariableEngineWrapper theChildWrapper = CheckOutEngine();
                if (theChildWrapper != null)
                    theChildEngine = theChildWrapper.AMVariableEngine;
                if (theChildEngine == null)
                    throw new NullReferenceException();

                try
                {
                    // The child's own state is loaded first. Copied values overwrite the matching
                    // variables, and all other variables keep the child's values.
                    theChildEngine.LoadSharedVariablesFromString(Base64Serialization);
                    for (int i = 0; i < WorkflowVariables.Count; i++)
                    {
                        VariableConstruct theVariable = (VariableConstruct)WorkflowVariables[i];
                        if (theVariable.DataType != GlobalDataType.Variable || !theVariable.Private)
                            continue;

                        try
                        {
                            string theValue = GetVariableValue(theVariable.Name, theEngine);
                            theChildEngine.SetVariableValue(theVariable.Name, theValue);
                        }
                        catch
                        {
                        }
                    }
                    theSerialization = theChildEngine.SaveSharedVariablesToXmlString();
                }
                catch (Exception ex)
                {
                    ExceptionManager.HandleServerException(ex);
                }
                finally
                {
                    if (theChildEngine != null)
                    {
                        // Check-in rebuilds the scratch engine, so the child's state does not stay
                        // in the pool.
                        CheckInEngine(theChildWrapper);
                        theChildEngine = null;
                    }
                }

                Object[] Results = new Object[1];
                Results[0] = theSerialization;
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            private Object[] GetNameValuePairs_OnThread(Object[] Parameters)
            {
                string strForDebug = "GetNameValuePairs_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                string Guid = (string)Parameters[1];

                BelveNex.VariableEngine.VariableEngine theEngine = GetRequiredEngine(WorkflowInstanceID);

                Dictionary<string, string> theNameValuePairs = new Dictionary<string, string>();
                // Lists the engine's shared-scope entries by name. Only entries whose value is a
                // VariablePropertiesOfTypeVariable are copied, and an entry whose string value
                // can't be read is skipped.
                SortedList<string, VariablePropertiesOfType> theProperties = theEngine.RecurseVariablePropertiesInScope(BelveNexVariableScopeType.Shared);
                foreach (KeyValuePair<string, VariablePropertiesOfType> theEntry in theProperties)
                {
                    string theName = theEntry.Key;
                    if (theName == null || theNameValuePairs.ContainsKey(theName))
                        continue;

                    try
                    {
                        if (theEntry.Value is VariablePropertiesOfTypeVariable)
                            theNameValuePairs.Add(theName, theEntry.Value.ValueAsString());
                    }
                    catch
                    {
                    }
                }

                Object[] Results = new Object[1];
                Results[0] = theNameValuePairs;
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            private Object[] UpdateNameValuePairs_OnThread(Object[] Parameters)
            {
                string strForDebug = "UpdateNameValuePairs_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                Dictionary<string, string> NameValuePairs = (Dictionary<string, string>)Parameters[1];
                string Guid = (string)Parameters[2];

                BelveNex.VariableEngine.VariableEngine theEngine = GetRequiredEngine(WorkflowInstanceID);

                theEngine.UnlockRuntimeObjects();
                // A name the engine lacks throws out of the loop, so later pairs are not applied
                // while earlier ones stay.
                foreach (KeyValuePair<string, string> thePair in NameValuePairs)
                    theEngine.SetVariableValue(thePair.Key, thePair.Value);

                Object[] Results = new Object[0];
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            private Object[] UpdateParameters_OnThread(Object[] Parameters)
            {
                string strForDebug = "UpdateParameters_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                Dictionary<string, string> NameValuePairs = (Dictionary<string, string>)Parameters[1];
                string Guid = (string)Parameters[2];

                BelveNex.VariableEngine.VariableEngine theEngine = GetRequiredEngine(WorkflowInstanceID);

                // When a name does not exist, VariableEngineVarDoesNotExistException leads to
                // creating it as a shared variable with this value. Any other exception ends the
                // loop and fails the message.
                foreach (KeyValuePair<string, string> thePair in NameValuePairs)
                {
                    try
                    {
                        theEngine.SetVariableValue(thePair.Key, thePair.Value);
                    }
                    catch (VariableEngineVarDoesNotExistException)
                    {
                        theEngine.CreateSharedVariable(thePair.Key, thePair.Value, (VariableCatalogEntryParameters)null);
                    }
                }

                Object[] Results = new Object[0];
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            private Object[] GetBase64Serialization_OnThread(Object[] Parameters)
            {
                string strForDebug = "GetBase64Serialization_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                string Guid = (string)Parameters[1];

                BelveNex.VariableEngine.VariableEngine theEngine = GetRequiredEngine(WorkflowInstanceID);

                Object[] Results = new Object[1];
                Results[0] = theEngine.SaveSharedVariablesToXmlString();
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            private Object[] SetBase64Serialization_OnThread(Object[] Parameters)
            {
                string strForDebug = "SetBase64Serialization_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                string Base64Serialization = (string)Parameters[1];
                string Guid = (string)Parameters[2];

                BelveNex.VariableEngine.VariableEngine theEngine = GetRequiredEngine(WorkflowInstanceID);

                // Clearing first means variables absent from the serialization do not survive from
                // the engine's previous state.
                theEngine.Clear();
                theEngine.LoadSharedVariablesFromString(Base64Serialization);

                Object[] Results = new Object[0];
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            private Object[] SetConditionParameters_OnThread(Object[] Parameters)
            {
                string strForDebug = "SetConditionParameters_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                Dictionary<string, string> ConditionParameters = (Dictionary<string, string>)Parameters[1];
                string Guid = (string)Parameters[2];

                BelveNex.VariableEngine.VariableEngine theEngine = GetRequiredEngine(WorkflowInstanceID);

                // Uses the same set-or-create rule as UpdateParameters_OnThread.
                foreach (KeyValuePair<string, string> thePair in ConditionParameters)
                {
                    try
                    {
                        theEngine.SetVariableValue(thePair.Key, thePair.Value);
                    }
                    catch (VariableEngineVarDoesNotExistException)
                    {
                        theEngine.CreateSharedVariable(thePair.Key, thePair.Value, (VariableCatalogEntryParameters)null);
                    }
                }

                Object[] Results = new Object[0];
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            private Object[] EvaluateExpression_OnThread(Object[] Parameters)
            {
                string strForDebug = "EvaluateExpression_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                string Expression = (string)Parameters[1];
                string ErrorText = (string)Parameters[2];
                int ErrorNumber = (int)Parameters[3];
                string Guid = (string)Parameters[4];

                BelveNex.VariableEngine.VariableEngine theEngine = GetRequiredEngine(WorkflowInstanceID);

                string theValue;
                try
                {
                    // The error text and number pass by ref into the engine and are returned with
                    // whatever it wrote.
                    theValue = theEngine.EvaluateExpressionForEvaluateObject(Expression, ref ErrorText, ref ErrorNumber);
                }
                catch (VariableEngineVarDoesNotExistException)
                {
                    theValue = "false";
                    ErrorText = "Variable or function does not exist";
                    ErrorNumber = -1;
                }
                catch (Exception ex)
                {
                    theValue = "Error";
                    ErrorText = ex.Message;
                    ErrorNumber = -1;
                }

                Object[] Results = new Object[3];
                Results[0] = theValue;
                Results[1] = ErrorText;
                Results[2] = ErrorNumber;
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            private Object[] EvaluateComplexExpression_OnThread(Object[] Parameters)
            {
                string strForDebug = "EvaluateComplexExpression_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                string Expression = (string)Parameters[1];
                string Guid = (string)Parameters[2];

                BelveNex.VariableEngine.VariableEngine theEngine = GetRequiredEngine(WorkflowInstanceID);

                // Starts as the expression itself, which is what comes back when evaluation
                // throws.
                string theValue = Expression;
                try
                {
                    theValue = theEngine.EvaluateBelveNexExpression(Expression);
                }
                catch (Exception)
                {
                }

                // Only Results[0] is set, and the caller reads only that slot.
                Object[] Results = new Object[3];
                Results[0] = theValue;
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            private Object[] GetVariableAgentID_OnThread(Object[] Parameters)
            {
                string strForDebug = "GetVariableAgentID_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                string Guid = (string)Parameters[1];

                BelveNex.VariableEngine.VariableEngine theEngine = GetRequiredEngine(WorkflowInstanceID);

                string theAgentID = String.Empty;
                try
                {
                    // Reads the VariableAgent variable added by CreateVariablesInEngine_OnThread.
                    // The result stays empty when that variable is missing or unreadable.
                    theAgentID = theEngine.GetVariableValueString("VariableAgent", BelveNexVariableScopeType.Default);
                }
                catch
                {
                }

                Object[] Results = new Object[1];
                Results[0] = theAgentID;
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            private Object[] CheckAvailability_OnThread(Object[] Parameters)
            {
                string strForDebug = "CheckAvailability_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                string Guid = (string)Parameters[1];

                // Tests the binding without throwing, so an unbound ID gives false rather than
                // null Results.
                bool bAvailable = GetEngine(WorkflowInstanceID) != null;

                Object[] Results = new Object[1];
                Results[0] = bAvailable;
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }

            private Object[] GetVariableValue_OnThread(Object[] Parameters)
            {
                string strForDebug = "GetVariableValue_OnThread";
                Stopwatch timer = StartStopwatch();
                string WorkflowInstanceID = (string)Parameters[0];
                string VariableName = (string)Parameters[1];
                string Guid = (string)Parameters[2];

                BelveNex.VariableEngine.VariableEngine theEngine = GetRequiredEngine(WorkflowInstanceID);

                string theValue = String.Empty;
                try
                {
                    // Any failure reading the variable leaves the empty string.
                    theValue = GetVariableValue(VariableName, theEngine);
                }
                catch
                {
                }

                Object[] Results = new Object[1];
                Results[0] = theValue;
                StopStopWatch(timer, WorkflowInstanceID, Guid, strForDebug);
                return Results;
            }
        }

        /// <summary>
        /// A queue-based worker. Callers append to PendingMessages and poll ProcessedMessages,
        /// while MessageLoop takes requests first in, first out and moves each finished one across.
        /// </summary>
        private class VariableEngineThread1 : VariableEngineThread
        {
            public List<VariableEngineMessage> PendingMessages = null;
            public List<VariableEngineMessage> ProcessedMessages = null;

            public VariableEngineThread1()
            {
                PendingMessages = new List<VariableEngineMessage>();
                ProcessedMessages = new List<VariableEngineMessage>();
            }

            /// <summary>
            /// Runs on the caller's thread. It queues the request, then every millisecond scans
            /// ProcessedMessages for the reply with the same ID and removes it. It returns null if
            /// the worker is told to stop before the reply arrives.
            /// </summary>
            public override VariableEngineMessage ProcessMessage(VariableEngineMessage thePendingMessage)
            {
                string theMessageID = thePendingMessage.ID;
                lock (PendingMessages)
                {
                    PendingMessages.Add(thePendingMessage);
                }

                VariableEngineMessage theResponse = null;
                while (!m_Terminated)
                {
                    lock (ProcessedMessages)
                    {
                        for (int i = 0; i < ProcessedMessages.Count; i++)
                        {
                            if (ProcessedMessages[i].ID == theMessageID)
                            {
                                theResponse = ProcessedMessages[i];
                                ProcessedMessages.RemoveAt(i);
                                break;
                            }
                        }
                    }
                    if (theResponse != null)
                        break;
                    Thread.Sleep(1);
                }
                return theResponse;
            }

            /// <summary>
            /// Sets up the engine pool on this thread first, so pool setup happens on the thread
            /// that later runs the handlers. It then serves messages until terminated and finally
            /// shuts all pooled engines down.
            /// </summary>
            protected override void MessageLoop()
            {
                InitVarEnginePool();
                while (!m_Terminated)
                {
                    try
                    {
                        if (PendingMessages != null && PendingMessages.Count > 0)
                        {
                            VariableEngineMessage theMessage;
                            lock (PendingMessages)
                            {
                                theMessage = PendingMessages[0];
                                PendingMessages.Remove(theMessage);
                            }
                            try
                            {
                                // A handler exception is swallowed and leaves Results null. The
                                // finally block still posts the message, so the waiting caller is
                                // released.
                                theMessage.Results = ProcessMessage_OnThread(theMessage.MessageType, theMessage.Parameters);
                            }
                            catch (Exception)
                            {
                            }
                            finally
                            {
                                lock (ProcessedMessages)
                                {
                                    ProcessedMessages.Add(theMessage);
                                }
                            }
                        }
                        else
                        {
                            // Polls at 1 ms intervals while the queue is empty.
                            Thread.Sleep(1);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // Runs after the loop ends on StopProcessing. Engines still bound to instances at
                // that point are shut down with the rest.
                DisposeVarEnginePool();
            }
        }
        #endregion
    }
}
