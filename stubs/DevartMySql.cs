// Stand-in for Devart.Data.MySql (dotConnect for MySQL), which no package registry serves.
// MySqlConnection and MySqlCommand keep the Devart names the program uses and hand every call on
// to the MySqlConnector package (MIT), which runs under Mono (use SslMode=None there).
using System.Data;
using System.Data.Common;
using Connector = MySqlConnector;

namespace Devart.Data.MySql
{
    public class MySqlConnection : DbConnection
    {
        #region Fields
        internal readonly Connector.MySqlConnection m_Inner;
        #endregion

        #region Constructors
        public MySqlConnection(string connectionString)
        {
            m_Inner = new Connector.MySqlConnection();
            ConnectionString = connectionString;
        }
        #endregion

        #region DbConnection
        public override string ConnectionString
        {
            get { return m_Inner.ConnectionString; }
            // The program uses no System.Transactions, but Mono's WCF leaves ambient transactions
            // on the threads that open its channels; a connection must not enlist in them.
            set { m_Inner.ConnectionString = new Connector.MySqlConnectionStringBuilder(value ?? string.Empty) { AutoEnlist = false }.ConnectionString; }
        }

        public override string Database => m_Inner.Database;

        public override string DataSource => m_Inner.DataSource;

        public override string ServerVersion => m_Inner.ServerVersion;

        public override ConnectionState State => m_Inner.State;

        public override int ConnectionTimeout => m_Inner.ConnectionTimeout;

        public override void Open()
        {
            m_Inner.Open();
        }

        public override void Close()
        {
            m_Inner.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            m_Inner.ChangeDatabase(databaseName);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // Gives MySqlConnector's transaction object, unlike Devart, whose connection hands out
            // its own MySqlTransaction type; casting the result to a Devart type would fail.
            return m_Inner.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new MySqlCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_Inner.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
    }

    public class MySqlCommand : DbCommand
    {
        #region Fields
        private readonly Connector.MySqlCommand m_Inner = new Connector.MySqlCommand();
        private MySqlConnection m_Connection;
        #endregion

        #region Constructors
        public MySqlCommand()
        {
        }
        #endregion

        #region DbCommand
        public new MySqlConnection Connection
        {
            get { return m_Connection; }
            set
            {
                m_Connection = value;
                m_Inner.Connection = value?.m_Inner;
            }
        }

        protected override DbConnection DbConnection
        {
            get { return m_Connection; }
            set { Connection = (MySqlConnection)value; }
        }

        public override string CommandText
        {
            get { return m_Inner.CommandText; }
            set { m_Inner.CommandText = value; }
        }

        public override int CommandTimeout
        {
            get { return m_Inner.CommandTimeout; }
            set { m_Inner.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return m_Inner.CommandType; }
            set { m_Inner.CommandType = value; }
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return m_Inner.UpdatedRowSource; }
            set { m_Inner.UpdatedRowSource = value; }
        }

        protected override DbParameterCollection DbParameterCollection => m_Inner.Parameters;

        protected override DbTransaction DbTransaction
        {
            get { return m_Inner.Transaction; }
            set { m_Inner.Transaction = (Connector.MySqlTransaction)value; }
        }

        public override void Cancel()
        {
            m_Inner.Cancel();
        }

        public override int ExecuteNonQuery()
        {
            return m_Inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return m_Inner.ExecuteScalar();
        }

        public override void Prepare()
        {
            m_Inner.Prepare();
        }

        protected override DbParameter CreateDbParameter()
        {
            // Gives MySqlConnector's parameter type, not Devart's MySqlParameter, so Devart-only
            // parameter members are not available.
            return m_Inner.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // Gives MySqlConnector's data reader rather than Devart's MySqlDataReader; code must
            // use only the DbDataReader members.
            return m_Inner.ExecuteReader(behavior);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_Inner.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
    }
}
