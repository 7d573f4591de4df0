namespace BelveNex.Constructs.v11
{
    public class UserGroupConstruct : AutomationConstruct
    {
        #region Fields
        private string m_Notes = string.Empty;
        #endregion

        #region Constructors
        public UserGroupConstruct()
        {
            Type = ConstructType.UserGroup;
        }
        #endregion

        #region Properties
        public string Notes { get => m_Notes; set => m_Notes = value; }
        #endregion
    }
}
