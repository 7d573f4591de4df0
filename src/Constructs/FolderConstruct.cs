/*
 * An AutomationConstruct with no data of its own beyond the FolderConstruct Type its constructor
 * sets.
 */
namespace BelveNex.Constructs.v11
{
    public class FolderConstruct : AutomationConstruct
    {
        #region Constructors
        public FolderConstruct()
        {
            Type = ConstructType.FolderConstruct;
        }
        #endregion
    }
}
