using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;

using BelveNex.BPAServer.DataManager.v11;
using BelveNex.BPAServer.Migration.v11;
using BelveNex.CommunicationBridge;
using BelveNex.Communications.CredentialBroker;
using BelveNex.Communications.Server;
using BelveNex.Constructs.v11;
using BelveNex.Constructs.v11.Licensing;
using BelveNex.Licensing;
using BelveNex.Utilities.Database;
using BelveNex.Utilities.v11;

namespace BelveNex.BPAServer.Execution
{
    /// <summary>
    /// What a server shares with its kind: the data store (waiting for it, loading it, its schema
    /// version), the server properties, the licence, the credential broker settings, the composite
    /// properties of constructs (a record's own settings over those it inherits), and the checks and
    /// replies the message handlers use.
    /// </summary>
    public abstract class ServerBase
    {
        #region Constants
        /// <summary>
        /// The server's ID, the parent of the server-wide property records.
        /// </summary>
        protected const string SERVER_ID = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
        protected const string CREDENTIAL_BROKER_CONFIG_FILENAME = "CredentialBroker.config.xml";
        /// <summary>
        /// Milliseconds between two tries to reach the data store.
        /// </summary>
        protected const int DATABASE_RETRY_INTERVAL = 5000;
        protected const int SERVER_VERSION = 22010064;

        /// <summary>
        /// The settings of each group of a properties record: the group's *PropertiesSpecified flag
        /// (Type.Flag) and the properties it covers.
        /// </summary>
        private static readonly Dictionary<string, string[]> PROPERTY_GROUPS = new Dictionary<string, string[]>
        {
            { "WorkflowPropertiesConstruct.DefaultAgentPropertiesSpecified", new[] { "DefaultAgentID" } },
            { "WorkflowPropertiesConstruct.PriorityPropertiesSpecified", new[] { "ConcurrencyType", "MaxWorkflowInstances", "PriorityAction", "PriorityWaitTimeOut" } },
            { "WorkflowPropertiesConstruct.TimeoutPropertiesSpecified", new[] { "TimeoutEnabled", "Timeout", "TimeoutUnit" } },
            { "WorkflowPropertiesConstruct.ErrorNotificationPropertiesSpecified", new[] { "WorkflowFailureAction", "RetryOnFailure", "RetryCount", "RetryDelay", "ResumeFromFailure", "DisableOnFailure", "ErrorNotifyEmailFromAddress", "ErrorNotifyEmailToAddress" } },
            { "WorkflowItemPropertiesConstruct.OnErrorPropertiesSpecified", new[] { "TimeoutEnabled", "Timeout", "TimeoutUnit", "ErrorOnUnhandledFailure", "FailWorkflow", "OnErrorAction", "OnBeforeErrorAction", "BeforeRetryCount", "BeforeRetryDelay" } },
            { "WorkflowItemPropertiesConstruct.ErrorCausesPropertiesSpecified", new[] { "TaskDisabled", "TaskUnbuilt", "TaskExcluded", "TaskRuntimeFailure", "TaskAborted", "TaskStopped", "TaskTimedOut", "TriggerDisabled", "TriggerUnbuilt", "TriggerUnlicensed", "TriggerEvaluationFailure", "TriggerStopped", "TriggerTimedOut", "AgentDisabled", "AgentExcluded", "AgentIncompatible", "AgentStaging", "AgentUnavailable", "AgentGroupDisabled", "AgentGroupEmpty", "SubsetAgentDisabled", "SubsetAgentExcluded", "SubsetAgentIncompatible", "SubsetAgentStaging", "SubsetAgentUnavailable" } },
            { "WorkflowItemPropertiesConstruct.DistributionPropertiesSpecified", new[] { "DistributionType", "AgentGroupSubsetErrors", "ErrorsCount", "ErrorsPercentage", "ConditionID" } },
            { "AgentPropertiesConstruct.SystemPropertiesSpecified", new[] { "EnableStepLogging", "MonitorAgentConnection", "AgentUpgradeTimeout" } },
            { "AgentPropertiesConstruct.StagingPropertiesSpecified", new[] { "UseLowestCompletionState", "LowestCompletionState" } },
            { "AgentPropertiesConstruct.DefaultUserPropertiesSpecified", new[] { "Credentials" } },
            { "TaskPropertiesConstruct.PriorityPropertiesSpecified", new[] { "PriorityAction", "PriorityWaitTimeOut" } },
            { "TaskPropertiesConstruct.ErrorNotificationPropertiesSpecified", new[] { "TaskFailureAction" } },
        };

        /// <summary>
        /// The root folder of each kind of construct (agents: task or process agents).
        /// </summary>
        private static readonly Dictionary<ConstructType, string[]> ROOT_FOLDERS = new Dictionary<ConstructType, string[]>
        {
            { ConstructType.Workflow, new[] { "{589D12C2-1282-4466-B7E3-FE547509AF31}" } },
            { ConstructType.Task, new[] { "{E893A7FD-2758-4315-9181-93F8728332E5}" } },
            { ConstructType.Trigger, new[] { "{5B00CA35-3EFB-41ea-95C0-D8B50B9BFA9F}" } },
            { ConstructType.Process, new[] { "{8E19BEB0-9625-4810-AF6E-5EAD7069E83C}" } },
            { ConstructType.ConstructCompositeTrigger, new[] { "{8E19BEB0-9625-4810-AF6E-5EAD7069E83C}" } },
            { ConstructType.Agent, new[] { "{A5B6AF52-5DAC-45a0-8B26-602E3E3BBC59}", "{84334DCF-3643-4988-83CA-79019097AA7D}" } },
            { ConstructType.AgentGroup, new[] { "{65B26C46-C286-45d8-88AE-2E16774F0DAB}" } },
            { ConstructType.User, new[] { "{CF0A8EFD-08A7-47b1-9A2A-335B743D284A}" } },
            { ConstructType.UserGroup, new[] { "{E6B6C664-3B87-43a1-AD19-4B60191B8F3C}" } },
        };
        #endregion

        #region Protected Member Declarations
        protected IBPAServerDataManager m_DataManager = null;
        protected LoggingManager m_LoggingManager = null;
        protected CommunicationBridgeBase m_CommBridge = null;
        protected LicensingManagerCOMWrapper m_LicenseManager = null;
        protected ServerPropertiesConstruct m_ServerProperties = null;
        protected string m_EventLogSourceName = ExceptionManager.DEFAULT_EVENT_LOG_SOURCE;
        protected LicenseState m_LastLicenseState = LicenseState.Invalid;
        protected CredentialBrokerPropertiesConstruct m_CredentialBrokerPropertiesConstruct = null;

        /// <summary>
        /// Set when the server stops (or cannot start); waits and loops end on it.
        /// </summary>
        public bool SHUTTING_DOWN = false;
        #endregion

        #region Properties
        /// <summary>
        /// Why the credential broker settings could not be read, or null; the broker's Init writes
        /// it to the event log when it cannot run.
        /// </summary>
        protected string CredentialBrokerErrorMessage { get; set; }
        #endregion

        #region Start and Stop
        public abstract void Start();

        public abstract void Stop();
        #endregion

        #region Data Store
        /// <summary>
        /// For a MySQL store, drops from the connection string the key the driver does not know
        /// (an OLE DB Provider); a string without one stays as given.
        /// </summary>
        protected void CorrectMySqlConnectionString(ServerPropertiesBaseConstruct Properties)
        {
            if (Properties.DataStore != DataStoreType.MySQL || string.IsNullOrEmpty(Properties.ConnectionString))
                return;

            DbConnectionStringBuilder theBuilder = new DbConnectionStringBuilder();
            theBuilder.ConnectionString = Properties.ConnectionString;
            if (theBuilder.Remove("Provider"))
                Properties.ConnectionString = theBuilder.ConnectionString;
        }

        /// <summary>
        /// The store type and its connection string, passwords masked, for the event log.
        /// </summary>
        protected string GenerateDatastoreConnectionReport(DataStoreType StoreType, string ConnectionString)
        {
            DbConnectionStringBuilder theBuilder = new DbConnectionStringBuilder();
            try
            {
                theBuilder.ConnectionString = ConnectionString;
            }
            catch (ArgumentException)
            {
                return string.Format("Data store: {0} (the connection string cannot be read)", StoreType);
            }

            foreach (string theKey in theBuilder.Keys.Cast<string>().ToList())
            {
                if (theKey.Equals("Password", StringComparison.OrdinalIgnoreCase) || theKey.Equals("Pwd", StringComparison.OrdinalIgnoreCase))
                    theBuilder[theKey] = "*****";
            }
            return string.Format("Data store: {0}; {1}", StoreType, theBuilder.ConnectionString);
        }

        protected void WaitForOleDbDatabaseAvailability(string ConnectionString, bool LogWaiting)
        {
            WaitForDatabaseAvailability(DataStoreType.Access_2007_or_later, ConnectionString, LogWaiting);
        }

        protected void WaitForSQLDatabaseAvailability(string ConnectionString, bool LogWaiting)
        {
            WaitForDatabaseAvailability(DataStoreType.SQLServer, ConnectionString, LogWaiting);
        }

        protected void WaitForMySqlDatabaseAvailability(string ConnectionString, bool LogWaiting)
        {
            WaitForDatabaseAvailability(DataStoreType.MySQL, ConnectionString, LogWaiting);
        }

        protected void WaitForOracleDatabaseAvailability(string ConnectionString, bool LogWaiting)
        {
            WaitForDatabaseAvailability(DataStoreType.Oracle, ConnectionString, LogWaiting);
        }

        /// <summary>
        /// Tries to open the store until it answers or the server shuts down. With LogWaiting, the
        /// first failure is written to the event log.
        /// </summary>
        private void WaitForDatabaseAvailability(DataStoreType StoreType, string ConnectionString, bool LogWaiting)
        {
            bool bLogged = !LogWaiting;
            while (!SHUTTING_DOWN)
            {
                if (MigrationManager.TestDataStoreConnection(StoreType, ConnectionString, !bLogged))
                    return;

                if (!bLogged)
                {
                    StringManager.GuardedWriteToEventLog(m_EventLogSourceName, string.Format("Waiting for the {0} data store to become available.", StoreType), EventLogEntryType.Warning);
                    bLogged = true;
                }
                Thread.Sleep(DATABASE_RETRY_INTERVAL);
            }
        }

        /// <summary>
        /// The first value the query gives (the schema version of bpasystem), or null.
        /// </summary>
        protected string LookupSchemaVersion(DbConnection Connection, DbCommand Command, string SQL)
        {
            if (Connection.State != System.Data.ConnectionState.Open)
                Connection.Open();

            Command.Connection = Connection;
            Command.CommandText = SQL;
            object theValue = Command.ExecuteScalar();
            return (theValue == null || theValue == DBNull.Value) ? null : theValue.ToString();
        }

        protected void SafelyLoadOleDbDatabaseData(string ConnectionString)
        {
            SafelyLoadDatabaseData(DataStoreType.Access_2007_or_later, ConnectionString);
        }

        protected void SafelyLoadSQLDatabaseData(string ConnectionString)
        {
            SafelyLoadDatabaseData(DataStoreType.SQLServer, ConnectionString);
        }

        protected void SafelyLoadMySqlDatabaseData(string ConnectionString)
        {
            SafelyLoadDatabaseData(DataStoreType.MySQL, ConnectionString);
        }

        protected void SafelyLoadOracleDatabaseData(string ConnectionString)
        {
            SafelyLoadDatabaseData(DataStoreType.Oracle, ConnectionString);
        }

        /// <summary>
        /// Creates the tables of a store that has none of them yet, then loads the data adapter on
        /// the store. A failure is written to the event log and passed on.
        /// </summary>
        private void SafelyLoadDatabaseData(DataStoreType StoreType, string ConnectionString)
        {
            try
            {
                bool bCouldConnect = false;
                bool bTablesExist = false;
                MigrationManager.QueryDoTablesExist(StoreType, ConnectionString, ref bCouldConnect, ref bTablesExist);
                if (bCouldConnect && !bTablesExist)
                    MigrationManager.CreateDatabaseTables(StoreType, ConnectionString);

                m_DataManager.LoadDataAdapter(StoreType, ConnectionString);
            }
            catch (Exception e)
            {
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, string.Format("The data could not be loaded from the data store. {0} {1}", GenerateDatastoreConnectionReport(StoreType, ConnectionString), e.Message), EventLogEntryType.Error);
                throw;
            }
        }
        #endregion

        #region Server Properties
        /// <summary>
        /// Reads the shared server properties from the data store.
        /// </summary>
        protected virtual void LoadServerProperties()
        {
            m_ServerProperties = m_DataManager.GetServerProperties(SERVER_ID);
        }

        /// <summary>
        /// Writes the shared server properties to the data store.
        /// </summary>
        protected virtual void SaveServerProperties()
        {
            if (m_ServerProperties != null)
                m_DataManager.UpdateRecord(m_ServerProperties, SERVER_ID);
        }

        /// <summary>
        /// Reads the credential broker settings (CredentialBroker.config.xml in the server database
        /// folder). Without the file the broker has no settings and does not run.
        /// </summary>
        protected void LoadCredentialBrokerInfo()
        {
            m_CredentialBrokerPropertiesConstruct = null;
            CredentialBrokerErrorMessage = null;
            string theFile = Path.Combine(InfoManager.ServerDatabaseFolder, CREDENTIAL_BROKER_CONFIG_FILENAME);
            if (!File.Exists(theFile))
                return;

            try
            {
                using (FileStream theStream = File.OpenRead(theFile))
                {
                    m_CredentialBrokerPropertiesConstruct = (CredentialBrokerPropertiesConstruct)new XmlSerializer(typeof(CredentialBrokerPropertiesConstruct)).Deserialize(theStream);
                }
            }
            catch (Exception e)
            {
                CredentialBrokerErrorMessage = string.Format("The credential broker settings in {0} cannot be read: {1}", theFile, e.Message);
            }
        }

        /// <summary>
        /// Reads the client timeout (ClientTimeout, seconds) from the credential broker settings
        /// file into the broker's settings; the default stays when it is missing or not a positive
        /// number.
        /// </summary>
        protected void LoadCredentialBrokerClientTimeout()
        {
            string theFile = Path.Combine(InfoManager.ServerDatabaseFolder, CREDENTIAL_BROKER_CONFIG_FILENAME);
            if (m_CredentialBrokerPropertiesConstruct == null || !File.Exists(theFile))
                return;

            int theTimeout;
            if (int.TryParse(InfoManager.GetXmlElementValue(FileUtilities.ReadAllText(theFile), "ClientTimeout"), out theTimeout) && theTimeout > 0)
                m_CredentialBrokerPropertiesConstruct.ClientTimeout = theTimeout;
        }
        #endregion

        #region Composite Properties
        /// <summary>
        /// A workflow's properties: the server's defaults (or the prototype) with the groups the
        /// workflow's own record sets over them.
        /// </summary>
        protected WorkflowPropertiesConstruct GetCompositeWorkflowProperties(string WorkflowID, string ServerID, WorkflowPropertiesConstruct Prototype = null)
        {
            return GetCompositeProperties(ConstructType.WorkflowProperties, ServerID, Prototype, WorkflowID);
        }

        /// <summary>
        /// A workflow item's properties: the server's defaults, then its workflow's, then its own.
        /// </summary>
        protected WorkflowItemPropertiesConstruct GetCompositeWorkflowItemProperties(string WorkflowItemID, string WorkflowID, string ServerID, WorkflowItemPropertiesConstruct Prototype)
        {
            return GetCompositeProperties(ConstructType.WorkflowItemProperties, ServerID, Prototype, WorkflowID, WorkflowItemID);
        }

        /// <summary>
        /// An agent's properties: the server's defaults, then those of the workflow it runs for
        /// (when given), then the agent's own.
        /// </summary>
        protected AgentPropertiesConstruct GetCompositeAgentProperties(string AgentID, string WorkflowID, string ServerID, AgentPropertiesConstruct Prototype)
        {
            return GetCompositeProperties(ConstructType.AgentPropertiesConstruct, ServerID, Prototype, WorkflowID, AgentID);
        }

        /// <summary>
        /// A task's properties: the server's defaults, then its workflow's, its agent's, and its own.
        /// </summary>
        protected TaskPropertiesConstruct GetCompositeTaskProperties(string TaskID, string AgentID, string WorkflowID, string ServerID, TaskPropertiesConstruct Prototype)
        {
            return GetCompositeProperties(ConstructType.TaskPropertiesConstruct, ServerID, Prototype, WorkflowID, AgentID, TaskID);
        }

        /// <summary>
        /// The exclusion periods that hold for a construct: its own, its workflow's (when given) and
        /// the server's. With Trim, the periods that have ended are left out.
        /// </summary>
        protected List<ExclusionPeriod> GetCompositeExclusions(string ConstructID, string WorkflowID, string ServerID, bool Trim, ConstructType SourceType)
        {
            List<ExclusionPeriod> theExclusions = new List<ExclusionPeriod>();
            foreach (string theID in new[] { ConstructID, WorkflowID, ServerID })
            {
                if (!string.IsNullOrEmpty(theID))
                    theExclusions.AddRange(m_DataManager.GetAllItemExclusionsForItem(theID, theID == ConstructID ? SourceType : ConstructType.Workflow));
            }

            if (Trim)
                theExclusions.RemoveAll(e => e.EndDateTime != DateTime.MinValue && e.EndDateTime < DateTime.Now);
            return theExclusions;
        }

        /// <summary>
        /// A copy of the base record (the prototype, else the record under ServerID, else the
        /// defaults of the class), with each group that a record under one of the IDs marks as
        /// specified taken from that record, the later IDs over the earlier.
        /// </summary>
        private T GetCompositeProperties<T>(ConstructType PropertiesType, string ServerID, T Prototype, params string[] IDs) where T : AutomationConstruct, new()
        {
            T theResult = new T();
            T theBase = Prototype ?? FindProperties<T>(PropertiesType, ServerID);
            if (theBase != null)
            {
                foreach (PropertyInfo theProperty in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
                    theProperty.SetValue(theResult, theProperty.GetValue(theBase, null), null);
            }

            // The composite stands for the record of the last ID (e.g. an agent's properties have
            // the agent as parent).
            theResult.NewID();
            theResult.ParentID = IDs[IDs.Length - 1];
            foreach (string theID in IDs)
            {
                T theLayer = FindProperties<T>(PropertiesType, theID);
                if (theLayer == null)
                    continue;
                if (theID == IDs[IDs.Length - 1])
                    theResult.ID = theLayer.ID;

                foreach (KeyValuePair<string, string[]> theGroup in PROPERTY_GROUPS.Where(g => g.Key.StartsWith(typeof(T).Name + ".")))
                {
                    if (!(bool)typeof(T).GetProperty(theGroup.Key.Substring(typeof(T).Name.Length + 1)).GetValue(theLayer, null))
                        continue;

                    foreach (string theName in theGroup.Value)
                        typeof(T).GetProperty(theName).SetValue(theResult, typeof(T).GetProperty(theName).GetValue(theLayer, null), null);
                }
            }
            return theResult;
        }

        private T FindProperties<T>(ConstructType PropertiesType, string ParentID) where T : AutomationConstruct
        {
            if (string.IsNullOrEmpty(ParentID))
                return null;

            ConstructCollection theRecords = m_DataManager.GetConstructsByParentID(PropertiesType, ParentID);
            return (theRecords == null || theRecords.Count == 0) ? null : theRecords[0] as T;
        }
        #endregion

        #region Checks
        protected bool DoesAgentExist(string AgentID)
        {
            return !string.IsNullOrEmpty(AgentID) && m_DataManager.GetRecord(AgentID, ConstructType.Agent) != null;
        }

        /// <summary>
        /// With a lowest completion state set in the server properties (these, else the server's),
        /// only constructs at that state or higher may run on the server.
        /// </summary>
        protected bool DoesConstructMeetServerStaging(AutomationConstruct Construct, ServerPropertiesConstruct ServerProperties = null)
        {
            ServerPropertiesConstruct theProperties = ServerProperties ?? m_ServerProperties;
            if (theProperties == null || !theProperties.UseLowestCompletionState)
                return true;

            return Construct.CompletionState >= theProperties.LowestCompletionState;
        }

        /// <summary>
        /// A trigger type runs only under a valid licence key.
        /// </summary>
        protected bool IsTriggerTypeLicensed(TriggerType theTriggerType)
        {
            LicenseKeyInfo theLicenseKeyInfo = null;
            m_LicenseManager.GetLicenseKeyInfo(ref theLicenseKeyInfo);
            return theLicenseKeyInfo != null && theLicenseKeyInfo.IsKeyValid;
        }

        /// <summary>
        /// The agents the licence covers when more are registered than it allows: the first
        /// MaxNumberOfAgents registered ones; none under an invalid key.
        /// </summary>
        protected List<string> GetLicensedAgentIDs(int MaxNumberOfAgents)
        {
            LicenseKeyInfo theLicenseKeyInfo = null;
            m_LicenseManager.GetLicenseKeyInfo(ref theLicenseKeyInfo);
            if (theLicenseKeyInfo == null || !theLicenseKeyInfo.IsKeyValid)
                return new List<string>();

            ConstructCollection theAgents = m_DataManager.GetAllRecordsForConstructType(ConstructType.Agent);
            return theAgents.Cast<AutomationConstruct>().Take(Math.Max(0, MaxNumberOfAgents)).Select(a => a.ID).ToList();
        }

        /// <summary>
        /// True when a group the user belongs to holds the permission for the folder or a folder
        /// above it.
        /// </summary>
        protected bool ValidateOperation(FolderConstruct Folder, string UserID, ItemPermissionType Operation)
        {
            List<string> theFolderIDs = new List<string>();
            for (string theID = Folder.ID; !string.IsNullOrEmpty(theID) && !theFolderIDs.Contains(theID);)
            {
                theFolderIDs.Add(theID);
                AutomationConstruct theFolder = m_DataManager.GetRecord(theID, ConstructType.FolderConstruct);
                theID = theFolder == null ? null : theFolder.ParentID;
            }

            PropertyInfo thePermission = typeof(ItemPermissionsConstruct).GetProperty(Operation + "Permission");
            foreach (UserGroupConstruct theGroup in m_DataManager.GetAllConstructs(ConstructType.UserGroup).Cast<UserGroupConstruct>().Where(g => g.UserIDs.Contains(UserID)))
            {
                if (m_DataManager.GetAllItemPermissionsByGroup(theGroup.ID).Any(p => theFolderIDs.Contains(p.ConstructID) && (bool)thePermission.GetValue(p, null)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when the parent chain of an item of the type ends at a root folder of the type.
        /// </summary>
        protected bool ValidateRootFolder(string ParentID, ConstructType Type, Dictionary<string, AutomationConstruct> FolderIdToFolder)
        {
            string[] theRoots;
            if (!ROOT_FOLDERS.TryGetValue(Type, out theRoots))
                return true;

            HashSet<string> theVisited = new HashSet<string>();
            string theID = ParentID;
            while (theID != null && FolderIdToFolder.ContainsKey(theID) && theVisited.Add(theID))
                theID = FolderIdToFolder[theID].ParentID;

            return theID != null && theRoots.Contains(theID, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The name, or the name with the first free " (n)" after it, that no construct of the type
        /// has (case-insensitive).
        /// </summary>
        protected string FindGloballyUniqueName(string Name, ConstructType Type)
        {
            HashSet<string> theNames = new HashSet<string>(m_DataManager.GetAllConstructInfos(Type).Cast<AutomationConstruct>().Select(c => c.Name ?? string.Empty), StringComparer.OrdinalIgnoreCase);
            string theName = Name;
            for (int i = 2; theNames.Contains(theName); i++)
                theName = string.Format("{0} ({1})", Name, i);
            return theName;
        }

        /// <summary>
        /// Deletes the construct's record as the user; a workflow's kept run state goes with it.
        /// </summary>
        protected void DeleteConstruct(AutomationObjectInfoConstruct Construct, UserConstruct User, string ConnectionID)
        {
            m_DataManager.DeleteRecord(Construct.ID, Construct.Type, User == null ? SERVER_ID : User.ID);
            if (Construct.Type == ConstructType.Workflow)
                m_DataManager.CleanCacheOfWorkflow(Construct.ID);
        }
        #endregion

        #region Messages
        /// <summary>
        /// A response answers its request's connection and message.
        /// </summary>
        protected void SetDefaultResponseMessage(MessageBase Request, MessageBase Response)
        {
            Response.ConnectionID = Request.ConnectionID;
            Response.MessageID = Request.MessageID;
        }

        /// <summary>
        /// Makes the response a refusal for the reason (an acceptance for None), with the server's
        /// version and the reason's text.
        /// </summary>
        protected void ConfigOpenSessionResponseMessage(ref OpenSessionResponseMessage Response, ConnectionRefusedReason Reason)
        {
            bool bAccepted = Reason == ConnectionRefusedReason.None;
            Response.ResponseResult = bAccepted;
            Response.AuthenticationResultCode = bAccepted ? AuthenticationResult.Succeeded : AuthenticationResult.Failed;
            Response.Authority = AuthenticatingAuthority.Agent;
            Response.Version = SERVER_VERSION;
            Response.ResponseErrorText = GetConnectionRefusedText(Reason);
        }

        private static string GetConnectionRefusedText(ConnectionRefusedReason Reason)
        {
            switch (Reason)
            {
                case ConnectionRefusedReason.None: return string.Empty;
                case ConnectionRefusedReason.UnrecognizedClient: return "The agent is not registered with this server.";
                case ConnectionRefusedReason.FeatureNotLicensed: return "The licence of this server does not cover this agent.";
                case ConnectionRefusedReason.ExceedsLicencedAgentCount: return "The licence of this server covers no more agents.";
                case ConnectionRefusedReason.AgentCapacity: return "The server has no valid licence to accept agents.";
                case ConnectionRefusedReason.AgentUpgradeRequired: return "The agent's version does not match the server's; the agent must be upgraded.";
                case ConnectionRefusedReason.NameRegistered: return "Another agent is registered under this name.";
                case ConnectionRefusedReason.NoPermissionToRegisterAgentID: return "The user may not register agents.";
                case ConnectionRefusedReason.RegistrationFailed: return "The agent could not be registered.";
                default: return "The server could not handle the request.";
            }
        }
        #endregion
    }
}
