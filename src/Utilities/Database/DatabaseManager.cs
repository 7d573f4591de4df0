using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using BelveNex.Constructs.v11;

namespace BelveNex.Utilities.Database
{
    /// <summary>
    /// The data store's schema as table creation text, and the conversion of SQL text written with
    /// double-quoted identifiers into MySQL syntax.
    /// Every table has the key column ID, the columns that the server filters or orders on, the
    /// class name of the construct the row holds (ClassName), and that construct serialized with
    /// XmlSerializer (Data). Tables that only the schema steps of ExecutionServer.SchemaChanges11_0To11_1/11_3To22_1 name hold
    /// constructs that this server does not keep; they exist so those steps find them (a new schema
    /// is current, and the steps add their own columns).
    /// </summary>
    public class DatabaseManager
    {
        #region Constants
        /// <summary>
        /// Table, then its columns as "Name type": i = ID, s = short text, n = integer, b = flag,
        /// d = date and time.
        /// </summary>
        private static readonly string[] TABLES = new string[]
        {
            "bpasystem: SchemaVersion s",
            "belvenexconstructs: ParentID i, Type n, Name s, Enabled b, LastModifiedOn d",
            "workflowpropertiesconstructs: ParentID i",
            "workflowitempropertiesconstructs: ParentID i",
            "agentpropertiesconstructs: ParentID i",
            "taskpropertiesconstructs: ParentID i",
            "serverproperties: ServerID i",
            "itempermissions: GroupID i, ConstructID i",
            "systempermissions: GroupID i",
            "exclusionperiods: ParentID i",
            "executionevents: InstanceID i, ConstructID i, StartDateTime d",
            "instances: InstanceID i, ConstructID i, StartDateTime d",
            "taskstepevents: InstanceID i, LastChanged d",
            "auditevents: EventDateTime d",
            "finisheditems: WorkflowID i",
            "Credentials:",
            "VaultConnections:",
            "snapshots:",
            "snmpcredentials:",
            "generalevents:",
            "notifications:",
            "constants:",
            "variables:",
            "emailtriggerconstructs:",
            "taskconstructs:",
            "processconstructs:",
            "agentgroupconstructs:",
            "usergroupconstructs:",
            "workflowlinkconstructs:",
        };

        private static readonly Dictionary<char, string> SQL_TYPES = new Dictionary<char, string>
        {
            { 'i', "nvarchar(38)" }, { 's', "nvarchar(256)" }, { 'n', "int" }, { 'b', "smallint" }, { 'd', "datetime" }, { 't', "nvarchar(max)" },
        };

        private static readonly Dictionary<char, string> ORACLE_TYPES = new Dictionary<char, string>
        {
            { 'i', "NVARCHAR2(38)" }, { 's', "NVARCHAR2(256)" }, { 'n', "INT" }, { 'b', "SMALLINT" }, { 'd', "TIMESTAMP" }, { 't', "NCLOB" },
        };
        #endregion

        #region Public Methods
        /// <summary>
        /// CREATE TABLE text for Access, SQL Server and (through ConvertToMYSQLSyntax) MySQL, keyed by table name.
        /// </summary>
        public static Dictionary<string, string> GetTableCreationCommands_SQL()
        {
            return GetTableCreationCommands(SQL_TYPES, false);
        }

        /// <summary>
        /// CREATE TABLE text for Oracle, keyed by the same table names as GetTableCreationCommands_SQL.
        /// </summary>
        public static Dictionary<string, string> GetTableCreationCommands_Oracle()
        {
            return GetTableCreationCommands(ORACLE_TYPES, true);
        }

        /// <summary>
        /// Turns SQL text with double-quoted identifiers into MySQL syntax: identifiers are quoted
        /// with backticks and nvarchar(max) becomes LONGTEXT. Single-quoted literals stay as they are.
        /// </summary>
        public static string ConvertToMYSQLSyntax(string SQL)
        {
            if (string.IsNullOrEmpty(SQL))
                return SQL;

            StringBuilder sb = new StringBuilder(SQL.Length);
            bool inLiteral = false;
            foreach (char c in SQL)
            {
                if (c == '\'')
                    inLiteral = !inLiteral;

                sb.Append(c == '"' && !inLiteral ? '`' : c);
            }

            return Regex.Replace(sb.ToString(), @"\bnvarchar\s*\(\s*max\s*\)", "LONGTEXT CHARACTER SET utf8mb4", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The columns of the table between ID and ClassName, which hold the construct's properties of the same names.
        /// </summary>
        internal static string[] GetFilterColumns(string Table)
        {
            return GetColumns(Table).Select(column => column[0]).ToArray();
        }

        /// <summary>
        /// The table's rows are read in the order of its first date column, else of ID.
        /// </summary>
        internal static string GetOrderColumn(string Table)
        {
            string[] theDate = GetColumns(Table).FirstOrDefault(column => column[1] == "d");
            return theDate == null ? "ID" : theDate[0];
        }

        /// <summary>
        /// A new, closed connection to a data store of the given type.
        /// </summary>
        internal static DbConnection CreateConnection(DataStoreType StoreType, string ConnectionString)
        {
            switch (StoreType)
            {
                case DataStoreType.MySQL:
                    return new Devart.Data.MySql.MySqlConnection(ConnectionString);
                case DataStoreType.Oracle:
                    return new Oracle.ManagedDataAccess.Client.OracleConnection(ConnectionString);
                case DataStoreType.SQLServer:
                    return new SqlConnection(ConnectionString);
                default:
                    return new OleDbConnection(ConnectionString);
            }
        }

        /// <summary>
        /// A command of the SQL (double-quoted identifiers, values as @p0, @p1 …) in the store's syntax.
        /// </summary>
        public static DbCommand CreateCommand(DbConnection theConnection, DataStoreType StoreType, string SQL, params object[] Values)
        {
            DbCommand theCommand = theConnection.CreateCommand();
            theCommand.CommandText = ConvertSyntax(StoreType, SQL);
            for (int i = 0; i < Values.Length; i++)
            {
                DbParameter theParameter = theCommand.CreateParameter();
                theParameter.ParameterName = "p" + i;
                theParameter.Value = Values[i];
                theCommand.Parameters.Add(theParameter);
            }

            return theCommand;
        }

        /// <summary>
        /// SQL text with double-quoted identifiers and @-named parameters, in the syntax of the
        /// store: MySQL as ConvertToMYSQLSyntax gives it, Access with bracketed identifiers, Oracle
        /// with :-named parameters and its short table name.
        /// </summary>
        internal static string ConvertSyntax(DataStoreType StoreType, string SQL)
        {
            switch (StoreType)
            {
                case DataStoreType.MySQL:
                    return ConvertToMYSQLSyntax(SQL);
                case DataStoreType.Oracle:
                    return Regex.Replace(SQL.Replace("\"workflowitempropertiesconstructs\"", "\"workflowitempropsconstructs\""), @"@(\w+)", ":$1");
                case DataStoreType.SQLServer:
                    return SQL;
                default:
                    return Regex.Replace(SQL, "\"([^\"]*)\"", "[$1]");
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Name and type code of each column of the table between ID and ClassName.
        /// </summary>
        private static IEnumerable<string[]> GetColumns(string Table)
        {
            string[] parts = TABLES.First(table => table.StartsWith(Table + ":")).Split(':');
            return parts[1].Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select(column => column.Trim().Split(' '));
        }

        private static Dictionary<string, string> GetTableCreationCommands(Dictionary<char, string> Types, bool Oracle)
        {
            Dictionary<string, string> Result = new Dictionary<string, string>();
            foreach (string table in TABLES)
            {
                string[] parts = table.Split(':');
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("CREATE TABLE \"{0}\" (\"ID\" {1} NOT NULL PRIMARY KEY", Oracle && parts[0] == "workflowitempropertiesconstructs" ? "workflowitempropsconstructs" : parts[0], Types['i']);
                foreach (string[] column in GetColumns(parts[0]))
                    sb.AppendFormat(", \"{0}\" {1} NULL", column[0], Types[column[1][0]]);
                sb.AppendFormat(", \"ClassName\" {0} NULL, \"Data\" {1} NULL)", Types['s'], Types['t']);
                Result.Add(parts[0], sb.ToString());
            }

            return Result;
        }
        #endregion
    }
}
