/*
 * Brings an older database schema up to date before data is loaded, with one method per target
 * schema version. Each method parses the stored SchemaVersion and acts only when it is older than
 * the method's own version. When it acts, it writes a start entry to the event log, builds a list
 * of DDL statements for the configured store type, runs them one at a time on a single connection
 * built from m_ExecutionServerProperties.ConnectionString, closes that connection and writes a
 * finish entry. A statement that fails is skipped, but a failure to open the connection is
 * rethrown. The methods share no state except the connection string and the event log source name,
 * and each decides for itself whether to run.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.Common;
using System.ServiceModel;
using System.ServiceProcess;
using System.Diagnostics;

using BelveNex.Constructs.v11;

using BelveNex.Utilities.v11;

using BelveNex.Communications.Server;

using BelveNex.BPAServer.DataManager.v11;


using BelveNex.BPAServer.Migration.v11;

using BelveNex.Triggers.Runtime;

namespace BelveNex.BPAServer.Execution
{
	public partial class ExecutionServer : ServerBase, IBPAExecutionServer, IExecutionServer
	{
		#region Pre-Loading Schema Changes
		/// <summary>
		/// Widens a set of text columns to LONGTEXT for schemas older than 11.3.10. It does nothing
		/// for any store type other than MySQL, so Access, SQL Server and Oracle schemas pass
		/// through unchanged at this step.
		/// </summary>
		private void ApplyPreloadingSchemaChanges_11_3_10(string SchemaVersion, DataStoreType theDataStoreType)
		{
			// The whole method is gated on MySQL, unlike the later steps, which switch over all
			// four store types.
			if (theDataStoreType == DataStoreType.MySQL)
			{
				string Version = "11.3.10";
				// System.Version throws if SchemaVersion is not a dotted number string, so a
				// malformed stored version stops the upgrade before anything is logged or changed.
				System.Version currentVersion = new System.Version(SchemaVersion);
				System.Version newVersion = new System.Version(Version);

				// The comparison is numeric per component, not textual. For example, "11.3.9"
				// against "11.3.10" compares 9 with 10 and so runs the changes, although "11.3.9"
				// sorts after "11.3.10" as a string. A two-part "11.3" has an undefined build of
				// -1, which is below 10, so it also runs.
				if (currentVersion.CompareTo(newVersion) < 0)
				{
					//Application Log Entry
					string EventText = string.Empty;
					EventText = string.Format("{0} schema changes started", Version);
					// The start entry is written before the connection is opened, so a log can
					// show "started" with no matching "finished" when the open fails.
					StringManager.GuardedWriteToEventLog(m_EventLogSourceName, EventText, System.Diagnostics.EventLogEntryType.Information);

					// The same connection string is used for every store type. It must suit the
					// provider chosen below, whether that is Devart MySQL here or OleDb, SqlClient
					// or Oracle in the later steps.
					string sConnectionString = m_ExecutionServerProperties.ConnectionString;

					DbConnection theConnection = null;
					DbCommand theCommand = null;
					List<string> Commands = new List<string>();
					// MySQL access goes through the Devart provider classes, held as the generic
					// DbConnection and DbCommand so that the shared execution loop below needs no
					// provider-specific code.
					theConnection = new Devart.Data.MySql.MySqlConnection(sConnectionString);
					theCommand = new Devart.Data.MySql.MySqlCommand();

					Dictionary<string, string> TableCommands = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();

					// Each MODIFY redefines one existing column as LONGTEXT. The statements are
					// independent, so their order does not matter and any one of them may fail
					// without affecting the rest.
					Commands.Add("ALTER TABLE belvenexconstructs MODIFY Notes LONGTEXT");
					Commands.Add("ALTER TABLE belvenexconstructs MODIFY ResultText LONGTEXT");
					Commands.Add("ALTER TABLE agentpropertiesconstructs MODIFY ConstantsXML LONGTEXT");
					Commands.Add("ALTER TABLE agentpropertiesconstructs MODIFY SqlConnectionConstantsXML LONGTEXT");
					Commands.Add("ALTER TABLE executionevents MODIFY ResultText LONGTEXT");
					Commands.Add("ALTER TABLE instances MODIFY ResultText LONGTEXT");
					Commands.Add("ALTER TABLE generalevents MODIFY EventText LONGTEXT");
					Commands.Add("ALTER TABLE generalevents MODIFY Data LONGTEXT");
					Commands.Add("ALTER TABLE taskconstructs MODIFY AML LONGTEXT");
					Commands.Add("ALTER TABLE agentgroupconstructs MODIFY AgentIDs LONGTEXT");
					Commands.Add("ALTER TABLE usergroupconstructs MODIFY UserIDs LONGTEXT");
					Commands.Add("ALTER TABLE processconstructs MODIFY CommandLine LONGTEXT");
					Commands.Add("ALTER TABLE workflowlinkconstructs MODIFY Value LONGTEXT");
					Commands.Add("ALTER TABLE variables MODIFY InitialValue LONGTEXT");
					Commands.Add("ALTER TABLE variables MODIFY CurrentValue LONGTEXT");
					Commands.Add("ALTER TABLE serverproperties MODIFY BlockedIPList LONGTEXT");
					Commands.Add("ALTER TABLE serverproperties MODIFY TimeoutUserIDs LONGTEXT");
					Commands.Add("ALTER TABLE constants MODIFY Value LONGTEXT");
					Commands.Add("ALTER TABLE constants MODIFY Comment LONGTEXT");
					Commands.Add("ALTER TABLE snapshots MODIFY Snapshot LONGTEXT");
					Commands.Add("ALTER TABLE snapshots MODIFY Comments LONGTEXT");

					try
					{
						// One connection is opened for the whole list. Every statement runs
						// through the same command object, with only its CommandText changed on
						// each pass.
						theConnection.Open();

						theCommand.Connection = theConnection;

						// Statements run in list order with no transaction around them. Those that
						// succeed stay applied even if a later one fails.
						foreach (string command in Commands)
						{
							// A failing statement is caught and skipped, so the loop always
							// continues to the next one. For instance, an ADD of a column that
							// already exists fails and is passed over. This lets the step run
							// again on a partly upgraded schema.
							try
							{
								theCommand.CommandText = command;
								theCommand.ExecuteNonQuery();
							}
							catch { }
						}
					}
					catch (Exception ex)
					{
						// Only failures outside the per-statement catch reach this point, chiefly
						// a failure of Open. They propagate to the caller, and the "finished"
						// entry below is then never written.
						throw ex;
					}
					finally
					{
						// The connection is closed only if it reached the Open state, so a failed
						// Open does not trigger a second error here.
						if (theConnection != null)
						{
							if (theConnection.State == System.Data.ConnectionState.Open)
								theConnection.Close();
						}
					}
					//Application Log Entry
					EventText = string.Format("{0} schema changes finished", Version);
					// This entry is written only when the open and the statement loop both
					// complete. Individual statements may still have been skipped by the inner
					// catch.
					StringManager.GuardedWriteToEventLog(m_EventLogSourceName, EventText, System.Diagnostics.EventLogEntryType.Information);
				}
			}
		}

		/// <summary>
		/// For schemas older than 11.4.0, creates the Credentials table and adds the View and Edit
		/// credentials permission columns to systempermissions. The statements are chosen per store
		/// type and run through the same open, loop and close sequence as the other steps.
		/// </summary>
		private void ApplyPreloadingSchemaChanges_11_4_0(string SchemaVersion, DataStoreType theDataStoreType)
		{
			string Version = "11.4.0";
			System.Version currentVersion = new System.Version(SchemaVersion);
			System.Version newVersion = new System.Version(Version);

			if (currentVersion.CompareTo(newVersion) < 0)
			{
				//Application Log Entry
				string EventText = string.Empty;
				EventText = string.Format("{0} schema changes started", Version);
				StringManager.GuardedWriteToEventLog(m_EventLogSourceName, EventText, System.Diagnostics.EventLogEntryType.Information);

				string sConnectionString = m_ExecutionServerProperties.ConnectionString;

				DbConnection theConnection = null;
				DbCommand theCommand = null;
				List<string> Commands = new List<string>();
				// The store type must be one of the four cases below. Otherwise no connection or
				// command is assigned, and both are still null when the try block is reached.
				switch (theDataStoreType)
				{
					case DataStoreType.Access:
						theConnection = new OleDbConnection(sConnectionString);
						theCommand = new OleDbCommand();

						// The creation statement is read from the shared dictionary by key.
						// Indexing a Dictionary with a missing key throws KeyNotFoundException,
						// and this happens before the connection is opened.
						Dictionary<string, string> accessTableCommands = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();
						string accessCreateCredentialsCommand = accessTableCommands["Credentials"];

						Commands.Add(accessCreateCredentialsCommand);

						// Both new permission columns are nullable smallint, so existing
						// systempermissions rows gain NULL in them rather than needing a default
						// value.
						Commands.Add("ALTER TABLE systempermissions ADD ViewCredentialsPermission smallint NULL");
						Commands.Add("ALTER TABLE systempermissions ADD EditCredentialsPermission smallint NULL");
						break;
					case DataStoreType.SQLServer:
						theConnection = new SqlConnection(sConnectionString);
						theCommand = new SqlCommand();

						Dictionary<string, string> sqlTableCommands = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();
						string sqlCreateCredentialsCommand = sqlTableCommands["Credentials"];

						Commands.Add(sqlCreateCredentialsCommand);

						Commands.Add("ALTER TABLE systempermissions ADD ViewCredentialsPermission smallint NULL");
						Commands.Add("ALTER TABLE systempermissions ADD EditCredentialsPermission smallint NULL");
						break;
					case DataStoreType.MySQL:
						theConnection = new Devart.Data.MySql.MySqlConnection(sConnectionString);
						theCommand = new Devart.Data.MySql.MySqlCommand();

						Dictionary<string, string> mysqlTableCommands = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();
						string mysqlCreateCredentialsCommand = mysqlTableCommands["Credentials"];
						// The MySQL path starts from the same creation statement as Access and SQL
						// Server. That statement is passed through ConvertToMYSQLSyntax before it
						// is queued.
						mysqlCreateCredentialsCommand = BelveNex.Utilities.Database.DatabaseManager.ConvertToMYSQLSyntax(mysqlCreateCredentialsCommand);

						Commands.Add(mysqlCreateCredentialsCommand);

						Commands.Add("ALTER TABLE systempermissions ADD ViewCredentialsPermission smallint NULL");
						Commands.Add("ALTER TABLE systempermissions ADD EditCredentialsPermission smallint NULL");
						break;
					case DataStoreType.Oracle:
						theConnection = new Oracle.ManagedDataAccess.Client.OracleConnection(sConnectionString);
						theCommand = new Oracle.ManagedDataAccess.Client.OracleCommand();

						// Oracle takes its creation statement from a separate Oracle dictionary
						// rather than the one the other three store types share.
						Dictionary<string, string> oracleTableCommands = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_Oracle();
						string oracleCreateCredentialsCommand = oracleTableCommands["Credentials"];

						Commands.Add(oracleCreateCredentialsCommand);

						// Oracle names are double-quoted so that their mixed case is kept exactly,
						// because unquoted Oracle identifiers are folded to upper case. The types
						// use Oracle's SMALLINT with no NULL clause.
						Commands.Add("ALTER TABLE \"systempermissions\" ADD \"ViewCredentialsPermission\" SMALLINT");
						Commands.Add("ALTER TABLE \"systempermissions\" ADD \"EditCredentialsPermission\" SMALLINT");
						break;
				}

				try
				{
					// If the switch matched no case, theConnection is still null at this point.
					theConnection.Open();

					theCommand.Connection = theConnection;

					foreach (string command in Commands)
					{
						try
						{
							theCommand.CommandText = command;
							theCommand.ExecuteNonQuery();
						}
						catch { }
					}
				}
				catch (Exception ex)
				{
					throw ex;
				}
				finally
				{
					if (theConnection != null)
					{
						if (theConnection.State == System.Data.ConnectionState.Open)
							theConnection.Close();
					}
				}
				//Application Log Entry
				EventText = string.Format("{0} schema changes finished", Version);
				// "Finished" marks completion of the loop only. It does not confirm that the
				// Credentials table or the columns now exist.
				StringManager.GuardedWriteToEventLog(m_EventLogSourceName, EventText, System.Diagnostics.EventLogEntryType.Information);
			}
		}

		/// <summary>
		/// For schemas older than 11.5.0, adds TenantId, ClientId and ClientSecret text columns to
		/// emailtriggerconstructs and two integer audit-trim settings to serverproperties.
		/// </summary>
		private void ApplyPreloadingSchemaChanges_11_5_0(string SchemaVersion, DataStoreType theDataStoreType)
		{
			string Version = "11.5.0";
			System.Version currentVersion = new System.Version(SchemaVersion);
			System.Version newVersion = new System.Version(Version);

			if (currentVersion.CompareTo(newVersion) < 0)
			{
				//Application Log Entry
				string EventText = string.Empty;
				EventText = string.Format("{0} schema changes started", Version);
				StringManager.GuardedWriteToEventLog(m_EventLogSourceName, EventText, System.Diagnostics.EventLogEntryType.Information);

				string sConnectionString = m_ExecutionServerProperties.ConnectionString;

				DbConnection theConnection = null;
				DbCommand theCommand = null;
				List<string> Commands = new List<string>();
				switch (theDataStoreType)
				{
					case DataStoreType.Access:
						theConnection = new OleDbConnection(sConnectionString);
						theCommand = new OleDbCommand();

						// Access, SQL Server and MySQL all receive the same five statement texts
						// here, and only the provider classes differ between them.
						Commands.Add("ALTER TABLE emailtriggerconstructs ADD TenantId nvarchar(256) NULL");
						Commands.Add("ALTER TABLE emailtriggerconstructs ADD ClientId nvarchar(256) NULL");
						Commands.Add("ALTER TABLE emailtriggerconstructs ADD ClientSecret nvarchar(256) NULL");
						Commands.Add("ALTER TABLE serverproperties ADD AuditEventsTrimTimeFrame int NULL");
						Commands.Add("ALTER TABLE serverproperties ADD AuditEventsTrimCount int NULL");
						break;
					case DataStoreType.SQLServer:
						theConnection = new SqlConnection(sConnectionString);
						theCommand = new SqlCommand();

						Commands.Add("ALTER TABLE emailtriggerconstructs ADD TenantId nvarchar(256) NULL");
						Commands.Add("ALTER TABLE emailtriggerconstructs ADD ClientId nvarchar(256) NULL");
						Commands.Add("ALTER TABLE emailtriggerconstructs ADD ClientSecret nvarchar(256) NULL");
						Commands.Add("ALTER TABLE serverproperties ADD AuditEventsTrimTimeFrame int NULL");
						Commands.Add("ALTER TABLE serverproperties ADD AuditEventsTrimCount int NULL");
						break;
					case DataStoreType.MySQL:
						theConnection = new Devart.Data.MySql.MySqlConnection(sConnectionString);
						theCommand = new Devart.Data.MySql.MySqlCommand();

						Commands.Add("ALTER TABLE emailtriggerconstructs ADD TenantId nvarchar(256) NULL");
						Commands.Add("ALTER TABLE emailtriggerconstructs ADD ClientId nvarchar(256) NULL");
						Commands.Add("ALTER TABLE emailtriggerconstructs ADD ClientSecret nvarchar(256) NULL");
						Commands.Add("ALTER TABLE serverproperties ADD AuditEventsTrimTimeFrame int NULL");
						Commands.Add("ALTER TABLE serverproperties ADD AuditEventsTrimCount int NULL");
						break;
					case DataStoreType.Oracle:
						theConnection = new Oracle.ManagedDataAccess.Client.OracleConnection(sConnectionString);
						theCommand = new Oracle.ManagedDataAccess.Client.OracleCommand();

						// Oracle uses nvarchar2 for the three text columns and plain INT for the
						// two settings, with quoted mixed-case names.
						Commands.Add("ALTER TABLE \"emailtriggerconstructs\" ADD \"TenantId\" nvarchar2(256)");
						Commands.Add("ALTER TABLE \"emailtriggerconstructs\" ADD \"ClientId\" nvarchar2(256)");
						Commands.Add("ALTER TABLE \"emailtriggerconstructs\" ADD \"ClientSecret\" nvarchar2(256)");
						Commands.Add("ALTER TABLE \"serverproperties\" ADD \"AuditEventsTrimTimeFrame\" INT");
						Commands.Add("ALTER TABLE \"serverproperties\" ADD \"AuditEventsTrimCount\" INT");
						break;
				}

				try
				{
					theConnection.Open();

					theCommand.Connection = theConnection;

					foreach (string command in Commands)
					{
						try
						{
							theCommand.CommandText = command;
							theCommand.ExecuteNonQuery();
						}
						catch { }
					}
				}
				catch (Exception ex)
				{
					// Open failures propagate from here. Statement failures were already absorbed
					// inside the loop.
					throw ex;
				}
				finally
				{
					if (theConnection != null)
					{
						if (theConnection.State == System.Data.ConnectionState.Open)
							theConnection.Close();
					}
				}
				//Application Log Entry
				EventText = string.Format("{0} schema changes finished", Version);
				// Each step logs its own version number, so a run covering several steps produces
				// one start and finish pair for each step that applied.
				StringManager.GuardedWriteToEventLog(m_EventLogSourceName, EventText, System.Diagnostics.EventLogEntryType.Information);
			}
		}

		/// <summary>
		/// For schemas older than 11.6.10, creates the VaultConnections table, adds vault
		/// connection permission columns to systempermissions and adds a MonitorAgentConnection
		/// flag to agentpropertiesconstructs.
		/// </summary>
		private void ApplyPreloadingSchemaChanges_11_6_10(string SchemaVersion, DataStoreType theDataStoreType)
		{
			string Version = "11.6.10";
			System.Version currentVersion = new System.Version(SchemaVersion);
			System.Version newVersion = new System.Version(Version);

			if (currentVersion.CompareTo(newVersion) < 0)
			{
				//Application Log Entry
				string EventText = string.Empty;
				EventText = string.Format("{0} schema changes started", Version);
				StringManager.GuardedWriteToEventLog(m_EventLogSourceName, EventText, System.Diagnostics.EventLogEntryType.Information);

				string sConnectionString = m_ExecutionServerProperties.ConnectionString;

				DbConnection theConnection = null;
				DbCommand theCommand = null;
				List<string> Commands = new List<string>();
				switch (theDataStoreType)
				{
					case DataStoreType.Access:
						theConnection = new OleDbConnection(sConnectionString);
						theCommand = new OleDbCommand();

						Dictionary<string, string> accessTableCommands = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();
						// The "VaultConnections" key must exist in the shared creation dictionary.
						// A missing key throws before any logging of a finish entry or any
						// database work.
						string accessCreateVaultConnectionCommand = accessTableCommands["VaultConnections"];

						Commands.Add(accessCreateVaultConnectionCommand);

						Commands.Add("ALTER TABLE systempermissions ADD ViewVaultConnectionsPermission smallint NULL");
						Commands.Add("ALTER TABLE systempermissions ADD EditVaultConnectionsPermission smallint NULL");
						// The new flag goes onto agentpropertiesconstructs, not systempermissions.
						// It is a nullable smallint like the permission columns.
						Commands.Add("ALTER TABLE agentpropertiesconstructs ADD MonitorAgentConnection smallint NULL");
						break;
					case DataStoreType.SQLServer:
						theConnection = new SqlConnection(sConnectionString);
						theCommand = new SqlCommand();

						Dictionary<string, string> sqlTableCommands = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();
						string sqlCreateVaultConnectionCommand = sqlTableCommands["VaultConnections"];

						Commands.Add(sqlCreateVaultConnectionCommand);

						Commands.Add("ALTER TABLE systempermissions ADD ViewVaultConnectionsPermission smallint NULL");
						Commands.Add("ALTER TABLE systempermissions ADD EditVaultConnectionsPermission smallint NULL");
						Commands.Add("ALTER TABLE agentpropertiesconstructs ADD MonitorAgentConnection smallint NULL");
						break;
					case DataStoreType.MySQL:
						theConnection = new Devart.Data.MySql.MySqlConnection(sConnectionString);
						theCommand = new Devart.Data.MySql.MySqlCommand();

						Dictionary<string, string> mysqlTableCommands = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();
						string mysqlCreateVaultConnectionCommand = mysqlTableCommands["VaultConnections"];
						// As in the 11.4.0 step, the MySQL creation statement goes through
						// ConvertToMYSQLSyntax, while Access and SQL Server use the dictionary
						// text as it is.
						mysqlCreateVaultConnectionCommand = BelveNex.Utilities.Database.DatabaseManager.ConvertToMYSQLSyntax(mysqlCreateVaultConnectionCommand);

						Commands.Add(mysqlCreateVaultConnectionCommand);

						Commands.Add("ALTER TABLE systempermissions ADD ViewVaultConnectionsPermission smallint NULL");
						Commands.Add("ALTER TABLE systempermissions ADD EditVaultConnectionsPermission smallint NULL");
						Commands.Add("ALTER TABLE agentpropertiesconstructs ADD MonitorAgentConnection smallint NULL");
						break;
					case DataStoreType.Oracle:
						theConnection = new Oracle.ManagedDataAccess.Client.OracleConnection(sConnectionString);
						theCommand = new Oracle.ManagedDataAccess.Client.OracleCommand();

						Dictionary<string, string> oracleTableCommands = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_Oracle();
						string oracleCreateVaultConnectionCommand = oracleTableCommands["VaultConnections"];

						Commands.Add(oracleCreateVaultConnectionCommand);

						// On Oracle these two columns are named ViewVaultConnectionsPermiss and
						// EditVaultConnectionsPermiss, which differ from the names the other store
						// types receive. Any code reading them on Oracle has to use these exact
						// quoted names.
						Commands.Add("ALTER TABLE \"systempermissions\" ADD \"ViewVaultConnectionsPermiss\" SMALLINT");
						Commands.Add("ALTER TABLE \"systempermissions\" ADD \"EditVaultConnectionsPermiss\" SMALLINT");
						// Unlike the Oracle permission columns just above, this one carries an
						// explicit NULL clause.
						Commands.Add("ALTER TABLE \"agentpropertiesconstructs\" ADD \"MonitorAgentConnection\" SMALLINT NULL");
						break;
				}

				try
				{
					theConnection.Open();

					theCommand.Connection = theConnection;

					foreach (string command in Commands)
					{
						try
						{
							theCommand.CommandText = command;
							theCommand.ExecuteNonQuery();
						}
						catch { }
					}
				}
				catch (Exception ex)
				{
					throw ex;
				}
				finally
				{
					if (theConnection != null)
					{
						if (theConnection.State == System.Data.ConnectionState.Open)
							theConnection.Close();
					}
				}
				//Application Log Entry
				EventText = string.Format("{0} schema changes finished", Version);
				StringManager.GuardedWriteToEventLog(m_EventLogSourceName, EventText, System.Diagnostics.EventLogEntryType.Information);
			}
		}

		/// <summary>
		/// For schemas older than 11.7.2, adds TenantID, ClientID and ClientSecret text columns to
		/// the notifications table on each store type.
		/// </summary>
		private void ApplyPreloadingSchemaChanges_11_7_2(string SchemaVersion, DataStoreType theDataStoreType)
		{
			string Version = "11.7.2";
			System.Version currentVersion = new System.Version(SchemaVersion);
			System.Version newVersion = new System.Version(Version);

			if (currentVersion.CompareTo(newVersion) < 0)
			{
				//Application Log Entry
				string EventText = string.Empty;
				EventText = string.Format("{0} schema changes started", Version);
				StringManager.GuardedWriteToEventLog(m_EventLogSourceName, EventText, System.Diagnostics.EventLogEntryType.Information);

				string sConnectionString = m_ExecutionServerProperties.ConnectionString;

				DbConnection theConnection = null;
				DbCommand theCommand = null;
				List<string> Commands = new List<string>();
				switch (theDataStoreType)
				{
					case DataStoreType.Access:
						theConnection = new OleDbConnection(sConnectionString);
						theCommand = new OleDbCommand();

						Dictionary<string, string> accessTableCommands = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();

						// These names end in "ID" in upper case, whereas the 11.5.0 step added
						// TenantId and ClientId to emailtriggerconstructs. On Oracle, where the
						// names are quoted, the case difference is significant.
						Commands.Add("ALTER TABLE notifications ADD TenantID nvarchar(256) NULL");
						Commands.Add("ALTER TABLE notifications ADD ClientID nvarchar(256) NULL");
						Commands.Add("ALTER TABLE notifications ADD ClientSecret nvarchar(256) NULL");
						break;
					case DataStoreType.SQLServer:
						theConnection = new SqlConnection(sConnectionString);
						theCommand = new SqlCommand();

						Dictionary<string, string> sqlTableCommands = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();

						Commands.Add("ALTER TABLE notifications ADD TenantID nvarchar(256) NULL");
						Commands.Add("ALTER TABLE notifications ADD ClientID nvarchar(256) NULL");
						Commands.Add("ALTER TABLE notifications ADD ClientSecret nvarchar(256) NULL");
						break;
					case DataStoreType.MySQL:
						theConnection = new Devart.Data.MySql.MySqlConnection(sConnectionString);
						theCommand = new Devart.Data.MySql.MySqlCommand();

						Dictionary<string, string> mysqlTableCommands = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_SQL();

						Commands.Add("ALTER TABLE notifications ADD TenantID nvarchar(256) NULL");
						Commands.Add("ALTER TABLE notifications ADD ClientID nvarchar(256) NULL");
						Commands.Add("ALTER TABLE notifications ADD ClientSecret nvarchar(256) NULL");
						break;
					case DataStoreType.Oracle:
						theConnection = new Oracle.ManagedDataAccess.Client.OracleConnection(sConnectionString);
						theCommand = new Oracle.ManagedDataAccess.Client.OracleCommand();

						Dictionary<string, string> oracleTableCommands = BelveNex.Utilities.Database.DatabaseManager.GetTableCreationCommands_Oracle();

						// The Oracle statements here keep an explicit NULL clause alongside
						// nvarchar2.
						Commands.Add("ALTER TABLE \"notifications\" ADD \"TenantID\" nvarchar2(256) NULL");
						Commands.Add("ALTER TABLE \"notifications\" ADD \"ClientID\" nvarchar2(256) NULL");
						Commands.Add("ALTER TABLE \"notifications\" ADD \"ClientSecret\" nvarchar2(256) NULL");
						break;
				}

				try
				{
					theConnection.Open();

					theCommand.Connection = theConnection;

					foreach (string command in Commands)
					{
						try
						{
							theCommand.CommandText = command;
							theCommand.ExecuteNonQuery();
						}
						catch { }
					}
				}
				catch (Exception ex)
				{
					// A rethrow here leaves any statements already executed in place, because
					// nothing is rolled back.
					throw ex;
				}
				finally
				{
					if (theConnection != null)
					{
						if (theConnection.State == System.Data.ConnectionState.Open)
							theConnection.Close();
					}
				}
				//Application Log Entry
				EventText = string.Format("{0} schema changes finished", Version);
				StringManager.GuardedWriteToEventLog(m_EventLogSourceName, EventText, System.Diagnostics.EventLogEntryType.Information);
			}
		}

		/// <summary>
		/// For schemas older than 22.1.0, adds six workflow concurrency and priority settings to
		/// workflowpropertiesconstructs. A schema at "11.7.2" qualifies because its major part, 11,
		/// is below 22.
		/// </summary>
		private void ApplyPreloadingSchemaChanges_22_1_0(string SchemaVersion, DataStoreType theDataStoreType)
		{
			string Version = "22.1.0";
			System.Version currentVersion = new System.Version(SchemaVersion);
			System.Version newVersion = new System.Version(Version);

			if (currentVersion.CompareTo(newVersion) < 0)
			{
				//Application Log Entry
				string EventText = string.Empty;
				EventText = string.Format("{0} schema changes started", Version);
				StringManager.GuardedWriteToEventLog(m_EventLogSourceName, EventText, System.Diagnostics.EventLogEntryType.Information);

				string sConnectionString = m_ExecutionServerProperties.ConnectionString;

				DbConnection theConnection = null;
				DbCommand theCommand = null;
				List<string> Commands = new List<string>();
				switch (theDataStoreType)
				{
					case DataStoreType.Access:
						theConnection = new OleDbConnection(sConnectionString);
						theCommand = new OleDbCommand();

						// Five of the settings are nullable int and PriorityPropertiesSpecified is
						// a nullable smallint, so existing workflow rows start with NULL in every
						// new column.
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD ConcurrencyType int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD PriorityAction int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD PriorityWaitTimeOut int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD MaxWorkflowInstances int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD WorkflowFailureAction int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD PriorityPropertiesSpecified smallint NULL");
						break;
					case DataStoreType.SQLServer:
						theConnection = new SqlConnection(sConnectionString);
						theCommand = new SqlCommand();

						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD ConcurrencyType int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD PriorityAction int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD PriorityWaitTimeOut int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD MaxWorkflowInstances int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD WorkflowFailureAction int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD PriorityPropertiesSpecified smallint NULL");
						break;
					case DataStoreType.MySQL:
						theConnection = new Devart.Data.MySql.MySqlConnection(sConnectionString);
						theCommand = new Devart.Data.MySql.MySqlCommand();

						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD ConcurrencyType int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD PriorityAction int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD PriorityWaitTimeOut int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD MaxWorkflowInstances int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD WorkflowFailureAction int NULL");
						Commands.Add("ALTER TABLE workflowpropertiesconstructs ADD PriorityPropertiesSpecified smallint NULL");
						break;
					case DataStoreType.Oracle:
						theConnection = new Oracle.ManagedDataAccess.Client.OracleConnection(sConnectionString);
						theCommand = new Oracle.ManagedDataAccess.Client.OracleCommand();

						// The Oracle columns mirror the other store types' columns under quoted
						// names, using INT and SMALLINT without a NULL clause.
						Commands.Add("ALTER TABLE \"workflowpropertiesconstructs\" ADD \"ConcurrencyType\" INT");
						Commands.Add("ALTER TABLE \"workflowpropertiesconstructs\" ADD \"PriorityAction\" INT");
						Commands.Add("ALTER TABLE \"workflowpropertiesconstructs\" ADD \"PriorityWaitTimeOut\" INT");
						Commands.Add("ALTER TABLE \"workflowpropertiesconstructs\" ADD \"MaxWorkflowInstances\" INT");
						Commands.Add("ALTER TABLE \"workflowpropertiesconstructs\" ADD \"WorkflowFailureAction\" INT");
						Commands.Add("ALTER TABLE \"workflowpropertiesconstructs\" ADD \"PriorityPropertiesSpecified\" SMALLINT");
						break;
				}

				try
				{
					theConnection.Open();

					theCommand.Connection = theConnection;

					// The six statements touch only new columns, so each one that fails, for
					// example on a rerun, leaves the others unaffected.
					foreach (string command in Commands)
					{
						try
						{
							theCommand.CommandText = command;
							theCommand.ExecuteNonQuery();
						}
						catch { }
					}
				}
				catch (Exception ex)
				{
					throw ex;
				}
				finally
				{
					if (theConnection != null)
					{
						if (theConnection.State == System.Data.ConnectionState.Open)
							theConnection.Close();
					}
				}
				//Application Log Entry
				EventText = string.Format("{0} schema changes finished", Version);
				// After this final step completes, the finish entry records 22.1.0 as the last
				// version whose changes were attempted in this method.
				StringManager.GuardedWriteToEventLog(m_EventLogSourceName, EventText, System.Diagnostics.EventLogEntryType.Information);
			}
		}
		#endregion
	}
}
