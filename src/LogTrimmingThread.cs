/*
 * Trims four log tables by age on a background thread: execution events, instances, task step
 * events and audit events. Each call of DoWorkHere reads a time frame and a count for each table
 * from the server properties. It turns them into a where clause through GenerateWhereClause and
 * passes any non-empty clause to the matching DataManager call. ServerProperties and DataManager
 * must be set before the work runs. After the four trims it waits up to an hour, checking for
 * termination once a second.
 */
using System;
using System.Globalization;
using System.Threading;

using BelveNex.Utilities.v11;
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.Constructs.v11;

namespace BelveNex.BPAServer.Execution
{
    public class LogTrimmingThread : ThreadBase
    {
        #region Delegates & Events
        public delegate void OnExecutionEventTableLimitExceededEvent();
        public event OnExecutionEventTableLimitExceededEvent OnExecutionEventTableLimitExceeded = null;
        #endregion

        #region Properties
        /// <summary>
        /// Write-only; the value is read again on each DoWorkHere call, so a new construct set here
        /// takes effect on the next pass.
        /// </summary>
        public ServerPropertiesConstruct ServerProperties { set { m_ServerProperties = value; } }
        #endregion

        #region Fields
        ServerPropertiesConstruct m_ServerProperties = null;

        public IBPAServerDataManager DataManager = null;

        private int SecondsPerHour = 3600;
        #endregion

        public LogTrimmingThread()
        {
            m_ThreadName = "Log Trimming Thread";
            m_ThreadPriority = System.Threading.ThreadPriority.Lowest;
        }

        protected override void DoWorkHere()
        {
            string where = string.Empty;

            where = GenerateWhereClause(m_ServerProperties.TrimTimeFrame, m_ServerProperties.TrimCount, "StartDateTime");

            // An empty clause means Never, or an unlisted frame, for this table; skipping the call
            // leaves the table untouched. A failing delete is swallowed so the remaining tables
            // are still trimmed.
            if (where != string.Empty)
            {
                try
                {
                    DataManager.ClearExecutionEvents(where);
                }
                catch
                {}
            }

            where = GenerateWhereClause(m_ServerProperties.InstancesTrimTimeFrame, m_ServerProperties.InstancesTrimCount, "StartDateTime");

            if (where != string.Empty)
            {
                try
                {
                    DataManager.ClearInstances(where);
                }
                catch
                {}
            }

            where = GenerateWhereClause(m_ServerProperties.TaskStepsTrimTimeFrame, m_ServerProperties.TaskStepsTrimCount, "LastChanged");

            // Task step rows are aged by their LastChanged column, unlike the first two tables,
            // which use StartDateTime; audit events below use EventDateTime.
            if (where != string.Empty)
            {
                try
                {
                    DataManager.ClearTaskStepEvents(where);
                }
                catch
                {}
            }

            where = GenerateWhereClause(m_ServerProperties.AuditEventsTrimTimeFrame, m_ServerProperties.AuditEventsTrimCount, "EventDateTime");

            if (where != string.Empty)
            {
                try
                {
                    DataManager.ClearAuditEvents(where);
                }
                catch
                { }
            }

            // The hour-long wait is split into one-second sleeps so that termination is noticed
            // within about a second instead of at the end of the hour. Returning here skips
            // nothing, as the trims for this pass are already done.
            for (int i = 0; i < SecondsPerHour; i++)
            {
                if (m_Terminated) return;

                Thread.Sleep(1000);//1 sec
            }
        }

        /// <summary>
        /// Returns an empty string for Never, or for an unlisted frame, and the caller then skips
        /// that table. The cutoff is local now minus the count, converted to UTC. For example, Days
        /// with a count of 7 gives the column name quoted, then less than the UTC time of one week
        /// ago, in the format yyyy-MM-dd HH:mm:ss, written in the invariant culture whatever the
        /// server's culture.
        /// </summary>
        private string GenerateWhereClause(LogDatabaseTrimType TrimTimeFrame, int TrimCount, string ColumnName)
        {
            string where = string.Empty;
            DateTime now, utcNow;
            switch (TrimTimeFrame)
            {
                case LogDatabaseTrimType.Never:
                    break;

                case LogDatabaseTrimType.Hours:
                    now = DateTime.Now;
                    now = now.AddHours(-TrimCount);
                    utcNow = now.ToUniversalTime();
                    where = string.Format("\"{1}\" < '{0}'", utcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), ColumnName);
                    break;

                case LogDatabaseTrimType.Days:
                    now = DateTime.Now;
                    now = now.AddDays(-TrimCount);
                    utcNow = now.ToUniversalTime();
                    where = string.Format("\"{1}\" < '{0}'", utcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), ColumnName);
                    break;

                case LogDatabaseTrimType.Months:
                    now = DateTime.Now;
                    // AddMonths clamps to the last valid day: with a count of 1 on March 31 the
                    // cutoff is the last day of February, not a date rolled over into March.
                    now = now.AddMonths(-TrimCount);
                    utcNow = now.ToUniversalTime();
                    where = string.Format("\"{1}\" < '{0}'", utcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), ColumnName);
                    break;
            }

            return where;
        }
    }
}
