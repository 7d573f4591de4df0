using System;
using BelveNex.Utilities.v11;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// Root of every stored construct: its ID, name, parent (folder or owner) and creator.
    /// </summary>
    public class ObjectConstruct
    {
        #region Fields
        private string m_ID = string.Empty;
        private string m_Name = string.Empty;
        private string m_ParentID = string.Empty;
        private string m_CreatedBy = string.Empty;
        #endregion

        #region Properties
        public string ID { get => m_ID; set => m_ID = value; }
        public string Name { get => m_Name; set => m_Name = value; }
        public string ParentID { get => m_ParentID; set => m_ParentID = value; }
        public string CreatedBy { get => m_CreatedBy; set => m_CreatedBy = value; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gives the construct a new ID, a GUID in braces and upper case, e.g.
        /// {D861132E-8459-4201-A487-7349CA0AAA80}.
        /// </summary>
        public void NewID()
        {
            m_ID = InfoManager.NewGUID();
        }
        #endregion
    }
}
