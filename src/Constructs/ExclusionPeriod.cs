using System;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A period in which a construct (ParentID) may not run or fire.
    /// </summary>
    public class ExclusionPeriod : ObjectConstruct
    {
        #region Fields
        private DateTime m_StartDateTime = DateTime.MinValue;
        private DateTime m_EndDateTime = DateTime.MinValue;
        #endregion

        #region Properties
        public DateTime StartDateTime { get => m_StartDateTime; set => m_StartDateTime = value; }
        public DateTime EndDateTime { get => m_EndDateTime; set => m_EndDateTime = value; }
        #endregion
    }
}
