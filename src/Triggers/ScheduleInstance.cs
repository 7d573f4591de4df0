using System;
using BelveNex.Triggers.Stock.Binders.Schedule;

namespace BelveNex.Triggers.Stock.Runtime.Instances
{
    /// <summary>
    /// Answers whether a moment falls inside an exclusion period.
    /// </summary>
    public static class ScheduleInstance
    {
        #region Public Methods
        /// <summary>
        /// True when Time (its wall-clock value) lies in [StartDateTime, EndDateTime) of the exclusion.
        /// The holiday files are not read: an exclusion made from an ExclusionPeriod holds only its
        /// span, no holiday rule that would need them.
        /// </summary>
        public static bool IsInsideExcludeSchedule(DateTime Time, ScheduleExclusion Exclusion, params string[] HolidayFiles)
        {
            return Time >= Exclusion.StartDateTime && Time < Exclusion.EndDateTime;
        }

        /// <summary>
        /// As above, for the wall-clock time that Time carries (its offset is not applied).
        /// </summary>
        public static bool IsInsideExcludeSchedule(DateTimeOffset Time, ScheduleExclusion Exclusion, params string[] HolidayFiles)
        {
            return IsInsideExcludeSchedule(Time.DateTime, Exclusion, HolidayFiles);
        }
        #endregion
    }
}
