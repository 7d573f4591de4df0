namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A server constant every workflow sees as a variable.
    /// </summary>
    public class ConstantConstruct : ObjectConstruct
    {
        #region Fields
        private bool m_Enabled = true;
        private string m_Value = string.Empty;
        #endregion

        #region Properties
        public bool Enabled { get => m_Enabled; set => m_Enabled = value; }
        public string Value { get => m_Value; set => m_Value = value; }
        #endregion
    }
}
