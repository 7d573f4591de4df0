using System;
using BelveNex.Constructs.v11;

namespace BelveNex.Triggers.Stock.Binders.Schedule
{
    /// <summary>
    /// An exclusion period as the schedule runtime reads it: the span from StartDateTime up to
    /// (not including) EndDateTime, in the wall-clock time of whoever is checked against it.
    /// </summary>
    public class ScheduleExclusion
    {
        #region Fields
        private DateTime m_StartDateTime = DateTime.MinValue;
        private DateTime m_EndDateTime = DateTime.MinValue;
        #endregion

        #region Properties
        public DateTime StartDateTime { get { return m_StartDateTime; } }
        public DateTime EndDateTime { get { return m_EndDateTime; } }
        #endregion

        #region Public Methods
        public static ScheduleExclusion FromExclusionPeriod(ExclusionPeriod Period)
        {
            ScheduleExclusion theExclusion = new ScheduleExclusion();
            theExclusion.m_StartDateTime = Period.StartDateTime;
            theExclusion.m_EndDateTime = Period.EndDateTime;
            return theExclusion;
        }
        #endregion
    }
}
