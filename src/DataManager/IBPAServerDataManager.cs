using System;
using System.Collections.Generic;

using BelveNex.Constructs.v11;

namespace BelveNex.BPAServer.DataManager.v11
{
    /// <summary>
    /// The server's reads and writes of its data store. Construct types that live in the common
    /// construct table (workflows, tasks, processes, triggers, agents, agent groups, users, user
    /// groups, folders) are told apart by ConstructType; the other families have their own methods
    /// or are chosen by the construct's class.
    /// </summary>
    public interface IBPAServerDataManager
    {
        #region Events
        /// <summary>
        /// Raised once when the loaded data store can no longer be opened.
        /// </summary>
        event BPAServerDataManager.OnDatabaseConnectionFailureEvent OnDatabaseConnectionFailure;
        #endregion

        #region Data Store
        /// <summary>
        /// Connects the data manager to the store; every later call reads and writes there.
        /// Throws when the store cannot be opened.
        /// </summary>
        void LoadDataAdapter(DataStoreType StoreType, string ConnectionString);

        /// <summary>
        /// Disconnects the data manager from the store.
        /// </summary>
        void UnloadDataAdapter();

        /// <summary>
        /// Writes whatever waits to be written (every write goes to the store at once).
        /// </summary>
        void Flush();
        #endregion

        #region Records
        /// <summary>
        /// Stores a new record: the table follows the construct's class. An empty ID is filled in.
        /// </summary>
        void CreateRecord(ObjectConstruct Construct);

        /// <summary>
        /// Stores the construct over its record (or as a new one), as changed by the user.
        /// </summary>
        void UpdateRecord(ObjectConstruct Construct, string UserID);

        /// <summary>
        /// Stores only the run fields (StartedOn, EndedOn, ResultCode, ResultText, SuccessCount,
        /// FailureCount) into the construct's stored record; its modification time stays.
        /// </summary>
        void UpdateRecordExecutionInfo(AutomationConstruct Construct);

        void DeleteRecord(string ID, ConstructType Type, string UserID);

        /// <summary>
        /// The stored construct of that ID and type, or null.
        /// </summary>
        AutomationConstruct GetRecord(string ID, ConstructType Type);

        /// <summary>
        /// The stored construct of that ID, of whatever type, or null.
        /// </summary>
        AutomationConstruct GetRecord(string ID);

        ConstructType GetConstructTypeByID(string ID);

        /// <summary>
        /// False only for a stored construct that is disabled; an ID not stored (e.g. a system agent) counts as enabled.
        /// </summary>
        bool IsConstructEnabled(string ID);
        #endregion

        #region Queries
        ConstructCollection GetAllConstructs(ConstructType Type);

        ConstructCollection GetAllRecordsForConstructType(ConstructType Type);

        /// <summary>
        /// AutomationObjectInfoConstructs of every construct of the type.
        /// </summary>
        ConstructCollection GetAllConstructInfos(ConstructType Type);

        ConstructCollection GetConstructsByParentID(ConstructType Type, string ParentID);

        ConstructCollection GetConstructInfosByParentID(ConstructType Type, string ParentID);

        /// <summary>
        /// Constructs of the type whose LastModifiedOn (UTC) is not before the second of Reference.
        /// </summary>
        ConstructCollection GetConstructsModifiedSinceReference(ConstructType Type, DateTime Reference);

        /// <summary>
        /// Constructs of the type that meet the where clause (SQL with double-quoted identifiers;
        /// null or empty for all).
        /// </summary>
        ConstructCollection GetConstructsWithWhereClause(ConstructType Type, string WhereClause);

        /// <summary>
        /// Page PageNum (from 0) of PageRecords constructs that meet the where clause, in the table's order.
        /// </summary>
        ConstructCollection GetConstructsWithPagedWhereClause(ConstructType Type, string WhereClause, int PageRecords, int PageNum);

        /// <summary>
        /// Every workflow; the temporary workflows (run from the editor) only with IncludeTemporary.
        /// </summary>
        ConstructCollection GetAllWorkflows(bool IncludeTemporary);

        /// <summary>
        /// The stored (not temporary) workflows that have an item or trigger of that construct.
        /// </summary>
        ConstructCollection GetWorkflowsContainingConstruct(string ConstructID);

        ConstructCollection GetAllCredentialConstructs();

        List<ExclusionPeriod> GetAllItemExclusionsForItem(string ItemID, ConstructType Type);

        List<ItemPermissionsConstruct> GetAllItemPermissionsByGroup(string GroupID);

        SystemPermissionsConstruct GetSystemPermissionsForGroup(string GroupID);

        /// <summary>
        /// The server's properties, created with their defaults when the server has none yet.
        /// </summary>
        ServerPropertiesConstruct GetServerProperties(string ServerID);

        BPASystemConstruct GetBPASystemConstruct();

        /// <summary>
        /// The task's steps (its AML), or an empty string.
        /// </summary>
        string GetSteps(string TaskID);
        #endregion

        #region Paths
        /// <summary>
        /// The folder path the construct lives in, e.g. \Workflows\Reports.
        /// </summary>
        string GetPath(AutomationConstruct Construct);

        /// <summary>
        /// As GetPath, through the given folders only.
        /// </summary>
        string BuildFolderPath(AutomationObjectInfoConstruct Construct, Dictionary<string, AutomationConstruct> FolderIdToFolder);

        /// <summary>
        /// The path of each root folder, by the root's ID.
        /// </summary>
        Dictionary<string, string> IDToRootPathsV2();
        #endregion

        #region Logs
        /// <summary>
        /// Keeps the item's last finished state for its workflow (the error points of a resume).
        /// </summary>
        void LogFinishedItem(RunningWorkflowItemInstanceInfo Item);

        /// <summary>
        /// The workflow's items whose last finished state was not a success.
        /// </summary>
        List<RunningWorkflowItemInstanceInfo> GetErrorPoints(string WorkflowID);

        /// <summary>
        /// Forgets the workflow's finished items.
        /// </summary>
        void CleanCacheOfWorkflow(string WorkflowID);

        void AddStepEvents(List<InstanceConstruct> StepEvents);

        void ClearExecutionEvents(string WhereClause);

        void ClearInstances(string WhereClause);

        void ClearTaskStepEvents(string WhereClause);

        void ClearAuditEvents(string WhereClause);
        #endregion

        #region Users
        UserConstruct GetUserByUsername(string Username);

        /// <summary>
        /// The user of that name whose password it is, or null.
        /// </summary>
        UserConstruct GetUserByUsernameAndPassword(string Username, string Password);

        /// <summary>
        /// Makes sure the Administrator user exists (until a config file gives it a password, its
        /// password is unknown), and applies the credential config file (its Password element) to
        /// it. True when the file was applied.
        /// </summary>
        bool SetupAdminAccount(string ConfigFile);
        #endregion
    }
}
