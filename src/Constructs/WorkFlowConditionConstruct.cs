namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A workflow item whose expression the server evaluates itself (an inline condition).
    /// </summary>
    public class WorkFlowConditionConstruct : WorkFlowItemConstruct
    {
        #region Fields
        private string m_Expression = string.Empty;
        #endregion

        #region Constructors
        public WorkFlowConditionConstruct()
        {
            ConstructType = ConstructType.Condition;
        }
        #endregion

        #region Properties
        public string Expression { get => m_Expression; set => m_Expression = value; }
        #endregion
    }
}
