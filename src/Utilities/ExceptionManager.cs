/*
 * Writes an exception's full text to the event log as an Error entry, under a given source or the
 * default one; all three methods end in the same call.
 */
using System;
using System.Diagnostics;

namespace BelveNex.Utilities.v11
{
    /// <summary>
    /// Reports exceptions as Error entries of the event log, through
    /// StringManager.GuardedWriteToEventLog, so reporting never throws.
    /// </summary>
    public class ExceptionManager
    {
        #region Constants
        public const string DEFAULT_EVENT_LOG_SOURCE = "Belvenex Execution Server 2022";
        #endregion

        #region Public Methods
        public static void HandleServerException(string EventLogSourceName, Exception theException)
        {
            // ToString gives the exception's type, message, inner exceptions and stack trace, not
            // only Message.
            StringManager.GuardedWriteToEventLog(EventLogSourceName, theException.ToString(), EventLogEntryType.Error);
        }

        public static void HandleServerException(Exception theException)
        {
            HandleServerException(DEFAULT_EVENT_LOG_SOURCE, theException);
        }

        public static void HandleException(string EventLogSourceName, Exception theException)
        {
            // Reports exactly as HandleServerException does.
            HandleServerException(EventLogSourceName, theException);
        }
        #endregion
    }
}
