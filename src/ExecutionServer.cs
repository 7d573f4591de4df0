/*
 * Hosts the execution server service: the constructor reads debug switches and the server
 * properties file, then creates and links the data manager, WCF endpoints, communication bridge,
 * logging, credential broker, task, process and workflow managers and the background threads.
 * Start then waits for the configured data store, reads and checks its schema version, applies
 * schema changes before and after loading the data, and stamps the bpasystem record with the
 * server's version. It then loads server properties, starts the managers, threads and trigger
 * loop, and opens the WCF and credential broker endpoints. Stop sets the shutdown flag, stops
 * threads and managers, saves and flushes data, then closes endpoints. Start assumes the
 * constructor finished wiring every component.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Security.Cryptography;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using BelveNex.Utilities.v11;
using BelveNex.BPAServer.Execution.ResourceStrings;
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.Constructs.v11;
using BelveNex.Triggers;
using BelveNex.Triggers.Runtime;
using BelveNex.CommunicationBridge;
using BelveNex.Licensing;
using BelveNex.Communications.Server;
using BelveNex.Communications.CredentialBroker;
using BelveNex.VariableEngine;

namespace BelveNex.BPAServer.Execution
{
    public partial class ExecutionServer : ServerBase, IBPAExecutionServer, IExecutionServer
    {
        #region Constants

        /// <summary>
        /// Ten seconds: how long the constructor sleeps when the debug file sets WaitForDebugger to
        /// true.
        /// </summary>
        private const int WAIT_FOR_DEBUGGER_TIMEPERIOD = 10000; // milliseconds
        private const string MESSAGEPROCESSING_PROFILING_OUTPUTFILENAME = "[BPASEXEC - Message Processing profile].txt";

        #endregion

        #region Private Member Declarations

        private BPAExecutionServerWCFServer m_WCFServer;
        private BPAExecutionServerWCFServerHost m_WCFServerHost;

        private CredentialBrokerHost m_CredBrokerHost;
        private WorkflowManager m_WorkflowManager = null;
        private TaskManager m_TaskManager = null;
        private ProcessManager m_ProcessManager = null;

        private ExecutionServerPropertiesConstruct m_ExecutionServerProperties = null;

        private SystemTriggersThread ScheduleTriggers;
        private LogTrimmingThread LogTrimming;
        private ExecutionServerMetricReportingThread MetricReporting;
        private TriggerRefreshThread TriggerRefreshing;

        /// <summary>
        /// Thread-safe queue of fired-trigger notifications; Start runs TriggerProcessingLoop on a
        /// long-running task only when USE_BLOCKINGCOLLECTION_FOR_TRIGGERS is true.
        /// </summary>
        private BlockingCollection<TriggerFiredNotification> m_TriggerNotificationQueue = new BlockingCollection<TriggerFiredNotification>();

        private Dictionary<String, List<String>> m_AgentRenameInfoFromAgentID = new Dictionary<String, List<String>>();

        private Dictionary<String, Dictionary<String, DateTime>> m_TriggerCoolDownEntries = new Dictionary<String, Dictionary<String, DateTime>>();

        private Dictionary<String, System.Timers.Timer> m_InstanceIDToStopTimer = new Dictionary<String, System.Timers.Timer>();

        private Dictionary<String, System.Timers.Timer> m_InstanceIDToPauseTimer = new Dictionary<String, System.Timers.Timer>(); //key:InstanceID, Value: timer

        private Dictionary<String, System.Timers.Timer> m_InstanceIDToStartTimer = new Dictionary<String, System.Timers.Timer>();

        private Dictionary<String, System.Timers.Timer> m_AgentIDToUpgradeTimer = new Dictionary<String, System.Timers.Timer>();

        /// <summary>
        /// Stays null until Start assigns it from DetermineAgentTriggerAssignment(null), near the
        /// end of startup.
        /// </summary>
        private Dictionary<String, Dictionary<String, TriggerConstruct>> m_AgentTriggerAssignments = null;

        /// <summary>
        /// Set to true only as the last step of a successful Start, and set back to false first
        /// thing in Stop.
        /// </summary>
        private bool m_CanManagementServerStart = false;

        /// <summary>
        /// Debug file beside the executable; the constructor reads it only if it exists, and the
        /// server runs with the defaults below when it does not.
        /// </summary>
        String CONFIG_FILE = String.Format("{0}{1}", InfoManager.GetExePath(), "BPAS_EXEC.debug.xml");

        private Boolean WAIT_FOR_DEBUGGER = false;
        private Boolean DISABLE_TRIGGERING = false;

        private Boolean ENABLE_TRIGGER_MULTITHREADING = false;

        private Boolean USE_TASKS_FOR_SCHEDULETRIGGERS = false;
        /// <summary>
        /// Not read from the debug file, so the blocking-collection trigger loop is started unless
        /// this default is changed.
        /// </summary>
        private Boolean USE_BLOCKINGCOLLECTION_FOR_TRIGGERS = true;

        private object AgentConnectionLock = new object();

        #endregion


        #region Public Constructor
        public ExecutionServer(IBPAServerDataManager theDataManager, BPAExecutionServerWCFServer theWCFServer, BPAExecutionServerWCFServerHost theWCFServerHost, CommunicationBridgeBase theCommBridge)
            : base()
        {
            try
            {
                m_EventLogSourceName = "Belvenex Execution Server 2022";

                // The debug file is optional; only WaitForDebugger and DisableTriggering are read
                // from it, and each is true only when its element reads "true" in any letter case,
                // so "True" counts and "yes" counts as false.
                if (File.Exists(CONFIG_FILE))
                {
                    string theData = FileUtilities.ReadAllText(CONFIG_FILE);

                    string value = string.Empty;

                    value = InfoManager.GetXmlElementValue(theData, "WaitForDebugger").ToLower();
                    if (value == "true") WAIT_FOR_DEBUGGER = true;
                    else WAIT_FOR_DEBUGGER = false;

                    value = InfoManager.GetXmlElementValue(theData, "DisableTriggering").ToLower();
                    if (value == "true") DISABLE_TRIGGERING = true;
                    else DISABLE_TRIGGERING = false;
                }

                // Blocks construction for WAIT_FOR_DEBUGGER_TIMEPERIOD so there is time to attach
                // a debugger before any component is created.
                if (WAIT_FOR_DEBUGGER)
                {
                    Thread.Sleep(WAIT_FOR_DEBUGGER_TIMEPERIOD);
                }

                // Uses the machine-level TEMP variable and falls back to the current process temp
                // path when it is unset; CreateDirectory does nothing when the folder already
                // exists.
                String temp = System.Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine) ?? Path.GetTempPath();
                Directory.CreateDirectory(temp);

                // ensure the local server directories even exist at all
                Directory.CreateDirectory(InfoManager.ServerDatabaseFolder);

                // If the properties cannot be loaded or saved, the constructor logs an error, sets
                // SHUTTING_DOWN and returns before the data manager, endpoints, managers and
                // threads are assigned, so no later step of construction runs.
                try
                {
                    m_ExecutionServerProperties = new ExecutionServerPropertiesConstruct();
                    LoadExecutionServerProperties();
                    SaveServerProperties();

                }
                catch (Exception)
                {
                    StringManager.GuardedWriteToEventLog(m_EventLogSourceName, "There is a problem with the ExecutionServer.config.xml file. The service is shutting down.", EventLogEntryType.Error);
                    this.SHUTTING_DOWN = true;
                    return;
                }

                LoadCredentialBrokerInfo();
                LoadCredentialBrokerClientTimeout();

                m_DataManager = theDataManager;
                // Subscribes before any other component receives the data manager, so a connection
                // failure from that point on reaches this server.
                m_DataManager.OnDatabaseConnectionFailure += new BPAServerDataManager.OnDatabaseConnectionFailureEvent(DataManager_OnDatabaseConnectionFailure);

                m_WCFServer = theWCFServer;
                m_WCFServer.ServerImplementor = this;

                m_WCFServerHost = theWCFServerHost;
                // The three endpoints share one base port: with ExecutionServerPort 8000, TCP
                // listens on 8000, HTTP on 8002 and REST on 8004.
                m_WCFServerHost.TCPServicePort = m_ExecutionServerProperties.ExecutionServerPort;
                m_WCFServerHost.HTTPServicePort = m_ExecutionServerProperties.ExecutionServerPort + 2;
                m_WCFServerHost.RESTServicePort = m_ExecutionServerProperties.ExecutionServerPort + 4;

                m_CommBridge = theCommBridge;
                // The bridge and this server hold references to each other; the bridge's port is
                // the separate InterServerPort, not the WCF base port.
                m_CommBridge.ExecutionServer = this;

                m_CommBridge.Port = m_ExecutionServerProperties.InterServerPort;

                // One logging manager is shared by the credential broker host, the workflow
                // manager and the bridge-backed logging it performs.
                m_LoggingManager = new LoggingManager();
                m_LoggingManager.DataManager = m_DataManager;
                m_LoggingManager.CommBridge = m_CommBridge;

                m_CredBrokerHost = new CredentialBrokerHost();
                m_CredBrokerHost.DataManager = theDataManager;
                m_CredBrokerHost.LoggingManager = m_LoggingManager;

                // The task manager's completion event and its start, stop, pause and resume
                // request events are handled by methods of this class.
                m_TaskManager = new TaskManager();
                m_TaskManager.DataManager = m_DataManager;
                m_TaskManager.EventLogSourceName = m_EventLogSourceName;
                m_TaskManager.OnRunningInstanceCompleted += new TaskManager.RunningInstanceCompletedEvent(TaskManager_OnRunningInstanceCompleted);
                m_TaskManager.OnSendStartTaskRequest += new TaskManager.SendStartTaskRequestEvent(TaskManager_OnSendStartTaskRequest);
                m_TaskManager.OnSendStopTaskRequest += new TaskManager.SendStopTaskRequestEvent(TaskManager_OnSendStopTaskRequest);
                m_TaskManager.OnSendPauseTaskRequest += new TaskManager.SendPauseTaskRequestEvent(TaskManager_OnSendPauseTaskRequest);
                m_TaskManager.OnSendResumeTaskRequest += new TaskManager.SendResumeTaskRequestEvent(TaskManager_OnSendResumeTaskRequest);

                // The process manager gets the same set of completion and start, stop, pause and
                // resume request events as the task manager, each routed to a handler here.
                m_ProcessManager = new ProcessManager();
                m_ProcessManager.DataManager = m_DataManager;
                m_ProcessManager.EventLogSourceName = m_EventLogSourceName;
                m_ProcessManager.OnRunningInstanceCompleted += new ProcessManager.RunningInstanceCompletedEvent(ProcessManager_OnRunningProcessInstanceCompleted);
                m_ProcessManager.OnSendStartProcessRequest += new ProcessManager.SendStartProcessRequestEvent(ProcessManager_OnSendStartProcessRequest);
                m_ProcessManager.OnSendStopProcessRequest += new ProcessManager.SendStopProcessRequestEvent(ProcessManager_OnSendStopProcessRequest);
                m_ProcessManager.OnSendPauseProcessRequest += new ProcessManager.SendPauseProcessRequestEvent(ProcessManager_OnSendPauseProcessRequest);
                m_ProcessManager.OnSendResumeProcessRequest += new ProcessManager.SendResumeProcessRequestEvent(ProcessManager_OnSendResumeProcessRequest);

                // Besides lifecycle notifications for workflows and their items, most events wired
                // here are queries through which the workflow manager gets agent state, trigger
                // constructs, licensing, staging checks, composite properties and server
                // properties from handlers in this class.
                m_WorkflowManager = new WorkflowManager();
                m_WorkflowManager.LoggingManager = m_LoggingManager;
                m_WorkflowManager.DataManager = m_DataManager;
                m_WorkflowManager.OnWorkflowInstanceStarted += new WorkflowManager.OnWorkflowInstanceStartedEvent(WorkFlowManager_OnWorkflowInstanceStarted);
                m_WorkflowManager.OnWorkflowInstanceEnded += new WorkflowManager.OnWorkflowInstanceEndedEvent(WorkFlowManager_OnWorkflowInstanceEnded);
                m_WorkflowManager.OnWorkflowInstancePaused += new WorkflowManager.OnWorkflowInstancePausedEvent(WorkFlowManager_OnWorkflowInstancePaused);
                m_WorkflowManager.OnWorkflowInstanceResumed += new WorkflowManager.OnWorkflowInstanceResumedEvent(WorkFlowManager_OnWorkflowInstanceResumed);
                m_WorkflowManager.OnWorkflowItemInstanceStarted += new OnWorkflowItemInstanceStartedEvent(WorkFlowManager_OnWorkflowItemInstanceStarted);
                m_WorkflowManager.OnWorkflowItemInstanceEnded += new WorkflowManager.OnWorkflowItemInstanceEndedEvent(WorkFlowManager_OnWorkflowItemInstanceEnded);
                m_WorkflowManager.OnWorkflowItemInstanceStopped += new WorkflowManager.OnWorkflowItemInstanceStoppedEvent(WorkFlowManager_OnWorkflowItemInstanceStopped);
                m_WorkflowManager.OnWorkflowItemInstancePaused += new WorkflowManager.OnWorkflowItemInstancePausedEvent(WorkFlowManager_OnWorkflowItemInstancePaused);
                m_WorkflowManager.OnWorkflowItemInstanceResumed += new WorkflowManager.OnWorkflowItemInstanceResumedEvent(WorkFlowManager_OnWorkflowItemInstanceResumed);
                m_WorkflowManager.OnWorkflowItemInstanceStatusChanged += new OnWorkflowItemInstanceStatusChangedEvent(WorkFlowManager_OnWorkflowItemInstanceStatusChanged);
                m_WorkflowManager.OnGetTriggerConstruct += new OnGetTriggerConstructEvent(WorkFlowManager_OnGetTriggerConstruct);
                m_WorkflowManager.OnGetAgentSessionID += new OnGetAgentSessionIDEvent(WorkflowManager_OnGetAgentSessionID);
                m_WorkflowManager.OnIsAgentOnline += new OnIsAgentOnlineEvent(WorkflowManager_OnIsAgentOnline);
                m_WorkflowManager.OnIsAgentEnabled += new OnIsAgentEnabledEvent(WorkflowManager_OnIsAgentEnabled);
                m_WorkflowManager.OnIsAgentSystemDefined += new OnIsAgentSystemDefinedEvent(WorkflowManager_OnIsAgentSystemDefined);
                m_WorkflowManager.OnGetAgentUtilization += new OnGetAgentUtilizationEvent(WorkflowManager_OnGetAgentUtilization);
                m_WorkflowManager.OnIsTriggerTypeLicensed += new OnIsTriggerTypeLicensedEvent(WorkflowManager_OnIsTriggerTypeLicensed);
                m_WorkflowManager.OnGetServerPropertiesConstruct += new OnGetServerPropertiesConstructEvent(WorkFlowManager_OnGetServerPropertiesConstruct);
                m_WorkflowManager.OnMapAgentGroupIDToAgentIDs += new OnMapAgentGroupIDToAgentIDsEvent(WorkflowManager_OnMapAgentGroupIDToAgentIDs);
                m_WorkflowManager.OnGetAgentPropertiesConstruct += new WorkflowManager.OnGetAgentPropertiesConstructEvent(WorkflowManager_OnGetAgentPropertiesConstruct);
                m_WorkflowManager.OnDoesConstructMeetServerStaging += new WorkflowManager.OnDoesConstructMeetServerStagingEvent(WorkflowManager_OnDoesConstructMeetServerStaging);                
                m_WorkflowManager.OnDoesConstructMeetAgentStaging += new WorkflowManager.OnDoesConstructMeetAgentStagingEvent(WorkflowManager_OnDoesConstructMeetAgentStaging);
                m_WorkflowManager.OnGetCompositeWorkflowProperties += new WorkflowManager.OnGetCompositeWorkflowPropertiesEvent(WorkflowManager_OnGetCompositeWorkflowProperties);
                m_WorkflowManager.OnGetCompositeWorkflowItemProperties += new WorkflowManager.OnGetCompositeWorkflowItemPropertiesEvent(WorkflowManager_OnGetCompositeWorkflowItemProperties);
                m_WorkflowManager.OnGetCompositeExclusions += new WorkflowManager.OnGetCompositeExclusionsEvent(WorkflowManager_OnGetCompositeExclusions);

                // Polls every millisecond until the thread's schedule instance chain is no longer
                // null, because the TriggerFired and TriggerUpdate handlers must be attached to
                // that chain; if it never appears the constructor never returns.
                ScheduleTriggers = new SystemTriggersThread();
                while (ScheduleTriggers.theScheduleInstanceChain == null)
                {
                    Thread.Sleep(1);
                }
                ScheduleTriggers.theScheduleInstanceChain.TriggerFired += new TriggerFiredHandler(ScheduleInstanceChain_TriggerFired);
                ScheduleTriggers.theScheduleInstanceChain.TriggerUpdate += new TriggerUpdateHandler(ScheduleInstanceChain_TriggerUpdate);

                LogTrimming = new LogTrimmingThread();
                LogTrimming.DataManager = m_DataManager;

                // Metric reporting gets references to the three managers and the bridge, and its
                // request to shut down WCF is handled by MetricReporting_OnShutdownWCFRequested.
                MetricReporting = new ExecutionServerMetricReportingThread();
                MetricReporting.WorkflowManager = m_WorkflowManager;
                MetricReporting.TaskManager = m_TaskManager;
                MetricReporting.ProcessManager = m_ProcessManager;
                MetricReporting.CommBridge = m_CommBridge;
                MetricReporting.EventLogSourceName = m_EventLogSourceName;
                MetricReporting.OnShutdownWCFRequested += new ExecutionServerMetricReportingThread.OnShutdownWCFRequestedEvent(MetricReporting_OnShutdownWCFRequested);

                // The refresh thread gets this server so it can call back into it.
                TriggerRefreshing = new TriggerRefreshThread();
                TriggerRefreshing.DataManager = m_DataManager;
                TriggerRefreshing.ExecutionServer = this;
            }
            catch (Exception e)
            {
                // Any other exception during construction is handed to HandleServerException;
                // fields assigned before the failing step keep their values and the rest stay at
                // their defaults.
                ExceptionManager.HandleServerException(m_EventLogSourceName, e);
            }
        }

        #endregion

        #region Public Methods

        public override void Start()
        {
            Thread.Sleep(2);

            String status_msg;
            // The same version literal is used in the schema comparison and in the bpasystem stamp
            // below; changing one without the others makes the logged, compared and stored
            // versions disagree.
            status_msg = string.Format("{0} (v{1}) starting...", m_EventLogSourceName, "22.1.0.64");
            StringManager.GuardedWriteToEventLog(m_EventLogSourceName, status_msg, EventLogEntryType.Information);

            try
            {
                // A database that gives no version (no bpasystem, or no value in it) is taken as
                // 11.0.0.0, the version a missing bpasystem row is created with below, so the
                // guard and every preloading change run for it.
                string theSchemaVersion = "11.0.0.0";
                
                DataStoreType dsType = m_ExecutionServerProperties.DataStore;
                
                // Runs before ConnectionString is read, so the string used for the availability
                // wait, schema lookup and data load reflects whatever this call changes.
                CorrectMySqlConnectionString(m_ExecutionServerProperties);
                string theConnectionString = m_ExecutionServerProperties.ConnectionString;

                status_msg = GenerateDatastoreConnectionReport(dsType, theConnectionString);
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, status_msg, EventLogEntryType.Information);

                // verify the database is accessible before loading it into memory
                switch (dsType)
                {
                    // Each store type has its own blocking availability wait; an unrecognised
                    // store type skips the wait entirely.
                    case DataStoreType.Access_2007_or_later:
                    case DataStoreType.Access_2003_or_earlier:
                        WaitForOleDbDatabaseAvailability(theConnectionString, true);
                        break;
                    case DataStoreType.SQLServer:
                        WaitForSQLDatabaseAvailability(theConnectionString, true);
                        break;
                    case DataStoreType.MySQL:
                        WaitForMySqlDatabaseAvailability(theConnectionString, true);
                        break;
                    case DataStoreType.Oracle:
                        WaitForOracleDatabaseAvailability(theConnectionString, true);
                        break;
                    default:
                        break;
                }

                // check if the server is being shut down during the wait period
                if (this.SHUTTING_DOWN == true)
                {
                    // Stop may set SHUTTING_DOWN while the wait above blocks; returning here keeps
                    // startup from loading data for a server that is stopping.
                    return;
                }

                String schemaSQL = String.Empty;
                DbConnection schemaCon = null;
                DbCommand schemaCmd = null;

                // The query is the same for every store except Oracle, where the identifiers are
                // quoted because Oracle folds unquoted names to upper case and would not match the
                // mixed-case table and column.
                switch (dsType)
                {
                    case DataStoreType.Access_2007_or_later:
                    case DataStoreType.Access_2003_or_earlier:
                        schemaSQL = "SELECT SchemaVersion FROM bpasystem";
                        schemaCon = new OleDbConnection(theConnectionString);
                        schemaCmd = new OleDbCommand();
                        break;
                    case DataStoreType.SQLServer:
                        schemaSQL = "SELECT SchemaVersion FROM bpasystem";
                        schemaCon = new System.Data.SqlClient.SqlConnection(theConnectionString);
                        schemaCmd = new System.Data.SqlClient.SqlCommand();
                        break;
                    case DataStoreType.MySQL:
                        schemaSQL = "SELECT SchemaVersion FROM bpasystem";
                        schemaCon = new Devart.Data.MySql.MySqlConnection(theConnectionString);
                        schemaCmd = new Devart.Data.MySql.MySqlCommand();
                        break;
                    case DataStoreType.Oracle:
                        schemaSQL = "SELECT \"SchemaVersion\" FROM \"bpasystem\"";
                        schemaCon = new Oracle.ManagedDataAccess.Client.OracleConnection(theConnectionString);
                        schemaCmd = new Oracle.ManagedDataAccess.Client.OracleCommand();
                        break;
                    default:
                        break;
                }

                try
                {
                    try
                    {
                        // A lookup that returns null or an empty string leaves the default version
                        // in place, and so does one that throws.
                        string LookupOutput = this.LookupSchemaVersion(schemaCon, schemaCmd, schemaSQL);
                        if (!String.IsNullOrEmpty(LookupOutput)) theSchemaVersion = LookupOutput;
                    }
                    catch (Exception)
                    {
                        // do nothing: bpasystem table doesn't exists yet in the database (an empty one, or an older one)
                    }
                }
                finally
                {
                    // For an unknown store type both objects stay null, so the lookup is expected
                    // to fail and fall back to 11.0.0.0.
                    if (schemaCon != null)
                    {
                        // Closes the connection only if the lookup left it open, then disposes
                        // both objects; in every case of the switch the connection and command are
                        // created together, so the command is non-null whenever the connection is.
                        if (schemaCon.State == ConnectionState.Open)
                            schemaCon.Close();

                        schemaCon.Dispose();
                        schemaCmd.Dispose();
                    }

                }

                // theSchemaVersion stays at 11.0.0.0 when the lookup fails or returns empty; the
                // Version constructor throws on a malformed string, which lands in the outer catch
                // and aborts startup.
                Version dbSchemaVersion = new Version(theSchemaVersion);
                Version serverSchemaVersion = new Version("22.1.0.64");
                // A database older than the server's version is rejected when it is older than 11,
                // whatever the date.
                if (dbSchemaVersion.CompareTo(serverSchemaVersion) < 0)
                {
                    if (dbSchemaVersion.Major < 11)
                    {
                        StringBuilder sbString = new StringBuilder();
                        sbString.Append("The currently specified database is from a previous version of the software. ");
                        sbString.Append("The software will shutdown to prevent corruption of data. ");
                        sbString.Append("Please use the Data Migration Utility to prepare this data for use with this version of the software. ");
                        sbString.Append("Contact Belvenex Support at support@product-vendor.example for further assistance. ");

                        status_msg = sbString.ToString();
                        StringManager.GuardedWriteToEventLog(m_EventLogSourceName, status_msg, EventLogEntryType.Error);
                        return;
                    }
                }

                // Called in ascending version order, and each receives the database's version as
                // read before any change, not a value updated by the previous call.
                ApplyPreloadingSchemaChanges_11_0_2(theSchemaVersion, dsType);
                ApplyPreloadingSchemaChanges_11_0_5(theSchemaVersion, dsType);
                ApplyPreloadingSchemaChanges_11_0_6(theSchemaVersion, dsType);
                ApplyPreloadingSchemaChanges_11_1_0(theSchemaVersion, dsType);
                ApplyPreloadingSchemaChanges_11_1_20(theSchemaVersion, dsType);
                ApplyPreloadingSchemaChanges_11_3_10(theSchemaVersion, dsType);
                ApplyPreloadingSchemaChanges_11_4_0(theSchemaVersion, dsType);
                ApplyPreloadingSchemaChanges_11_5_0(theSchemaVersion, dsType);
                ApplyPreloadingSchemaChanges_11_6_10(theSchemaVersion, dsType);
                ApplyPreloadingSchemaChanges_11_7_2(theSchemaVersion, dsType);
                ApplyPreloadingSchemaChanges_22_1_0(theSchemaVersion, dsType);

                switch (dsType)
                {
                    case DataStoreType.Access_2007_or_later:
                    case DataStoreType.Access_2003_or_earlier:
                        // Loads the whole store into memory through the loader for its type; an
                        // unrecognised store type loads nothing.
                        SafelyLoadOleDbDatabaseData(theConnectionString);
                        break;
                    case DataStoreType.SQLServer:
                        SafelyLoadSQLDatabaseData(theConnectionString);
                        break;
                    case DataStoreType.MySQL:
                        SafelyLoadMySqlDatabaseData(theConnectionString);
                        break;
                    case DataStoreType.Oracle:
                        SafelyLoadOracleDatabaseData(theConnectionString);
                        break;
                    default:
                        break;
                }

                status_msg = ExecutionStrings.DataStoreConnected;
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, status_msg, EventLogEntryType.Information);

                // Unlike the calls above, this change runs after the data is loaded into memory.
                ApplyPostloadingSchemaChanges_11_1_0(theSchemaVersion, dsType);


                #region Check system

                // Ensure the database and file store are valid for our server version
                BPASystemConstruct system = m_DataManager.GetBPASystemConstruct();
                if (system == null)
                {
                    system = new BPASystemConstruct();
                    system.SchemaVersion = "11.0.0.0";
                    m_DataManager.CreateRecord(system);
                }
                system.SchemaVersion = "22.1.0.64";
                // The second argument is a fixed identifier string passed to UpdateRecord.
                m_DataManager.UpdateRecord(system, "{D861132E-8459-4201-A487-7349CA0AAA80}");

                #endregion

                SetupServerDefaults();

                String credConfigFile = BelvenexConstants.ServerConfigFilename;
                // When SetupAdminAccount returns false, only a warning is logged for each of the
                // five listed store types and startup goes on; when it returns true the
                // configuration file is deleted and any failure to delete it is ignored.
                bool bSaveConfigFile = m_DataManager.SetupAdminAccount(credConfigFile);

                if (!bSaveConfigFile)
                {
                    switch (m_ExecutionServerProperties.DataStore)
                    {
                        case DataStoreType.Access_2003_or_earlier:
                        case DataStoreType.Access_2007_or_later:
                        case DataStoreType.MySQL:
                        case DataStoreType.Oracle:
                        case DataStoreType.SQLServer:
                            /*Message box is not required to display everytime server is started for remote database. SPR#51555*/
                            StringManager.GuardedWriteToEventLog(m_EventLogSourceName, ExecutionStrings.ServerConfigurationFailed, EventLogEntryType.Warning);
                            break;
                        default:
                            break;
                    }
                }

                if (bSaveConfigFile)
                {
                    try
                    {
                        FileUtilities.Delete(credConfigFile);
                    }
                    catch
                    {
                    }
                }

                // sPropConstruct and m_ServerProperties refer to the same object, so later code
                // reads settings from either name; CheckDataIntegrity runs after
                // m_ServerProperties is set.
                LoadServerProperties();
                ServerPropertiesConstruct sPropConstruct = m_DataManager.GetServerProperties("{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
                m_ServerProperties = sPropConstruct;
                CheckDataIntegrity();

                m_TaskManager.ServerProperties = m_ServerProperties;

                m_CommBridge.ServerProperties = sPropConstruct;
                // Init is called before Connect, and the bridge receives the server properties
                // before both.
                m_CommBridge.Init();
                m_CommBridge.Connect();

                // With WorkflowDelayAfterStartup 0 the time stays DateTime.MinValue, which is
                // already past; with 5 it is five minutes after this line runs.
                DateTime delayToTriggersTime = DateTime.MinValue;

                if (sPropConstruct.WorkflowDelayAfterStartup != 0)
                    delayToTriggersTime = DateTime.Now.AddMinutes(sPropConstruct.WorkflowDelayAfterStartup);

                // Created here because the logging manager needs it before Start; LicensesChanged
                // later runs after the workflow and task managers are started.
                m_LicenseManager = new LicensingManagerCOMWrapper();

                m_LoggingManager.LicenseManager = m_LicenseManager;
                m_LoggingManager.Start();

                // The workflow limit and acceptance time are set before the workflow manager
                // starts, so it starts with them.
                m_WorkflowManager.MaxRunningWorkflowInstances = sPropConstruct.MaximumRunningWorkflows;
                m_WorkflowManager.WhenToBeginAcceptingWorkflows = delayToTriggersTime;
                m_WorkflowManager.Start();

                m_TaskManager.Start();

                // Runs only after the workflow and task managers are started.
                SetSystemTriggersForAllWorkFlows();

                LicensesChanged();

                LogTrimming.ServerProperties = sPropConstruct;
                LogTrimming.Start();

                // Passes the GlobalTriggering value as read at startup.
                MetricReporting.GlobalTriggeringEnabled = this.m_ServerProperties.GlobalTriggering;
                MetricReporting.Start();

                TriggerRefreshing.Start();

                if (USE_BLOCKINGCOLLECTION_FOR_TRIGGERS == true)
                {
                    TaskFactory tf = new TaskFactory();
                    // The task is not kept or awaited; TaskCreationOptions.LongRunning hints that
                    // the loop should get its own thread rather than a pool thread.
                    tf.StartNew(() => TriggerProcessingLoop(), TaskCreationOptions.LongRunning);
                }

                // Computed after the managers and trigger loop are started and before any WCF
                // endpoint opens.
                m_AgentTriggerAssignments = DetermineAgentTriggerAssignment(null);

                #region Enable Security on BPA Comunication
                // Security and certificate settings are assigned before Init, which creates the
                // service hosts.
                m_WCFServerHost.UseSecurity = m_ServerProperties.UseSSL;
                m_WCFServerHost.CertStoreLocation = sPropConstruct.CertStoreLocation;
                m_WCFServerHost.CertStoreName = sPropConstruct.CertStoreName;
                m_WCFServerHost.CertSearchType = sPropConstruct.CertSearchType;
                m_WCFServerHost.CertSearchValue = sPropConstruct.CertSearchValue;
                #endregion

                m_WCFServerHost.Init();
                // After the hosts are copied to the WCF server the host object is dropped, so
                // later code must reach the hosts only through m_WCFServer.
                m_WCFServer.TCPServiceHost = m_WCFServerHost.TCPServiceHost;
                m_WCFServer.HTTPServiceHost = m_WCFServerHost.HTTPServiceHost;
                m_WCFServer.RESTServiceHost = m_WCFServerHost.RESTServiceHost;
                // release local reference to host so as not to cause confusion
                m_WCFServerHost = null;

                m_WCFServer.Open();

                // The credential broker endpoint opens only if Init returns true; otherwise
                // startup still completes without it.
                if (m_CredBrokerHost.Init(m_CredentialBrokerPropertiesConstruct, this.CredentialBrokerErrorMessage))
                {
                    m_CredBrokerHost.Open();
                }

                status_msg = string.Format(ExecutionStrings.OnlineAndFullyOperational, m_EventLogSourceName);
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, status_msg, EventLogEntryType.Information);

                m_CanManagementServerStart = true;
            }
            catch (Exception e)
            {
                // Any failure in Start is handed to HandleServerException and leaves
                // m_CanManagementServerStart false.
                ExceptionManager.HandleServerException(m_EventLogSourceName, e);
            }


        }

        public override void Stop()
        {
            try
            {
                // Set first so that a Start still blocked in its database wait returns instead of
                // continuing.
                this.SHUTTING_DOWN = true;

                m_CanManagementServerStart = false;
                // Threads and managers are stopped before properties are saved and data is flushed
                // and unloaded; the credential broker, WCF endpoints and bridge are closed last.
                m_LoggingManager.Stop();
                ScheduleTriggers.Stop();
                LogTrimming.Stop();
                MetricReporting.Stop();
                TriggerRefreshing.Stop();
                m_WorkflowManager.Stop();
                m_TaskManager.Stop();

                SaveServerProperties();
                m_DataManager.Flush();
                m_DataManager.UnloadDataAdapter();

                m_CredBrokerHost.Close();

                m_WCFServer.Close();
                m_CommBridge.Disconnect();
            }
            catch (Exception e)
            {
                // Any exception stops the remaining shutdown steps, so components after the
                // failing one are not stopped or closed.
                ExceptionManager.HandleServerException(m_EventLogSourceName, e);
            }
        }

        #endregion



    }
}
