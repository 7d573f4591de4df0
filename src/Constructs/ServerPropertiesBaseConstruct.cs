namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The data store settings every server keeps in its settings file. The defaults fit the local
    /// MariaDB (scripts/mariadb-start.sh).
    /// </summary>
    public class ServerPropertiesBaseConstruct
    {
        #region Fields
        private DataStoreType m_DataStore = DataStoreType.MySQL;
        private string m_ConnectionString = "Server=127.0.0.1;Port=3306;Database=bpas;User ID=bpas;Password=bpas;SslMode=None";
        #endregion

        #region Properties
        public DataStoreType DataStore { get => m_DataStore; set => m_DataStore = value; }
        public string ConnectionString { get => m_ConnectionString; set => m_ConnectionString = value; }
        #endregion
    }
}
