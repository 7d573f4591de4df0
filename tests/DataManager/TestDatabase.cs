using System;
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
        /// The first column of the rows the query returns, joined with commas.
        /// </summary>
        public string Values(string SQL)
        {
            using (MySqlConnection theConnection = new MySqlConnection(ConnectionString))
            {
                theConnection.Open();
                using (System.Data.Common.DbDataReader theReader = new MySqlCommand(SQL, theConnection).ExecuteReader())
                {
                    System.Collections.Generic.List<string> Result = new System.Collections.Generic.List<string>();
                    while (theReader.Read())
                        Result.Add(theReader.GetValue(0).ToString());
                    return string.Join(",", Result);
                }
            }
        }

        private static void Run(string ConnectionString, string SQL)
        {
            using (MySqlConnection theConnection = new MySqlConnection(ConnectionString))
            {
                theConnection.Open();
                new MySqlCommand(SQL, theConnection).ExecuteNonQuery();
            }
        }
    }
}
