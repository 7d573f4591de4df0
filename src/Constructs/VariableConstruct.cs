namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A workflow variable: its kind, value type and initial value, and whether it is a parameter
    /// or private to the workflow.
    /// </summary>
    public class VariableConstruct : ObjectConstruct
    {
        #region Fields
        private GlobalDataType m_DataType = GlobalDataType.Variable;
        private VariableType m_VariableType = VariableType.Text;
        private string m_InitalValue = string.Empty;
        private string m_CurrentValue = string.Empty;
        private bool m_Parameter = false;
        private bool m_Private = false;
        #endregion

        #region Properties
        public GlobalDataType DataType { get => m_DataType; set => m_DataType = value; }
        public VariableType VariableType { get => m_VariableType; set => m_VariableType = value; }
        public string InitalValue { get => m_InitalValue; set => m_InitalValue = value; }
        public string CurrentValue { get => m_CurrentValue; set => m_CurrentValue = value; }
        /// <summary>
        /// True when the variable is a parameter a parent workflow hands in.
        /// </summary>
        public bool Parameter { get => m_Parameter; set => m_Parameter = value; }
        /// <summary>
        /// True when the variable is not handed back to a parent workflow.
        /// </summary>
        public bool Private { get => m_Private; set => m_Private = value; }
        #endregion
    }
}
