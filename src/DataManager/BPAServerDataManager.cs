/*
 * Stores and reads the server's constructs in a relational store, using SQL built here with quoted
 * identifiers and values passed as @p0, @p1 … parameters. Save writes a row's ID, ClassName, XML
 * Data and the filter columns DatabaseManager names for the table, trying UPDATE before INSERT.
 * Load reads ClassName and Data back and rebuilds each object with a cached XmlSerializer. Query
 * adds a Type test when a construct type falls in the common table, because that table mixes
 * kinds. LoadDataAdapter must run first: Open refuses to connect until a connection string is set,
 * and every call opens and disposes its own connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

using BelveNex.Constructs.v11;
using BelveNex.Utilities.Database;
using BelveNex.Utilities.v11;

namespace BelveNex.BPAServer.DataManager.v11
{
    /// <summary>
    /// Keeps the server's constructs in the configured data store (MySQL, SQL Server, Oracle or
    /// Access, through the same SQL). Each row holds a construct serialized with XmlSerializer
    /// (Data) and its class (ClassName), beside the columns that queries filter on, which are read
    /// from the construct's properties of the same names (see DatabaseManager). Every call opens its
    /// own connection, so the data manager serves several threads at once.
    /// </summary>
    public class BPAServerDataManager : IBPAServerDataManager
    {
        #region Delegates & Events
        /// <summary>
        /// Raised by Open on the first failure to open a connection after each LoadDataAdapter, not
        /// on every failure.
        /// </summary>
        public delegate void OnDatabaseConnectionFailureEvent();
        public event OnDatabaseConnectionFailureEvent OnDatabaseConnectionFailure = null;
        #endregion

        #region Constants
        /// <summary>
        /// This is the common table, where Query adds a Type filter. GetConstructTypeByID and
        /// IsConstructEnabled write the same name into their SQL directly, so a rename must change
        /// those too.
        /// </summary>
        private const string CONSTRUCTS_TABLE = "belvenexconstructs";
        /// <summary>
        /// Used as the CreatedBy value and the updating user ID when SetupAdminAccount writes the
        /// Administrator account.
        /// </summary>
        private const string SERVER_ID = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
        /// <summary>
        /// GetAllWorkflows(false) leaves out every workflow whose ParentID equals this value.
        /// </summary>
        private const string TEMPORARY_WORKFLOWS_PARENT_ID = "{7A6D4D66-90FF-404D-807B-97C403F6198A}";
        /// <summary>
        /// Parent of the Administrator account. It is also a ROOT_PATHS key, so that account's path
        /// is \Users.
        /// </summary>
        private const string USERS_ROOT_ID = "{CF0A8EFD-08A7-47b1-9A2A-335B743D284A}";
        private const string ADMINISTRATOR = "Administrator";

        /// <summary>
        /// The root folders, which are not stored: by ID, the path of each.
        /// </summary>
        private static readonly Dictionary<string, string> ROOT_PATHS = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "{589D12C2-1282-4466-B7E3-FE547509AF31}", "\\Workflows" },
            { "{E893A7FD-2758-4315-9181-93F8728332E5}", "\\Tasks" },
            { "{5B00CA35-3EFB-41ea-95C0-D8B50B9BFA9F}", "\\Conditions" },
            { "{8E19BEB0-9625-4810-AF6E-5EAD7069E83C}", "\\Processes" },
            { "{A5B6AF52-5DAC-45a0-8B26-602E3E3BBC59}", "\\Task Agents" },
            { "{84334DCF-3643-4988-83CA-79019097AA7D}", "\\Process Agents" },
            { "{65B26C46-C286-45d8-88AE-2E16774F0DAB}", "\\Agent Groups" },
            { "{CF0A8EFD-08A7-47b1-9A2A-335B743D284A}", "\\Users" },
            { "{E6B6C664-3B87-43a1-AD19-4B60191B8F3C}", "\\User Groups" },
        };

        /// <summary>
        /// The table of each construct class, the first match counting; other automation
        /// constructs live in the common construct table.
        /// </summary>
        private static readonly KeyValuePair<Type, string>[] CLASS_TABLES = new KeyValuePair<Type, string>[]
        {
            new KeyValuePair<Type, string>(typeof(WorkflowPropertiesConstruct), "workflowpropertiesconstructs"),
            new KeyValuePair<Type, string>(typeof(WorkflowItemPropertiesConstruct), "workflowitempropertiesconstructs"),
            new KeyValuePair<Type, string>(typeof(AgentPropertiesConstruct), "agentpropertiesconstructs"),
            new KeyValuePair<Type, string>(typeof(TaskPropertiesConstruct), "taskpropertiesconstructs"),
            new KeyValuePair<Type, string>(typeof(ServerPropertiesConstruct), "serverproperties"),
            new KeyValuePair<Type, string>(typeof(ItemPermissionsConstruct), "itempermissions"),
            new KeyValuePair<Type, string>(typeof(SystemPermissionsConstruct), "systempermissions"),
            new KeyValuePair<Type, string>(typeof(BPASystemConstruct), "bpasystem"),
            new KeyValuePair<Type, string>(typeof(ExecutionEventConstruct), "executionevents"),
            new KeyValuePair<Type, string>(typeof(InstanceConstruct), "instances"),
            new KeyValuePair<Type, string>(typeof(ExclusionPeriod), "exclusionperiods"),
            new KeyValuePair<Type, string>(typeof(AuditEventConstruct), "auditevents"),
            new KeyValuePair<Type, string>(typeof(AutomationConstruct), CONSTRUCTS_TABLE),
        };
        #endregion

        #region Fields
        /// <summary>
        /// This value holds only until LoadDataAdapter sets the real store type.
        /// </summary>
        private DataStoreType m_StoreType = DataStoreType.MySQL;
        /// <summary>
        /// Null means no store is loaded, and Open throws.
        /// </summary>
        private string m_ConnectionString = null;
        private bool m_FailureRaised = false;
        /// <summary>
        /// Static and shared by every instance. Under a race GetOrAdd may build a serializer twice,
        /// but only one is kept per type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, XmlSerializer> m_Serializers = new ConcurrentDictionary<Type, XmlSerializer>();
        #endregion

        #region Data Store
        /// <summary>
        /// Opens and closes one connection so a bad connection string fails here rather than at the
        /// first query. This test does not go through Open, so its failure raises no
        /// OnDatabaseConnectionFailure. Resetting m_FailureRaised lets the next failure after this
        /// load fire the event again.
        /// </summary>
        public void LoadDataAdapter(DataStoreType StoreType, string ConnectionString)
        {
            m_StoreType = StoreType;
            m_ConnectionString = ConnectionString;
            m_FailureRaised = false;

            using (DbConnection theConnection = DatabaseManager.CreateConnection(m_StoreType, m_ConnectionString))
            {
                theConnection.Open();
            }
        }

        public void UnloadDataAdapter()
        {
            // After this, every call that needs a connection throws InvalidOperationException from
            // Open.
            m_ConnectionString = null;
        }

        /// <summary>
        /// Nothing is buffered, because every write runs immediately, so there is nothing to flush.
        /// </summary>
        public void Flush()
        {
        }
        #endregion

        #region Records
        /// <summary>
        /// An ID-less construct gets a new ID first because the ID is the row key, and callers see
        /// it on the object. Automation constructs get a UTC LastModifiedOn, which
        /// GetConstructsModifiedSinceReference filters on. Passing Insert as true makes Save skip
        /// the UPDATE and go straight to INSERT.
        /// </summary>
        public void CreateRecord(ObjectConstruct Construct)
        {
            if (string.IsNullOrEmpty(Construct.ID))
                Construct.NewID();
            if (Construct is AutomationConstruct)
                ((AutomationConstruct)Construct).LastModifiedOn = DateTime.UtcNow;

            Save(TableOf(Construct), Construct.ID, Construct, true);
        }

        /// <summary>
        /// Save tries UPDATE first and inserts when no row matched, so updating a construct that
        /// was never stored creates it. No ID is assigned here.
        /// </summary>
        public void UpdateRecord(ObjectConstruct Construct, string UserID)
        {
            if (Construct is AutomationConstruct)
                ((AutomationConstruct)Construct).LastModifiedOn = DateTime.UtcNow;

            Save(TableOf(Construct), Construct.ID, Construct, false);
        }

        /// <summary>
        /// Reloads the stored copy, copies the six execution fields onto it and saves that copy.
        /// Any other changes on the passed construct are therefore not written. A construct with no
        /// stored row is skipped silently, and LastModifiedOn is left unchanged.
        /// </summary>
        public void UpdateRecordExecutionInfo(AutomationConstruct Construct)
        {
            string table = TableOf(Construct);
            AutomationConstruct Stored = (AutomationConstruct)Load(table, "\"ID\" = @p0", Construct.ID).FirstOrDefault();
            if (Stored == null)
                return;

            Stored.StartedOn = Construct.StartedOn;
            Stored.EndedOn = Construct.EndedOn;
            Stored.ResultCode = Construct.ResultCode;
            Stored.ResultText = Construct.ResultText;
            Stored.SuccessCount = Construct.SuccessCount;
            Stored.FailureCount = Construct.FailureCount;
            Save(table, Stored.ID, Stored, false);
        }

        public void DeleteRecord(string ID, ConstructType Type, string UserID)
        {
            // Deletes by ID from the type's table without any Type test, so in the common table
            // the row with that ID goes whatever its kind.
            Execute(string.Format("DELETE FROM \"{0}\" WHERE \"ID\" = @p0", TableOf(Type)), ID);
        }

        public AutomationConstruct GetRecord(string ID, ConstructType Type)
        {
            // In the common table the row's Type must also match; a UserGroupsList request
            // compares as UserGroup. Returns null when no row matches.
            return Query(Type, "\"ID\" = @p0", ID).FirstOrDefault();
        }

        public AutomationConstruct GetRecord(string ID)
        {
            // Looks only in the common table and ignores kind, so constructs kept in a per-class
            // table are never found here.
            return (AutomationConstruct)Load(CONSTRUCTS_TABLE, "\"ID\" = @p0", ID).FirstOrDefault();
        }

        public ConstructType GetConstructTypeByID(string ID)
        {
            object theType = Scalar("SELECT \"Type\" FROM \"belvenexconstructs\" WHERE \"ID\" = @p0", ID);
            // Returns UNDEFINED both for a missing row and for a NULL Type, because Scalar reports
            // both as null.
            return theType == null ? ConstructType.UNDEFINED : (ConstructType)Convert.ToInt32(theType);
        }

        public bool IsConstructEnabled(string ID)
        {
            object theEnabled = Scalar("SELECT \"Enabled\" FROM \"belvenexconstructs\" WHERE \"ID\" = @p0", ID);
            // A missing row or a NULL column counts as enabled. Any nonzero value is true, which
            // matches the 0/1 that ColumnValue writes for booleans.
            return theEnabled == null || Convert.ToInt32(theEnabled) != 0;
        }
        #endregion

        #region Queries
        public ConstructCollection GetAllConstructs(ConstructType Type)
        {
            return Query(Type, null);
        }

        public ConstructCollection GetAllRecordsForConstructType(ConstructType Type)
        {
            return Query(Type, null);
        }

        public ConstructCollection GetAllConstructInfos(ConstructType Type)
        {
            // Loads and deserializes the full constructs first, then wraps each one in an info
            // construct.
            return ToInfos(Query(Type, null));
        }

        public ConstructCollection GetConstructsByParentID(ConstructType Type, string ParentID)
        {
            return Query(Type, "\"ParentID\" = @p0", ParentID);
        }

        public ConstructCollection GetConstructInfosByParentID(ConstructType Type, string ParentID)
        {
            return ToInfos(Query(Type, "\"ParentID\" = @p0", ParentID));
        }

        /// <summary>
        /// Example: a reference of 12:00:05.750 loses its 7,500,000 sub-second ticks and becomes
        /// 12:00:05.000. A row stored as 12:00:05 then still matches.
        /// </summary>
        public ConstructCollection GetConstructsModifiedSinceReference(ConstructType Type, DateTime Reference)
        {
            // Stores may keep whole seconds only, so the reference's own second is included.
            return Query(Type, "\"LastModifiedOn\" >= @p0", Reference.AddTicks(-(Reference.Ticks % TimeSpan.TicksPerSecond)));
        }

        public ConstructCollection GetConstructsWithWhereClause(ConstructType Type, string WhereClause)
        {
            // The clause is wrapped in parentheses before Query ANDs it after the Type test, so an
            // OR inside it cannot widen the results past that Type. A null or empty clause returns
            // every construct of the type.
            return Query(Type, string.IsNullOrEmpty(WhereClause) ? null : "(" + WhereClause + ")");
        }

        /// <summary>
        /// Pages in memory after loading every match, with PageNum counting from 0. Example: 10 per
        /// page, page 2 covers indices 20 to 29, fewer on a short last page and none past the end.
        /// A page size of 0 returns nothing.
        /// </summary>
        public ConstructCollection GetConstructsWithPagedWhereClause(ConstructType Type, string WhereClause, int PageRecords, int PageNum)
        {
            ConstructCollection All = GetConstructsWithWhereClause(Type, WhereClause);
            ConstructCollection Result = new ConstructCollection();
            for (int i = PageRecords * PageNum; i < All.Count && i < PageRecords * (PageNum + 1); i++)
                Result.Add(All[i]);

            return Result;
        }

        public ConstructCollection GetAllWorkflows(bool IncludeTemporary)
        {
            return IncludeTemporary ? Query(ConstructType.Workflow, null) : Query(ConstructType.Workflow, "\"ParentID\" <> @p0", TEMPORARY_WORKFLOWS_PARENT_ID);
        }

        public ConstructCollection GetWorkflowsContainingConstruct(string ConstructID)
        {
            ConstructCollection Result = new ConstructCollection();
            // Checks items and triggers in memory and matches IDs regardless of case. Temporary
            // workflows are never searched.
            foreach (WorkFlowConstruct theWorkflow in GetAllWorkflows(false))
            {
                if (theWorkflow.Items.Any(item => string.Equals(item.ConstructID, ConstructID, StringComparison.OrdinalIgnoreCase))
                    || theWorkflow.Triggers.Any(trigger => string.Equals(trigger.ConstructID, ConstructID, StringComparison.OrdinalIgnoreCase)))
                    Result.Add(theWorkflow);
            }

            return Result;
        }

        public ConstructCollection GetAllCredentialConstructs()
        {
            // Reads the Credentials table with no Type test and casts every row to
            // AutomationConstruct. This is the collection the credential broker serves.
            return ToCollection(Load("Credentials", null));
        }

        public List<ExclusionPeriod> GetAllItemExclusionsForItem(string ItemID, ConstructType Type)
        {
            // Filters only on ParentID in exclusionperiods and casts each row to ExclusionPeriod.
            return Load("exclusionperiods", "\"ParentID\" = @p0", ItemID).Cast<ExclusionPeriod>().ToList();
        }

        public List<ItemPermissionsConstruct> GetAllItemPermissionsByGroup(string GroupID)
        {
            return Load("itempermissions", "\"GroupID\" = @p0", GroupID).Cast<ItemPermissionsConstruct>().ToList();
        }

        public SystemPermissionsConstruct GetSystemPermissionsForGroup(string GroupID)
        {
            // Returns the first matching row in the table's order, or null.
            return (SystemPermissionsConstruct)Load("systempermissions", "\"GroupID\" = @p0", GroupID).FirstOrDefault();
        }

        public ServerPropertiesConstruct GetServerProperties(string ServerID)
        {
            // The first request for a server ID stores a default record, which CreateRecord gives
            // a new ID. Callers therefore never get null here.
            ServerPropertiesConstruct Result = (ServerPropertiesConstruct)Load("serverproperties", "\"ServerID\" = @p0", ServerID).FirstOrDefault();
            if (Result == null)
            {
                Result = new ServerPropertiesConstruct();
                Result.ServerID = ServerID;
                CreateRecord(Result);
            }

            return Result;
        }

        public BPASystemConstruct GetBPASystemConstruct()
        {
            // Returns the first row in table order, or null when the table is empty.
            return (BPASystemConstruct)Load("bpasystem", null).FirstOrDefault();
        }

        public string GetSteps(string TaskID)
        {
            TaskConstruct theTask = (TaskConstruct)GetRecord(TaskID, ConstructType.Task);
            // Returns an empty string, never null, when the task or its AML is missing.
            return theTask == null || theTask.AML == null ? string.Empty : theTask.AML;
        }
        #endregion

        #region Paths
        /// <summary>
        /// Loads every folder on each call and indexes them by ID regardless of case, then walks up
        /// from the construct's parent.
        /// </summary>
        public string GetPath(AutomationConstruct Construct)
        {
            Dictionary<string, AutomationConstruct> Folders = new Dictionary<string, AutomationConstruct>(StringComparer.OrdinalIgnoreCase);
            foreach (AutomationConstruct theFolder in GetAllConstructs(ConstructType.FolderConstruct))
                Folders[theFolder.ID] = theFolder;

            return BuildPath(Construct.ParentID, Folders);
        }

        /// <summary>
        /// Lets a caller that builds many paths load the folder map once and pass it in.
        /// </summary>
        public string BuildFolderPath(AutomationObjectInfoConstruct Construct, Dictionary<string, AutomationConstruct> FolderIdToFolder)
        {
            return BuildPath(Construct.ParentID, FolderIdToFolder);
        }

        /// <summary>
        /// Returns a copy, so callers can change it without touching ROOT_PATHS. The copy uses the
        /// default case-sensitive comparer, unlike ROOT_PATHS.
        /// </summary>
        public Dictionary<string, string> IDToRootPathsV2()
        {
            return new Dictionary<string, string>(ROOT_PATHS);
        }
        #endregion

        #region Logs
        /// <summary>
        /// The 16-byte MD5 of "WorkflowID|WorkflowItemID" fills exactly one Guid, formatted in
        /// upper-case braces. Insert is false, so the same item finishing again overwrites its row.
        /// </summary>
        public void LogFinishedItem(RunningWorkflowItemInstanceInfo Item)
        {
            // One row per item of a workflow (items of two workflows may share an ID): the row ID,
            // one GUID wide, is made from both IDs.
            using (System.Security.Cryptography.MD5 theHash = System.Security.Cryptography.MD5.Create())
                Save("finisheditems", new Guid(theHash.ComputeHash(Encoding.UTF8.GetBytes(Item.WorkflowID + "|" + Item.WorkflowItemID))).ToString("B").ToUpper(), Item, false);
        }

        public List<RunningWorkflowItemInstanceInfo> GetErrorPoints(string WorkflowID)
        {
            // Every status other than CompletedWithSuccess counts as an error point.
            return Load("finisheditems", "\"WorkflowID\" = @p0", WorkflowID).Cast<RunningWorkflowItemInstanceInfo>()
                .Where(item => item.Status != WorkFlowItemExecutionStatus.CompletedWithSuccess).ToList();
        }

        public void CleanCacheOfWorkflow(string WorkflowID)
        {
            Execute("DELETE FROM \"finisheditems\" WHERE \"WorkflowID\" = @p0", WorkflowID);
        }

        public void AddStepEvents(List<InstanceConstruct> StepEvents)
        {
            // TaskManager's steps carry no ID of their own; each is kept in a row of its own.
            foreach (InstanceConstruct theStep in StepEvents)
            {
                if (string.IsNullOrEmpty(theStep.ID))
                    theStep.NewID();
                Save("taskstepevents", theStep.ID, theStep, false);
            }
        }

        public void ClearExecutionEvents(string WhereClause)
        {
            // WhereClause is used as raw SQL, not as parameters. A null or empty clause deletes
            // every row.
            Clear("executionevents", WhereClause);
        }

        public void ClearInstances(string WhereClause)
        {
            Clear("instances", WhereClause);
        }

        public void ClearTaskStepEvents(string WhereClause)
        {
            Clear("taskstepevents", WhereClause);
        }

        public void ClearAuditEvents(string WhereClause)
        {
            Clear("auditevents", WhereClause);
        }
        #endregion

        #region Users
        public UserConstruct GetUserByUsername(string Username)
        {
            // Matches Name among User rows in the common table. If names repeat, the first row in
            // table order wins.
            return (UserConstruct)Query(ConstructType.User, "\"Name\" = @p0", Username).FirstOrDefault();
        }

        public UserConstruct GetUserByUsernameAndPassword(string Username, string Password)
        {
            UserConstruct theUser = GetUserByUsername(Username);
            // Returns null both for an unknown user and for a wrong password, so callers cannot
            // tell the two apart.
            return theUser != null && theUser.ValidatePassword(Password) ? theUser : null;
        }

        /// <summary>
        /// Makes sure an Administrator user exists, then sets its password from the config file's
        /// Password element. Returns true only when that password was applied. A missing file, an
        /// empty element or any exception gives false, and an account created just before stays
        /// stored with its random password.
        /// </summary>
        public bool SetupAdminAccount(string ConfigFile)
        {
            UserConstruct theAdministrator = GetUserByUsername(ADMINISTRATOR);
            if (theAdministrator == null)
            {
                // Until a credential config file gives its password, nobody knows it.
                theAdministrator = new UserConstruct();
                theAdministrator.Username = ADMINISTRATOR;
                theAdministrator.ParentID = USERS_ROOT_ID;
                theAdministrator.CreatedBy = SERVER_ID;
                theAdministrator.Enabled = true;
                theAdministrator.Password = InfoManager.NewGUID();
                CreateRecord(theAdministrator);
            }

            try
            {
                if (string.IsNullOrEmpty(ConfigFile) || !File.Exists(ConfigFile))
                    return false;

                string thePassword = InfoManager.GetXmlElementValue(FileUtilities.ReadAllText(ConfigFile), "Password");
                if (string.IsNullOrEmpty(thePassword))
                    return false;

                theAdministrator.Password = thePassword;
                theAdministrator.Enabled = true;
                UpdateRecord(theAdministrator, SERVER_ID);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The common construct table keeps each kind under one ConstructType value.
        /// </summary>
        private static ConstructType Normalize(ConstructType Type)
        {
            // Makes a UserGroupsList query read UserGroup rows.
            return Type == ConstructType.UserGroupsList ? ConstructType.UserGroup : Type;
        }

        private static string TableOf(ConstructType Type)
        {
            // Types without their own table fall to the common table. This mapping must agree with
            // CLASS_TABLES, which Save uses, or constructs saved by class would be queried in
            // another table.
            switch (Type)
            {
                case ConstructType.WorkflowProperties: return "workflowpropertiesconstructs";
                case ConstructType.WorkflowItemProperties: return "workflowitempropertiesconstructs";
                case ConstructType.AgentPropertiesConstruct: return "agentpropertiesconstructs";
                case ConstructType.TaskPropertiesConstruct: return "taskpropertiesconstructs";
                case ConstructType.ConstructExecutionEvent: return "executionevents";
                case ConstructType.ConstructNewInstance: return "instances";
                default: return CONSTRUCTS_TABLE;
            }
        }

        private static string TableOf(object Construct)
        {
            // Walks CLASS_TABLES in order and takes the first type the object is an instance of.
            // AutomationConstruct is listed last so that the listed subclasses win. An object
            // matching no entry makes First throw InvalidOperationException.
            return CLASS_TABLES.First(pair => pair.Key.IsInstanceOfType(Construct)).Value;
        }

        /// <summary>
        /// The constructs of the type (in the common table, those of that ConstructType) that meet
        /// the condition on the values @p0, @p1 ….
        /// </summary>
        private ConstructCollection Query(ConstructType Type, string Condition, params object[] Values)
        {
            string table = TableOf(Type);
            if (table != CONSTRUCTS_TABLE)
                return ToCollection(Load(table, Condition, Values));

            // The Type value takes the next free parameter index. With one caller value (@p0) it
            // becomes @p1; with none it is @p0.
            string where = string.Format("\"Type\" = @p{0}", Values.Length);
            if (!string.IsNullOrEmpty(Condition))
                where += " AND " + Condition;

            return ToCollection(Load(table, where, Values.Concat(new object[] { (int)Normalize(Type) }).ToArray()));
        }

        private static ConstructCollection ToCollection(IEnumerable<object> Constructs)
        {
            ConstructCollection Result = new ConstructCollection();
            // Cast throws InvalidCastException if any row holds an object that is not an
            // AutomationConstruct.
            Result.AddRange(Constructs.Cast<AutomationConstruct>());
            return Result;
        }

        private static ConstructCollection ToInfos(ConstructCollection Constructs)
        {
            ConstructCollection Result = new ConstructCollection();
            foreach (AutomationConstruct theConstruct in Constructs)
                Result.Add(new AutomationObjectInfoConstruct(theConstruct));

            return Result;
        }

        private static string BuildPath(string ParentID, Dictionary<string, AutomationConstruct> Folders)
        {
            // Prepends each folder's name while walking up ParentID links until a root ID supplies
            // the prefix. Example: folder B under A under the Workflows root gives \Workflows\A\B.
            // An unknown folder, an empty ID or a loop caught by Seen stops the walk, returning
            // the gathered names with no root prefix. A construct directly under a root gets just
            // the root path.
            List<string> Names = new List<string>();
            HashSet<string> Seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string theID = ParentID;
            while (!string.IsNullOrEmpty(theID) && Seen.Add(theID))
            {
                string theRootPath;
                if (ROOT_PATHS.TryGetValue(theID, out theRootPath))
                    return theRootPath + string.Concat(Names.Select(name => "\\" + name));

                AutomationConstruct theFolder;
                if (!Folders.TryGetValue(theID, out theFolder))
                    break;

                Names.Insert(0, theFolder.Name);
                theID = theFolder.ParentID;
            }

            return string.Concat(Names.Select(name => "\\" + name));
        }

        private void Clear(string Table, string WhereClause)
        {
            Execute(string.Format("DELETE FROM \"{0}\"{1}", Table, string.IsNullOrEmpty(WhereClause) ? "" : " WHERE " + WhereClause));
        }

        /// <summary>
        /// Writes the construct's row: its key, the table's filter columns from the construct's
        /// properties of the same names, its class and its XML. An update of a missing row inserts it.
        /// </summary>
        private void Save(string Table, string ID, object Construct, bool Insert)
        {
            // Each filter column must be a public property of the construct with exactly that
            // name. Otherwise GetProperty returns null and this throws NullReferenceException.
            List<string> Columns = new List<string>(DatabaseManager.GetFilterColumns(Table));
            List<object> Values = Columns.Select(column => ColumnValue(Construct.GetType().GetProperty(column).GetValue(Construct, null))).ToList();
            // ID, ClassName and Data go first so the ID is @p0 for the UPDATE's WHERE, and the SET
            // list numbers from @p1.
            Columns.InsertRange(0, new[] { "ID", "ClassName", "Data" });
            Values.InsertRange(0, new object[] { ID, Construct.GetType().FullName, Serialize(Construct) });

            // Example: filter columns Name and ParentID give "ClassName" = @p1, "Data" = @p2,
            // "Name" = @p3, "ParentID" = @p4.
            string assignments = string.Join(", ", Columns.Skip(1).Select((column, i) => string.Format("\"{0}\" = @p{1}", column, i + 1)));
            // With Insert true the UPDATE never runs; otherwise an UPDATE touching 0 rows falls
            // through to INSERT. The two statements use separate connections and no transaction.
            if (Insert || Execute(string.Format("UPDATE \"{0}\" SET {1} WHERE \"ID\" = @p0", Table, assignments), Values.ToArray()) == 0)
            {
                Execute(string.Format("INSERT INTO \"{0}\" ({1}) VALUES ({2})", Table,
                    string.Join(", ", Columns.Select(column => "\"" + column + "\"")),
                    string.Join(", ", Columns.Select((column, i) => "@p" + i))), Values.ToArray());
            }
        }

        private static object ColumnValue(object Value)
        {
            // Enums are written as int and booleans as a 0/1 short, so every store gets numeric
            // columns. Null becomes DBNull, which ADO.NET parameters need for SQL NULL.
            if (Value is Enum)
                return Convert.ToInt32(Value);
            if (Value is bool)
                return (short)((bool)Value ? 1 : 0);

            return Value ?? DBNull.Value;
        }

        /// <summary>
        /// The constructs of the table's rows that meet the condition, in the table's order.
        /// </summary>
        private List<object> Load(string Table, string Condition, params object[] Values)
        {
            // Rows are sorted by the order column DatabaseManager gives for the table. Each row's
            // ClassName picks the type that its Data is deserialized into.
            List<object> Result = new List<object>();
            using (DbConnection theConnection = Open())
            using (DbCommand theCommand = DatabaseManager.CreateCommand(theConnection, m_StoreType, string.Format("SELECT \"ClassName\", \"Data\" FROM \"{0}\"{1} ORDER BY \"{2}\"", Table,
                string.IsNullOrEmpty(Condition) ? "" : " WHERE " + Condition, DatabaseManager.GetOrderColumn(Table)), Values))
            using (DbDataReader theReader = theCommand.ExecuteReader())
            {
                while (theReader.Read())
                    Result.Add(Deserialize(theReader.GetString(0), theReader.GetString(1)));
            }

            return Result;
        }

        private int Execute(string SQL, params object[] Values)
        {
            using (DbConnection theConnection = Open())
            using (DbCommand theCommand = DatabaseManager.CreateCommand(theConnection, m_StoreType, SQL, Values))
            {
                // Returns the affected row count, which Save's update-then-insert depends on.
                return theCommand.ExecuteNonQuery();
            }
        }

        private object Scalar(string SQL, params object[] Values)
        {
            using (DbConnection theConnection = Open())
            using (DbCommand theCommand = DatabaseManager.CreateCommand(theConnection, m_StoreType, SQL, Values))
            {
                object Result = theCommand.ExecuteScalar();
                // ExecuteScalar gives null when there is no row and DBNull for a NULL column; both
                // come back as null.
                return Result == DBNull.Value ? null : Result;
            }
        }

        /// <summary>
        /// An open connection to the loaded store. The first failure to open one is reported
        /// through OnDatabaseConnectionFailure.
        /// </summary>
        private DbConnection Open()
        {
            if (m_ConnectionString == null)
                throw new InvalidOperationException("No data store is loaded.");

            DbConnection theConnection = DatabaseManager.CreateConnection(m_StoreType, m_ConnectionString);
            try
            {
                theConnection.Open();
                return theConnection;
            }
            catch (Exception)
            {
                theConnection.Dispose();
                // Only the first failure after a load raises the event, but the exception is
                // rethrown every time.
                if (!m_FailureRaised)
                {
                    m_FailureRaised = true;
                    OnDatabaseConnectionFailure?.Invoke();
                }
                throw;
            }
        }

        private static string Serialize(object Construct)
        {
            using (StringWriter theWriter = new StringWriter())
            {
                SerializerOf(Construct.GetType()).Serialize(theWriter, Construct);
                return theWriter.ToString();
            }
        }

        private static object Deserialize(string ClassName, string Data)
        {
            using (StringReader theReader = new StringReader(Data))
            {
                // ClassName must name a type in this data manager's assembly, since GetType with
                // true throws when it cannot find the type.
                return SerializerOf(typeof(BPAServerDataManager).Assembly.GetType(ClassName, true)).Deserialize(theReader);
            }
        }

        private static XmlSerializer SerializerOf(Type theType)
        {
            return m_Serializers.GetOrAdd(theType, type => new XmlSerializer(type));
        }
        #endregion
    }
}
