namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The server-wide permissions of a user group; each permission is a bool property whose name
    /// ends in "Permission".
    /// </summary>
    public class SystemPermissionsConstruct : AutomationConstruct
    {
        #region Fields
        private string m_GroupID = string.Empty;
        #endregion

        #region Properties
        public string GroupID { get => m_GroupID; set => m_GroupID = value; }
        #endregion
    }
}
