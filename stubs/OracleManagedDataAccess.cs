// Stand-in for Oracle.ManagedDataAccess.Client (ODP.NET). No Oracle driver for net48 is served by a
// package registry and no Oracle server runs here, so this connection cannot open: Open throws,
// saying so. The command holds its text and connection like any DbCommand and fails when run.
using System;
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection : DbConnection
    {
        #region Fields
        private const string NoDriver = "No Oracle driver is available in this build (Oracle.ManagedDataAccess is a stand-in), so an Oracle data store cannot be opened.";
        private string m_ConnectionString;
        #endregion

        #region Constructors
        public OracleConnection(string connectionString)
        {
            m_ConnectionString = connectionString;
        }
        #endregion

        #region DbConnection
        public override string ConnectionString
        {
            get { return m_ConnectionString; }
            set { m_ConnectionString = value; }
        }

        public override string Database => string.Empty;

        public override string DataSource => string.Empty;

        public override string ServerVersion => throw new InvalidOperationException(NoDriver);

        public override ConnectionState State => ConnectionState.Closed;

        /// <summary>
        /// Open always throws NotSupportedException in this stub, so State stays Closed. ODP.NET's
        /// OracleConnection instead opens a session with the server named in the connection string.
        /// </summary>
        public override void Open()
        {
            throw new NotSupportedException(NoDriver);
        }

        public override void Close()
        {
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException(NoDriver);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException(NoDriver);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new OracleCommand { Connection = this };
        }
        #endregion
    }

    public class OracleCommand : DbCommand
    {
        #region Fields
        private const string NotOpen = "The Oracle connection is not open.";
        // Parameters are only held until the command runs (which it cannot): ODBC's plain collection serves.
        private readonly DbParameterCollection m_Parameters = new System.Data.Odbc.OdbcCommand().Parameters;
        #endregion

        #region DbCommand
        public new OracleConnection Connection { get; set; }

        protected override DbConnection DbConnection
        {
            get { return Connection; }
            set { Connection = (OracleConnection)value; }
        }

        public override string CommandText { get; set; }

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbParameterCollection DbParameterCollection => m_Parameters;

        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel()
        {
        }

        public override int ExecuteNonQuery()
        {
            throw new InvalidOperationException(NotOpen);
        }

        public override object ExecuteScalar()
        {
            throw new InvalidOperationException(NotOpen);
        }

        public override void Prepare()
        {
            throw new InvalidOperationException(NotOpen);
        }

        /// <summary>
        /// This stub gives an OdbcParameter where ODP.NET gives an OracleParameter, and it keeps
        /// parameters in an ODBC collection, so parameters made through this command are ODBC ones.
        /// </summary>
        protected override DbParameter CreateDbParameter()
        {
            return new System.Data.Odbc.OdbcParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            throw new InvalidOperationException(NotOpen);
        }
        #endregion
    }
}
