namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The kinds of access a user group can have to an item.
    /// </summary>
    public enum ItemPermissionType
    {
        Modify = 0
    }

    /// <summary>
    /// What the users of a group may do with an item (ConstructID) and what lies under it. Each
    /// permission is a bool property whose name ends in "Permission".
    /// </summary>
    public class ItemPermissionsConstruct : AutomationConstruct
    {
        #region Fields
        private string m_GroupID = string.Empty;
        private string m_ConstructID = string.Empty;
        private bool m_ModifyPermission = false;
        #endregion

        #region Properties
        public string GroupID { get => m_GroupID; set => m_GroupID = value; }
        public string ConstructID { get => m_ConstructID; set => m_ConstructID = value; }
        public bool ModifyPermission { get => m_ModifyPermission; set => m_ModifyPermission = value; }
        #endregion
    }
}
