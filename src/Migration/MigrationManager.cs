/*
 * Administers a relational store for the schema whose table creation commands DatabaseManager
 * supplies. Each public method opens its own connection through DatabaseManager.CreateConnection.
 * A table counts as present when a query that returns no rows runs against it without a
 * DbException. CreateDatabaseTables and ClearDatabaseTables run a statement for each table.
 * QueryDoTablesExist and TestDataStoreConnection catch failures and report them through their
 * results. Migration first creates the destination's missing tables, then reads each source table
 * row by row into parameterized inserts on a second open connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Text;

using BelveNex.Constructs.v11;
using BelveNex.Utilities.Database;
using BelveNex.Utilities.v11;

namespace BelveNex.BPAServer.Migration.v11
{
    /// <summary>
    /// Administers a data store for the management console: tests the connection, creates, finds
    /// and clears the tables of DatabaseManager's schema, and copies them from one store to another.
    /// </summary>
    public class MigrationManager
    {
        #region Public Methods
        /// <summary>
        /// Creates each table of the schema that the store does not have yet.
        /// </summary>
        public static void CreateDatabaseTables(DataStoreType StoreType, string ConnectionString)
        {
            // Oracle gets its own creation commands, and every other store type uses the SQL set,
            // which is rewritten just before it runs when the store is MySQL. Keys are table names
            // and values are the creation statements.
            Dictionary<string, string> Commands = StoreType == DataStoreType.Oracle
                ? DatabaseManager.GetTableCreationCommands_Oracle()
                : DatabaseManager.GetTableCreationCommands_SQL();

            using (DbConnection theConnection = DatabaseManager.CreateConnection(StoreType, ConnectionString))
            {
                theConnection.Open();
                foreach (KeyValuePair<string, string> table in Commands)
                {
                    // A table that already exists is left as it is, so its columns are never
                    // compared with the schema, and a second call creates nothing.
                    if (!DoesTableExist(StoreType, theConnection, table.Key))
                        Execute(theConnection, StoreType == DataStoreType.MySQL ? DatabaseManager.ConvertToMYSQLSyntax(table.Value) : table.Value);
                }
            }
        }

        /// <summary>
        /// Deletes every row of every table of the schema that the store has.
        /// </summary>
        public static void ClearDatabaseTables(DataStoreType StoreType, string ConnectionString)
        {
            using (DbConnection theConnection = DatabaseManager.CreateConnection(StoreType, ConnectionString))
            {
                theConnection.Open();
                foreach (string table in DatabaseManager.GetTableCreationCommands_SQL().Keys)
                {
                    // Tables the store lacks are skipped instead of making the DELETE fail.
                    if (DoesTableExist(StoreType, theConnection, table))
                        Execute(theConnection, DatabaseManager.ConvertSyntax(StoreType, "DELETE FROM \"" + table + "\""));
                }
            }
        }

        /// <summary>
        /// Tells whether the store could be opened and, if so, whether it has every table of the schema.
        /// </summary>
        public static void QueryDoTablesExist(DataStoreType StoreType, string ConnectionString, ref bool CouldConnectToDatastore, ref bool DoTablesExist)
        {
            // Both flags are reset first, so the swallowed exception leaves them showing how far
            // the check got: false and false when opening failed, true and false when a later step
            // threw.
            CouldConnectToDatastore = false;
            DoTablesExist = false;
            try
            {
                using (DbConnection theConnection = DatabaseManager.CreateConnection(StoreType, ConnectionString))
                {
                    theConnection.Open();
                    CouldConnectToDatastore = true;

                    // Starts true and is ANDed per table, and after the first missing table the &&
                    // short-circuit skips the remaining probes. With tables A, B and C where B is
                    // missing, C is never probed.
                    DoTablesExist = true;
                    foreach (string table in DatabaseManager.GetTableCreationCommands_SQL().Keys)
                        DoTablesExist = DoTablesExist && DoesTableExist(StoreType, theConnection, table);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True when the store can be opened. With LogFailure, a failure is written to the event log.
        /// </summary>
        public static bool TestDataStoreConnection(DataStoreType StoreType, string ConnectionString, bool LogFailure)
        {
            try
            {
                using (DbConnection theConnection = DatabaseManager.CreateConnection(StoreType, ConnectionString))
                {
                    theConnection.Open();
                }
                return true;
            }
            catch (Exception ex)
            {
                // When LogFailure is false the failure goes unrecorded, and only the false return
                // reports it.
                if (LogFailure)
                    StringManager.GuardedWriteToEventLog(ExceptionManager.DEFAULT_EVENT_LOG_SOURCE, string.Format("The {0} data store could not be opened: {1}", StoreType, ex.Message), EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// Copies every row of every table of the schema from the source store into the destination
        /// store, creating the destination's missing tables first. The destination is expected to be
        /// empty (the caller clears it).
        /// </summary>
        public void MigrateFromSourceDatastore11ToDestinationDatastore11(DataStoreType SourceStoreType, string SourceConnectionString, DataStoreType DestinationStoreType, string DestinationConnectionString)
        {
            // Runs on its own connection and finishes before the copy connections open, so every
            // schema table exists in the destination before the first insert.
            CreateDatabaseTables(DestinationStoreType, DestinationConnectionString);

            using (DbConnection theSource = DatabaseManager.CreateConnection(SourceStoreType, SourceConnectionString))
            using (DbConnection theDestination = DatabaseManager.CreateConnection(DestinationStoreType, DestinationConnectionString))
            {
                theSource.Open();
                theDestination.Open();

                foreach (string table in DatabaseManager.GetTableCreationCommands_SQL().Keys)
                {
                    // Source tables that are missing are skipped, so a source that lacks part of
                    // the schema still has the rest copied.
                    if (!DoesTableExist(SourceStoreType, theSource, table))
                        continue;

                    using (DbCommand theSelect = DatabaseManager.CreateCommand(theSource, SourceStoreType, "SELECT * FROM \"" + table + "\""))
                    {
                        // The reader stays open on the source connection while the inserts run,
                        // which is why the inserts go through a separate destination connection.
                        using (DbDataReader theReader = theSelect.ExecuteReader())
                        {
                            while (theReader.Read())
                            {
                                StringBuilder columns = new StringBuilder();
                                StringBuilder parameters = new StringBuilder();
                                object[] values = new object[theReader.FieldCount];
                                theReader.GetValues(values);
                                // Each row builds its own INSERT, with column names quoted as the
                                // reader reports them and parameters named by position. A row with
                                // columns A, B and C gives ("A", "B", "C") VALUES (@p0, @p1, @p2),
                                // and values is passed in that same order.
                                for (int i = 0; i < values.Length; i++)
                                {
                                    columns.Append(i == 0 ? "" : ", ").Append('"').Append(theReader.GetName(i)).Append('"');
                                    parameters.Append(i == 0 ? "" : ", ").Append("@p").Append(i);
                                }

                                using (DbCommand theInsert = DatabaseManager.CreateCommand(theDestination, DestinationStoreType, string.Format("INSERT INTO \"{0}\" ({1}) VALUES ({2})", table, columns, parameters), values))
                                {
                                    theInsert.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Private Methods
        private static bool DoesTableExist(DataStoreType StoreType, DbConnection theConnection, string Table)
        {
            try
            {
                // WHERE 1 = 0 keeps the probe from returning rows. Any DbException counts as the
                // table being absent, and other exception types propagate to the caller.
                Execute(theConnection, DatabaseManager.ConvertSyntax(StoreType, "SELECT COUNT(*) FROM \"" + Table + "\" WHERE 1 = 0"));
                return true;
            }
            catch (DbException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs a statement that returns no rows on a connection the caller owns and has already
        /// opened.
        /// </summary>
        private static void Execute(DbConnection theConnection, string SQL)
        {
            using (DbCommand theCommand = theConnection.CreateCommand())
            {
                theCommand.CommandText = SQL;
                theCommand.ExecuteNonQuery();
            }
        }
        #endregion
    }
}
