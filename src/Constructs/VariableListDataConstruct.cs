namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The variables of a running workflow or item as the variable engine serializes them, and the
    /// names of the constants it holds.
    /// </summary>
    public class VariableListDataConstruct
    {
        #region Fields
        private string m_Base64Serialization = null;
        private string m_PersistantConstantList = string.Empty;
        #endregion

        #region Properties
        /// <summary>
        /// The variable engine's serialized variables, Base64 encoded; null when none were taken.
        /// </summary>
        public string Base64Serialization { get => m_Base64Serialization; set => m_Base64Serialization = value; }
        /// <summary>
        /// The constant names, one per line.
        /// </summary>
        public string PersistantConstantList { get => m_PersistantConstantList; set => m_PersistantConstantList = value; }
        #endregion
    }
}
