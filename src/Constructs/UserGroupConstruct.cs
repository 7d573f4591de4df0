/*
 * A user group record holding free-text notes and the IDs of its members; the constructor tags it
 * as a UserGroup construct.
 */
using System.Collections.Generic;

namespace BelveNex.Constructs.v11
{
    public class UserGroupConstruct : AutomationConstruct
    {
        #region Fields
        private string m_Notes = string.Empty;
        /// <summary>
        /// Starts as an empty list rather than null; the setter stores whatever list it is given,
        /// and nothing filters out duplicate IDs.
        /// </summary>
        private List<string> m_UserIDs = new List<string>();
        #endregion

        #region Constructors
        public UserGroupConstruct()
        {
            Type = ConstructType.UserGroup;
        }
        #endregion

        #region Properties
        public string Notes { get => m_Notes; set => m_Notes = value; }
        /// <summary>
        /// The members of the group.
        /// </summary>
        public List<string> UserIDs { get => m_UserIDs; set => m_UserIDs = value; }
        #endregion
    }
}
