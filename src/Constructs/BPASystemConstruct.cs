namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The data store's system record: the schema version the data was last brought to.
    /// </summary>
    public class BPASystemConstruct : AutomationConstruct
    {
        #region Fields
        private string m_SchemaVersion = string.Empty;
        #endregion

        #region Properties
        public string SchemaVersion { get => m_SchemaVersion; set => m_SchemaVersion = value; }
        #endregion
    }
}
