namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The identity of a construct without its content: ID, name, parent, creator, kind and state.
    /// </summary>
    public class AutomationObjectInfoConstruct : AutomationConstruct
    {
        #region Constructors
        public AutomationObjectInfoConstruct()
        {
        }

        public AutomationObjectInfoConstruct(AutomationConstruct Construct)
        {
            ID = Construct.ID;
            Name = Construct.Name;
            ParentID = Construct.ParentID;
            CreatedBy = Construct.CreatedBy;
            Type = Construct.Type;
            Enabled = Construct.Enabled;
        }
        #endregion
    }
}
