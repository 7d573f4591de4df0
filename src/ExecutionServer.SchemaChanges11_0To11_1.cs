/*
 * Upgrades a stored database step by step within the 11.0 and 11.1 versions. Each method takes the
 * schema version currently recorded and the kind of database in use, and does its work only when
 * that version is older than the version written into the method. Because each method checks the
 * version itself, calling them in turn with the same SchemaVersion applies only the steps still
 * missing. The schema methods choose the ADO.NET provider and SQL dialect for Microsoft Access,
 * SQL Server, MySQL or Oracle, then run a list of ALTER TABLE or CREATE INDEX statements over one
 * open connection, skipping any statement that fails. The single data method instead works through
 * m_DataManager to grant a default user group every item and system permission flag, and every
 * method writes a started and a finished entry to the event log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.Reflection;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OleDb;
using Devart.Data.MySql;
using System.ServiceModel;
using Oracle.ManagedDataAccess.Client;

using BelveNex.Constructs.v11;
using BelveNex.Utilities.v11;
using BelveNex.Licensing;
using BelveNex.Communications.Server;

namespace BelveNex.BPAServer.Execution
{
    public partial class ExecutionServer : ServerBase, IBPAExecutionServer, IExecutionServer
    {

        /// <summary>
        /// Adds nullable int and smallint columns for trim settings, success and failure counts, a
        /// recycle bin marker and revision and recycle bin permission flags. Every column is
        /// declared NULL, so the engine can add it to a table that already has rows, and those rows
        /// hold NULL until something writes them.
        /// </summary>
        private void ApplyPreloadingSchemaChanges_11_0_2(string SchemaVersion, DataStoreType theDataStoreType)
        {
            // One string serves both as the version threshold and as the label in the log entries,
            // so it must parse as a System.Version, which needs at least two numeric parts.
            string Version = "11.0.2";
            // System.Version throws on a null or badly formed string, so the caller must pass a
            // parsable schema version or the exception leaves this method before anything is
            // logged.
            Version myCurrentSchemaVersion = new Version(SchemaVersion);
            Version mySchemaVersionToTest = new Version(Version);

            // Version compares part by part as numbers: a stored 11.0.1 gives -1 against 11.0.2
            // and the changes run, while 11.0.2 or 11.1.0 give 0 or 1 and the method does nothing.
            // A stored 11.0 has no build part and counts as lower than 11.0.2.
            if (myCurrentSchemaVersion.CompareTo(mySchemaVersionToTest) < 0)
            {
                string sMessageBoxText = string.Empty;
                sMessageBoxText = string.Format("{0} schema changes started", Version);
                // The started entry is written before any connection is opened, so an entry with
                // no matching finished entry shows the run stopped on an exception.
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sMessageBoxText, EventLogEntryType.Information);

                // The same connection string is handed to whichever provider the switch picks, so
                // its format has to suit the engine named by theDataStoreType.
                string myConnectionString = m_ExecutionServerProperties.ConnectionString;
                DbConnection myConnection = null;
                DbCommand myCommand = null;
                List<string> myCommands = new List<string>();

                // Each case creates a connection and a command from the same provider, because the
                // command is later bound to that connection and a command of one provider cannot
                // take another provider's connection.
                switch (theDataStoreType)
                {
                    case DataStoreType.MicrosoftAccess:
                        myConnection = new OleDbConnection(myConnectionString);
                        myCommand = new OleDbCommand();
                        Dictionary<string, string> myDatabaseCreationCommands1 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();

                        // The Access, SQL Server and MySQL cases carry identical, unquoted
                        // statement text; a change to one of these lists needs the same change in
                        // the other two and, with quoted names, in the Oracle list.
                        myCommands.Add("ALTER TABLE serverproperties ADD InstancesTrimTimeFrame int NULL");
                        myCommands.Add("ALTER TABLE serverproperties ADD InstancesTrimCount int NULL");
                        myCommands.Add("ALTER TABLE serverproperties ADD TaskStepsTrimTimeFrame int NULL");
                        myCommands.Add("ALTER TABLE serverproperties ADD TaskStepsTrimCount int NULL");
                        myCommands.Add("ALTER TABLE belvenexconstructs ADD SuccessCount int NULL");
                        myCommands.Add("ALTER TABLE belvenexconstructs ADD FailureCount int NULL");
                        myCommands.Add("ALTER TABLE snapshots ADD Successes int NULL");
                        myCommands.Add("ALTER TABLE snapshots ADD Failures int NULL");
                        myCommands.Add("ALTER TABLE snapshots ADD RecycleBin smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD DeleteRevisionPermission smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD RestoreRevisionPermission smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD UpdateRevisionPermission smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD DeleteRecycleBinPermission smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD RestoreRecycleBinPermission smallint NULL");
                        // Columns added to itempermissions and systempermissions here end in
                        // Permission, the same suffix the 11.1.0 data method looks for on the
                        // construct properties it sets.
                        myCommands.Add("ALTER TABLE systempermissions ADD ViewRevisionManagementPermission smallint NULL");
                        myCommands.Add("ALTER TABLE systempermissions ADD EditRevisionManagementPermission smallint NULL");
                        myCommands.Add("ALTER TABLE systempermissions ADD ViewRecycleBinPermission smallint NULL");
                        break;

                    case DataStoreType.MicrosoftSQLServer:
                        myConnection = new SqlConnection(myConnectionString);
                        myCommand = new SqlCommand();
                        Dictionary<string, string> myDatabaseCreationCommands2 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();

                        myCommands.Add("ALTER TABLE serverproperties ADD InstancesTrimTimeFrame int NULL");
                        myCommands.Add("ALTER TABLE serverproperties ADD InstancesTrimCount int NULL");
                        myCommands.Add("ALTER TABLE serverproperties ADD TaskStepsTrimTimeFrame int NULL");
                        myCommands.Add("ALTER TABLE serverproperties ADD TaskStepsTrimCount int NULL");
                        myCommands.Add("ALTER TABLE belvenexconstructs ADD SuccessCount int NULL");
                        myCommands.Add("ALTER TABLE belvenexconstructs ADD FailureCount int NULL");
                        myCommands.Add("ALTER TABLE snapshots ADD Successes int NULL");
                        myCommands.Add("ALTER TABLE snapshots ADD Failures int NULL");
                        myCommands.Add("ALTER TABLE snapshots ADD RecycleBin smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD DeleteRevisionPermission smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD RestoreRevisionPermission smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD UpdateRevisionPermission smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD DeleteRecycleBinPermission smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD RestoreRecycleBinPermission smallint NULL");
                        myCommands.Add("ALTER TABLE systempermissions ADD ViewRevisionManagementPermission smallint NULL");
                        myCommands.Add("ALTER TABLE systempermissions ADD EditRevisionManagementPermission smallint NULL");
                        myCommands.Add("ALTER TABLE systempermissions ADD ViewRecycleBinPermission smallint NULL");
                        break;

                    case DataStoreType.MySQL:
                        myConnection = new MySqlConnection(myConnectionString);
                        myCommand = new MySqlCommand();
                        Dictionary<string, string> myDatabaseCreationCommands3 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();

                        myCommands.Add("ALTER TABLE serverproperties ADD InstancesTrimTimeFrame int NULL");
                        myCommands.Add("ALTER TABLE serverproperties ADD InstancesTrimCount int NULL");
                        myCommands.Add("ALTER TABLE serverproperties ADD TaskStepsTrimTimeFrame int NULL");
                        myCommands.Add("ALTER TABLE serverproperties ADD TaskStepsTrimCount int NULL");
                        myCommands.Add("ALTER TABLE belvenexconstructs ADD SuccessCount int NULL");
                        myCommands.Add("ALTER TABLE belvenexconstructs ADD FailureCount int NULL");
                        myCommands.Add("ALTER TABLE snapshots ADD Successes int NULL");
                        myCommands.Add("ALTER TABLE snapshots ADD Failures int NULL");
                        myCommands.Add("ALTER TABLE snapshots ADD RecycleBin smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD DeleteRevisionPermission smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD RestoreRevisionPermission smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD UpdateRevisionPermission smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD DeleteRecycleBinPermission smallint NULL");
                        myCommands.Add("ALTER TABLE itempermissions ADD RestoreRecycleBinPermission smallint NULL");
                        myCommands.Add("ALTER TABLE systempermissions ADD ViewRevisionManagementPermission smallint NULL");
                        myCommands.Add("ALTER TABLE systempermissions ADD EditRevisionManagementPermission smallint NULL");
                        myCommands.Add("ALTER TABLE systempermissions ADD ViewRecycleBinPermission smallint NULL");
                        break;

                    case DataStoreType.Oracle:
                        myConnection = new OracleConnection(myConnectionString);
                        myCommand = new OracleCommand();
                        Dictionary<string, string> myDatabaseCreationCommands4 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_Oracle();

                        // Oracle folds unquoted names to upper case, so the table and column names
                        // are quoted to keep them lower and mixed case; they must match exactly
                        // the case used when these tables were created.
                        myCommands.Add("ALTER TABLE \"serverproperties\" ADD \"InstancesTrimTimeFrame\" int NULL");
                        myCommands.Add("ALTER TABLE \"serverproperties\" ADD \"InstancesTrimCount\" int NULL");
                        myCommands.Add("ALTER TABLE \"serverproperties\" ADD \"TaskStepsTrimTimeFrame\" int NULL");
                        myCommands.Add("ALTER TABLE \"serverproperties\" ADD \"TaskStepsTrimCount\" int NULL");
                        myCommands.Add("ALTER TABLE \"belvenexconstructs\" ADD \"SuccessCount\" int NULL");
                        myCommands.Add("ALTER TABLE \"belvenexconstructs\" ADD \"FailureCount\" int NULL");
                        // These Oracle statements leave out NULL; Oracle columns are nullable
                        // unless declared NOT NULL, so the result matches the other dialects.
                        myCommands.Add("ALTER TABLE \"snapshots\" ADD \"Successes\" INT");
                        myCommands.Add("ALTER TABLE \"snapshots\" ADD \"Failures\" INT");
                        myCommands.Add("ALTER TABLE \"snapshots\" ADD \"RecycleBin\" SMALLINT");
                        myCommands.Add("ALTER TABLE \"itempermissions\" ADD \"DeleteRevisionPermission\" SMALLINT");
                        myCommands.Add("ALTER TABLE \"itempermissions\" ADD \"RestoreRevisionPermission\" SMALLINT");
                        myCommands.Add("ALTER TABLE \"itempermissions\" ADD \"UpdateRevisionPermission\" SMALLINT");
                        myCommands.Add("ALTER TABLE \"itempermissions\" ADD \"DeleteRecycleBinPermission\" SMALLINT");
                        myCommands.Add("ALTER TABLE \"itempermissions\" ADD \"RestoreRecycleBinPermission\" SMALLINT");
                        // The full names ViewRevisionManagementPermission and
                        // EditRevisionManagementPermission are 32 characters, above the
                        // 30-character identifier limit of older Oracle releases, so under Oracle
                        // these two columns exist only under the shortened spelling and any SQL
                        // naming them must use it.
                        myCommands.Add("ALTER TABLE \"systempermissions\" ADD \"ViewRevisionManagementPermis\" SMALLINT");
                        myCommands.Add("ALTER TABLE \"systempermissions\" ADD \"EditRevisionManagementPermis\" SMALLINT");
                        myCommands.Add("ALTER TABLE \"systempermissions\" ADD \"ViewRecycleBinPermission\" SMALLINT");
                        break;
                }

                // The outer try covers opening the connection and the whole loop; its finally
                // closes the connection whether the loop completes or an exception leaves it.
                try
                {
                    // One connection is opened for the whole list and the single command object is
                    // bound to it once, so each statement runs on the same session.
                    myConnection.Open();
                    myCommand.Connection = myConnection;

                    // Statements run in list order with no transaction, so each one that succeeds
                    // stays applied even if a later one fails.
                    foreach (string myCommandText in myCommands)
                    {
                        // A failing statement is swallowed and the loop moves on; for example, on
                        // a rerun after a partial upgrade the ALTER for a column that already
                        // exists throws and is skipped, so the method can be repeated. Such
                        // failures leave no entry in the event log.
                        try
                        {
                            // The same command object is reused, so only its text changes between
                            // statements.
                            myCommand.CommandText = myCommandText;
                            myCommand.ExecuteNonQuery();
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures outside the per-statement handler, such as the connection failing
                    // to open, go back to the caller after the finally block runs, and the
                    // finished entry below is not written.
                    throw ex;
                }
                finally
                {
                    // The connection is closed only once it reached the Open state, so when Open
                    // itself failed there is nothing to close.
                    if (myConnection != null)
                        if (myConnection.State == ConnectionState.Open)
                            myConnection.Close();
                }

                // Reached only when no exception escaped the block above, so this entry records
                // that the statement list was attempted, not that every statement succeeded.
                sMessageBoxText = string.Format("{0} schema changes finished", Version);
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sMessageBoxText, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Adds four indexes, one on instances(InstanceID) and three on executionevents over
        /// StartDateTime and ConstructID. Each index has a fixed name, so on a rerun CREATE INDEX
        /// fails with a name already in use and the per-statement handler skips it.
        /// </summary>
        private void ApplyPreloadingSchemaChanges_11_0_5(string SchemaVersion, DataStoreType theDataStoreType)
        {
            string Version = "11.0.5";
            Version myCurrentSchemaVersion = new Version(SchemaVersion);
            Version mySchemaVersionToTest = new Version(Version);

            // A stored 11.0.2 still compares lower than 11.0.5 and runs this method even though
            // the 11.0.2 step was skipped; 11.0.5 or anything later skips it.
            if (myCurrentSchemaVersion.CompareTo(mySchemaVersionToTest) < 0)
            {
                string sMessageBoxText = string.Empty;
                sMessageBoxText = string.Format("{0} schema changes started", Version);
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sMessageBoxText, EventLogEntryType.Information);

                // The connection and command are built per method and closed before it returns, so
                // nothing from the previous step is shared with this one.
                string myConnectionString = m_ExecutionServerProperties.ConnectionString;
                DbConnection myConnection = null;
                DbCommand myCommand = null;
                List<string> myCommands = new List<string>();

                switch (theDataStoreType)
                {
                    case DataStoreType.MicrosoftAccess:
                        myConnection = new OleDbConnection(myConnectionString);
                        myCommand = new OleDbCommand();
                        Dictionary<string, string> myDatabaseCreationCommands1 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();

                        // The index named idx_index is the only one here on the instances table;
                        // it uses the name as it stands.
                        myCommands.Add("create index idx_index on instances(InstanceID)");
                        // Column order matters in a composite index: this one serves lookups that
                        // filter or sort on StartDateTime, alone or together with ConstructID, but
                        // not lookups on ConstructID alone, which idx3 covers.
                        myCommands.Add("create index idx1_executionevents on executionevents(StartDateTime ASC, ConstructID)");
                        myCommands.Add("create index idx2_executionevents on executionevents(StartDateTime ASC)");
                        myCommands.Add("create index idx3_executionevents on executionevents(ConstructID)");
                        break;

                    case DataStoreType.MicrosoftSQLServer:
                        myConnection = new SqlConnection(myConnectionString);
                        myCommand = new SqlCommand();
                        Dictionary<string, string> myDatabaseCreationCommands2 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();

                        myCommands.Add("create index idx_index on instances(InstanceID)");
                        myCommands.Add("create index idx1_executionevents on executionevents(StartDateTime ASC, ConstructID)");
                        myCommands.Add("create index idx2_executionevents on executionevents(StartDateTime ASC)");
                        myCommands.Add("create index idx3_executionevents on executionevents(ConstructID)");
                        break;

                    case DataStoreType.MySQL:
                        myConnection = new MySqlConnection(myConnectionString);
                        myCommand = new MySqlCommand();
                        Dictionary<string, string> myDatabaseCreationCommands3 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();

                        myCommands.Add("create index idx_index on instances(InstanceID)");
                        myCommands.Add("create index idx1_executionevents on executionevents(StartDateTime ASC, ConstructID)");
                        myCommands.Add("create index idx2_executionevents on executionevents(StartDateTime ASC)");
                        myCommands.Add("create index idx3_executionevents on executionevents(ConstructID)");
                        break;

                    case DataStoreType.Oracle:
                        myConnection = new OracleConnection(myConnectionString);
                        myCommand = new OracleCommand();
                        Dictionary<string, string> myDatabaseCreationCommands4 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_Oracle();

                        // In Oracle an index name has to be unique across the whole schema, not
                        // just its table, so the quoted names must not collide with any other
                        // index or object there.
                        myCommands.Add("create index \"idx_index\" on \"instances\"(\"InstanceID\")");
                        myCommands.Add("create index \"idx1_executionevents\" on \"executionevents\"(\"StartDateTime\" ASC, \"ConstructID\")");
                        myCommands.Add("create index \"idx2_executionevents\" on \"executionevents\"(\"StartDateTime\" ASC)");
                        myCommands.Add("create index \"idx3_executionevents\" on \"executionevents\"(\"ConstructID\")");
                        break;
                }

                try
                {
                    // The connection has to be open before the first CREATE INDEX runs.
                    myConnection.Open();
                    myCommand.Connection = myConnection;

                    foreach (string myCommandText in myCommands)
                    {
                        try
                        {
                            myCommand.CommandText = myCommandText;
                            // Building an index reads every existing row of the table, so on large
                            // instances or executionevents tables this call can run long before
                            // the loop moves on.
                            myCommand.ExecuteNonQuery();
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // As in the other schema steps, an exception that escapes here means the
                    // finished entry is not logged for 11.0.5.
                    throw ex;
                }
                finally
                {
                    if (myConnection != null)
                        if (myConnection.State == ConnectionState.Open)
                            myConnection.Close();
                }

                sMessageBoxText = string.Format("{0} schema changes finished", Version);
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sMessageBoxText, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Adds one nullable int column, AuthenticationAlgorithm, to snmpcredentials; rows that
        /// exist before the upgrade hold NULL in it.
        /// </summary>
        private void ApplyPreloadingSchemaChanges_11_0_6(string SchemaVersion, DataStoreType theDataStoreType)
        {
            string Version = "11.0.6";
            Version myCurrentSchemaVersion = new Version(SchemaVersion);
            Version mySchemaVersionToTest = new Version(Version);

            // A stored 11.0.5 gives -1 against 11.0.6 and runs this step; 11.0.6 itself gives 0
            // and skips it.
            if (myCurrentSchemaVersion.CompareTo(mySchemaVersionToTest) < 0)
            {
                string sMessageBoxText = string.Empty;
                sMessageBoxText = string.Format("{0} schema changes started", Version);
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sMessageBoxText, EventLogEntryType.Information);

                string myConnectionString = m_ExecutionServerProperties.ConnectionString;
                DbConnection myConnection = null;
                DbCommand myCommand = null;
                List<string> myCommands = new List<string>();

                switch (theDataStoreType)
                {
                    case DataStoreType.MicrosoftAccess:
                        myConnection = new OleDbConnection(myConnectionString);
                        myCommand = new OleDbCommand();
                        Dictionary<string, string> myDatabaseCreationCommands1 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();
                        // The list has one statement, so the per-statement handler decides the
                        // whole outcome: if the column already exists the failure is swallowed and
                        // the method still logs finished.
                        myCommands.Add("ALTER TABLE snmpcredentials ADD AuthenticationAlgorithm int NULL");
                        break;

                    case DataStoreType.MicrosoftSQLServer:
                        myConnection = new SqlConnection(myConnectionString);
                        myCommand = new SqlCommand();
                        Dictionary<string, string> myDatabaseCreationCommands2 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();
                        myCommands.Add("ALTER TABLE snmpcredentials ADD AuthenticationAlgorithm int NULL");
                        break;

                    case DataStoreType.MySQL:
                        myConnection = new MySqlConnection(myConnectionString);
                        myCommand = new MySqlCommand();
                        Dictionary<string, string> myDatabaseCreationCommands3 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();
                        myCommands.Add("ALTER TABLE snmpcredentials ADD AuthenticationAlgorithm int NULL");
                        break;

                    case DataStoreType.Oracle:
                        myConnection = new OracleConnection(myConnectionString);
                        myCommand = new OracleCommand();
                        Dictionary<string, string> myDatabaseCreationCommands4 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_Oracle();
                        // Oracle needs the quoted lower and mixed case names to match the existing
                        // snmpcredentials table.
                        myCommands.Add("ALTER TABLE \"snmpcredentials\" ADD \"AuthenticationAlgorithm\" int NULL");
                        break;
                }

                try
                {
                    myConnection.Open();
                    myCommand.Connection = myConnection;

                    foreach (string myCommandText in myCommands)
                    {
                        try
                        {
                            myCommand.CommandText = myCommandText;
                            myCommand.ExecuteNonQuery();
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only errors from opening or binding the connection reach the caller, since
                    // the single ALTER is wrapped by its own handler.
                    throw ex;
                }
                finally
                {
                    if (myConnection != null)
                        if (myConnection.State == ConnectionState.Open)
                            myConnection.Close();
                }

                sMessageBoxText = string.Format("{0} schema changes finished", Version);
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sMessageBoxText, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Adds a nullable LockedBy text column of up to 38 characters to snapshots. It shares the
        /// 11.1.0 threshold with the data method below, so for a given SchemaVersion both run or
        /// neither does.
        /// </summary>
        private void ApplyPreloadingSchemaChanges_11_1_0(string SchemaVersion, DataStoreType theDataStoreType)
        {
            string Version = "11.1.0";
            Version myCurrentSchemaVersion = new Version(SchemaVersion);
            Version mySchemaVersionToTest = new Version(Version);

            // Anything below 11.1.0, such as 11.0.6 or 11.0.99, runs this step; 11.1.0, 11.1.5 or
            // 11.1.20 skip it.
            if (myCurrentSchemaVersion.CompareTo(mySchemaVersionToTest) < 0)
            {
                string sMessageBoxText = string.Empty;
                sMessageBoxText = string.Format("{0} schema changes started", Version);
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sMessageBoxText, EventLogEntryType.Information);

                string myConnectionString = m_ExecutionServerProperties.ConnectionString;
                DbConnection myConnection = null;
                DbCommand myCommand = null;
                List<string> myCommands = new List<string>();

                switch (theDataStoreType)
                {
                    case DataStoreType.MicrosoftAccess:
                        myConnection = new OleDbConnection(myConnectionString);
                        myCommand = new OleDbCommand();
                        Dictionary<string, string> myDatabaseCreationCommands1 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();
                        // nvarchar holds Unicode text in SQL Server; MySQL accepts it as a synonym
                        // for national varchar, so the same text serves both.
                        myCommands.Add("ALTER TABLE snapshots ADD LockedBy nvarchar(38) NULL");
                        break;

                    case DataStoreType.MicrosoftSQLServer:
                        myConnection = new SqlConnection(myConnectionString);
                        myCommand = new SqlCommand();
                        Dictionary<string, string> myDatabaseCreationCommands2 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();
                        myCommands.Add("ALTER TABLE snapshots ADD LockedBy nvarchar(38) NULL");
                        break;

                    case DataStoreType.MySQL:
                        myConnection = new MySqlConnection(myConnectionString);
                        myCommand = new MySqlCommand();
                        Dictionary<string, string> myDatabaseCreationCommands3 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();
                        myCommands.Add("ALTER TABLE snapshots ADD LockedBy nvarchar(38) NULL");
                        break;

                    case DataStoreType.Oracle:
                        myConnection = new OracleConnection(myConnectionString);
                        myCommand = new OracleCommand();
                        Dictionary<string, string> myDatabaseCreationCommands4 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_Oracle();
                        // Oracle has no nvarchar type; nvarchar2 is its national character varying
                        // type, with the length again given as 38.
                        myCommands.Add("ALTER TABLE \"snapshots\" ADD \"LockedBy\" nvarchar2(38) NULL");
                        break;
                }

                try
                {
                    myConnection.Open();
                    myCommand.Connection = myConnection;

                    foreach (string myCommandText in myCommands)
                    {
                        try
                        {
                            myCommand.CommandText = myCommandText;
                            // If LockedBy already exists, this throws and the handler skips it,
                            // leaving the existing column's type unchanged.
                            myCommand.ExecuteNonQuery();
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (myConnection != null)
                        if (myConnection.State == ConnectionState.Open)
                            myConnection.Close();
                }

                sMessageBoxText = string.Format("{0} schema changes finished", Version);
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sMessageBoxText, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Grants every permission flag to the first user group whose Notes start with a fixed
        /// text, both its item permissions and its system permissions. It works through
        /// m_DataManager on construct objects rather than SQL, and theDataStoreType is not
        /// consulted.
        /// </summary>
        private void ApplyPostloadingSchemaChanges_11_1_0(string SchemaVersion, DataStoreType theDataStoreType)
        {
            string Version = "11.1.0";
            Version myCurrentSchemaVersion = new Version(SchemaVersion);
            Version mySchemaVersionToTest = new Version(Version);

            // Gated on the same 11.1.0 threshold as the schema step of that version, so a
            // SchemaVersion of 11.0.6 runs both and 11.1.0 runs neither.
            if (myCurrentSchemaVersion.CompareTo(mySchemaVersionToTest) < 0)
            {
                string sMessageBoxText = string.Empty;
                // The word data in these entries tells this step apart in the log from the 11.1.0
                // schema step, which logs the same version number.
                sMessageBoxText = string.Format("{0} data changes started", Version);
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sMessageBoxText, EventLogEntryType.Information);

                // The parent ID string is passed to GetConstructsByParentID unchanged; only
                // constructs it returns under that parent are searched.
                ConstructCollection myUserGroups = m_DataManager.GetConstructsByParentID(ConstructType.UserGroupsList, "{E6B6C664-3B87-43a1-AD19-4B60191B8F3C}");
                // A null or empty collection skips the grants but the finished entry is still
                // written, so the log alone does not show whether a group was updated.
                if (myUserGroups != null && myUserGroups.Count > 0)
                {
                    for (int i = 0; i < myUserGroups.Count; i++)
                    {
                        // Each element is cast to UserGroupConstruct; an element of another type
                        // throws InvalidCastException, which ends the method before the finished
                        // entry.
                        UserGroupConstruct construct = (UserGroupConstruct)myUserGroups[i];
                        // String.StartsWith with one argument is case-sensitive and
                        // culture-sensitive; notes that begin with this exact text match even if
                        // more text follows, while a change in case or wording makes the group go
                        // unmatched.
                        if (construct.Notes.StartsWith("Default user group that has all permissions granted"))
                        {
                            // All item permission records belonging to the matched group are
                            // fetched so each can be updated in turn.
                            List<ItemPermissionsConstruct> myItemPermissions = m_DataManager.GetAllItemPermissionsByGroup(construct.ID);
                            foreach (ItemPermissionsConstruct permissions in myItemPermissions)
                            {
                                // Reflection sets to true every public property whose name ends in
                                // Permission, so a flag added later to the permissions class with
                                // that suffix is granted without changing this code, while names
                                // ending in Permissions or anything else are left alone. Each
                                // matching property must have a setter that accepts a bool, or
                                // SetValue throws.
                                Type myType = permissions.GetType();
                                PropertyInfo[] properties = myType.GetProperties();
                                foreach (PropertyInfo property in properties)
                                    if (property.Name.EndsWith("Permission"))
                                        property.SetValue(permissions, true, null);

                                // Each item permission record is written back on its own once its
                                // flags are set; the second argument is the same fixed string used
                                // for the system permission update below.
                                m_DataManager.UpdateRecord(permissions, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
                            }

                            // A group may have no system permission record yet; in that case one
                            // is created so the grant below has a record to write to.
                            SystemPermissionsConstruct mySystemPermission = m_DataManager.GetSystemPermissionsForGroup(construct.ID);
                            if (mySystemPermission == null)
                            {
                                mySystemPermission = new SystemPermissionsConstruct();
                                // GroupID is set before CreateRecord so the new record is tied to
                                // this group; its permission flags are set only afterwards and
                                // written by the UpdateRecord below.
                                mySystemPermission.GroupID = construct.ID;
                                m_DataManager.CreateRecord(mySystemPermission);
                            }

                            // The same suffix rule as for item permissions: every public property
                            // of the system permission object ending in Permission is set to true.
                            Type myType2 = mySystemPermission.GetType();
                            PropertyInfo[] properties2 = myType2.GetProperties();
                            foreach (PropertyInfo property in properties2)
                                if (property.Name.EndsWith("Permission"))
                                    property.SetValue(mySystemPermission, true, null);

                            // This update writes the granted flags both for an existing record and
                            // for one just created above.
                            m_DataManager.UpdateRecord(mySystemPermission, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");

                            // Stops after the first matching group, so if several groups have
                            // notes starting with this text only the first in collection order is
                            // granted the permissions.
                            break;
                        }
                    }
                }

                // Written whenever the version check passed and nothing threw, whether or not a
                // matching group was found.
                sMessageBoxText = string.Format("{0} data changes finished", Version);
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sMessageBoxText, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Adds retry settings to two tables: RetryOnFailure, RetryCount and RetryDelay on
        /// workflowpropertiesconstructs, and OnBeforeErrorAction, BeforeRetryCount,
        /// BeforeRetryDelay and ErrorOnUnhandledFailure on workflowitempropertiesconstructs, all
        /// nullable.
        /// </summary>
        private void ApplyPreloadingSchemaChanges_11_1_20(string SchemaVersion, DataStoreType theDataStoreType)
        {
            // The third part is compared as a number, not as text: a stored 11.1.3 gives -1
            // against 11.1.20 and runs this step, although as strings 11.1.3 would sort after
            // 11.1.20.
            string Version = "11.1.20";
            Version myCurrentSchemaVersion = new Version(SchemaVersion);
            Version mySchemaVersionToTest = new Version(Version);

            if (myCurrentSchemaVersion.CompareTo(mySchemaVersionToTest) < 0)
            {
                string sMessageBoxText = string.Empty;
                sMessageBoxText = string.Format("{0} schema changes started", Version);
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sMessageBoxText, EventLogEntryType.Information);

                string myConnectionString = m_ExecutionServerProperties.ConnectionString;
                DbConnection myConnection = null;
                DbCommand myCommand = null;
                List<string> myCommands = new List<string>();

                switch (theDataStoreType)
                {
                    case DataStoreType.MicrosoftAccess:
                        myConnection = new OleDbConnection(myConnectionString);
                        myCommand = new OleDbCommand();
                        Dictionary<string, string> myDatabaseCreationCommands1 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();

                        // The first three statements alter the workflow properties table and the
                        // last four the workflow item properties table; within each dialect the
                        // two groups are independent of each other.
                        myCommands.Add("ALTER TABLE workflowpropertiesconstructs ADD RetryOnFailure smallint NULL");
                        myCommands.Add("ALTER TABLE workflowpropertiesconstructs ADD RetryCount int NULL");
                        myCommands.Add("ALTER TABLE workflowpropertiesconstructs ADD RetryDelay int NULL");
                        myCommands.Add("ALTER TABLE workflowitempropertiesconstructs ADD OnBeforeErrorAction int NULL");
                        myCommands.Add("ALTER TABLE workflowitempropertiesconstructs ADD BeforeRetryCount int NULL");
                        myCommands.Add("ALTER TABLE workflowitempropertiesconstructs ADD BeforeRetryDelay int NULL");
                        myCommands.Add("ALTER TABLE workflowitempropertiesconstructs ADD ErrorOnUnhandledFailure smallint NULL");
                        break;
                    case DataStoreType.MicrosoftSQLServer:
                        myConnection = new SqlConnection(myConnectionString);
                        myCommand = new SqlCommand();
                        Dictionary<string, string> myDatabaseCreationCommands2 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();

                        myCommands.Add("ALTER TABLE workflowpropertiesconstructs ADD RetryOnFailure smallint NULL");
                        myCommands.Add("ALTER TABLE workflowpropertiesconstructs ADD RetryCount int NULL");
                        myCommands.Add("ALTER TABLE workflowpropertiesconstructs ADD RetryDelay int NULL");
                        myCommands.Add("ALTER TABLE workflowitempropertiesconstructs ADD OnBeforeErrorAction int NULL");
                        myCommands.Add("ALTER TABLE workflowitempropertiesconstructs ADD BeforeRetryCount int NULL");
                        myCommands.Add("ALTER TABLE workflowitempropertiesconstructs ADD BeforeRetryDelay int NULL");
                        myCommands.Add("ALTER TABLE workflowitempropertiesconstructs ADD ErrorOnUnhandledFailure smallint NULL");
                        break;
                    case DataStoreType.MySQL:
                        myConnection = new MySqlConnection(myConnectionString);
                        myCommand = new MySqlCommand();
                        Dictionary<string, string> myDatabaseCreationCommands3 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();

                        myCommands.Add("ALTER TABLE workflowpropertiesconstructs ADD RetryOnFailure smallint NULL");
                        myCommands.Add("ALTER TABLE workflowpropertiesconstructs ADD RetryCount int NULL");
                        myCommands.Add("ALTER TABLE workflowpropertiesconstructs ADD RetryDelay int NULL");
                        myCommands.Add("ALTER TABLE workflowitempropertiesconstructs ADD OnBeforeErrorAction int NULL");
                        myCommands.Add("ALTER TABLE workflowitempropertiesconstructs ADD BeforeRetryCount int NULL");
                        myCommands.Add("ALTER TABLE workflowitempropertiesconstructs ADD BeforeRetryDelay int NULL");
                        myCommands.Add("ALTER TABLE workflowitempropertiesconstructs ADD ErrorOnUnhandledFailure smallint NULL");
                        break;
                    case DataStoreType.Oracle:
                        myConnection = new OracleConnection(myConnectionString);
                        myCommand = new OracleCommand();
                        Dictionary<string, string> myDatabaseCreationCommands4 = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_Oracle();

                        myCommands.Add("ALTER TABLE \"workflowpropertiesconstructs\" ADD \"RetryOnFailure\" smallint NULL");
                        myCommands.Add("ALTER TABLE \"workflowpropertiesconstructs\" ADD \"RetryCount\" int NULL");
                        myCommands.Add("ALTER TABLE \"workflowpropertiesconstructs\" ADD \"RetryDelay\" int NULL");
                        // Under Oracle the item properties table is named
                        // workflowitempropsconstructs, because the full name is 32 characters and
                        // exceeds the 30-character limit of older Oracle releases; any SQL naming
                        // this table under Oracle must use the shortened spelling.
                        myCommands.Add("ALTER TABLE \"workflowitempropsconstructs\" ADD \"OnBeforeErrorAction\" int NULL");
                        myCommands.Add("ALTER TABLE \"workflowitempropsconstructs\" ADD \"BeforeRetryCount\" int NULL");
                        myCommands.Add("ALTER TABLE \"workflowitempropsconstructs\" ADD \"BeforeRetryDelay\" int NULL");
                        myCommands.Add("ALTER TABLE \"workflowitempropsconstructs\" ADD \"ErrorOnUnhandledFailure\" smallint NULL");
                        break;
                }

                try
                {
                    // Opening the connection is the first step that can fail for reasons other
                    // than a single statement, and such a failure leaves all seven columns
                    // unadded.
                    myConnection.Open();
                    myCommand.Connection = myConnection;

                    foreach (string myCommandText in myCommands)
                    {
                        try
                        {
                            myCommand.CommandText = myCommandText;
                            // Because each ALTER runs separately and failures are skipped, a rerun
                            // after an interrupted upgrade adds only the columns still missing.
                            myCommand.ExecuteNonQuery();
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions that reach here go back to the caller, and the finished entry for
                    // 11.1.20 is not written.
                    throw ex;
                }
                finally
                {
                    if (myConnection != null)
                        if (myConnection.State == ConnectionState.Open)
                            myConnection.Close();
                }

                // Logged after the connection is closed, as in the other schema steps.
                sMessageBoxText = string.Format("{0} schema changes finished", Version);
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sMessageBoxText, EventLogEntryType.Information);
            }
        }

    }

}
