using System;
using System.Collections.Generic;
using System.Data.Common;
using BelveNex.Constructs.v11;
using BelveNex.Utilities.Database;
using Devart.Data.MySql;

namespace BelveNex.BPAServer.Execution.Tests.DataManager
{
    /// <summary>
    /// A database of its own on the local MariaDB (scripts/mariadb-start.sh), dropped at the end.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public const string Server = "Host=127.0.0.1;Port=3306;User Id=bpas;Password=bpas;SslMode=None";

        public readonly string Name = "bpas_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public string ConnectionString => Server + ";Database=" + Name;

        public TestDatabase()
        {
            Run(Server, "CREATE DATABASE `" + Name + "`");
        }

        public void Dispose()
        {
            Run(Server, "DROP DATABASE IF EXISTS `" + Name + "`");
        }

        /// <summary>
        /// The first column of the rows the query returns, joined with commas; the values go in as
        /// the parameters @p0, @p1 ….
        /// </summary>
        public string Values(string SQL, params object[] Parameters)
        {
            using (MySqlConnection theConnection = new MySqlConnection(ConnectionString))
            using (DbDataReader theReader = Command(theConnection, SQL, Parameters).ExecuteReader())
            {
                List<string> Result = new List<string>();
                while (theReader.Read())
                    Result.Add(theReader.GetValue(0).ToString());
                return string.Join(",", Result);
            }
        }

        private static void Run(string ConnectionString, string SQL)
        {
            using (MySqlConnection theConnection = new MySqlConnection(ConnectionString))
                Command(theConnection, SQL).ExecuteNonQuery();
        }

        /// <summary>
        /// The program's command of the SQL on the connection, which it opens.
        /// </summary>
        private static DbCommand Command(MySqlConnection theConnection, string SQL, params object[] Parameters)
        {
            theConnection.Open();
            return DatabaseManager.CreateCommand(theConnection, DataStoreType.MySQL, SQL, Parameters);
        }
    }
}
