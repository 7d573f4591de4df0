/*
 * Checks that a log trimming thread sends each log table a delete filter whose cutoff comes from
 * that table's own time frame and count, and that no call is made for a table set to Never. A
 * RealProxy stands in for the data manager interface and records the first argument of each call
 * by method name. The test starts the thread and polls until the audit call arrives, then stops
 * it. It then parses each recorded filter and compares its cutoff with the expected time in UTC,
 * under both the default culture and th-TH.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.Constructs.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Utilities
{
    public class LogTrimmingThreadTests
    {
        /// <summary>
        /// Records each data manager call as method name and first argument.
        /// </summary>
        private class RecordingDataManager : RealProxy
        {
            /// <summary>
            /// Keyed by method name, so a repeated call keeps only its latest argument; the
            /// trimming thread writes here while the test reads it.
            /// </summary>
            public readonly Dictionary<string, string> Calls = new Dictionary<string, string>();

            public RecordingDataManager() : base(typeof(IBPAServerDataManager)) { }

            public override IMessage Invoke(IMessage msg)
            {
                // Assumes every proxied method has a string first argument, since GetArg(0) is
                // cast to string.
                IMethodCallMessage call = (IMethodCallMessage)msg;
                lock (Calls) Calls[call.MethodName] = (string)call.GetArg(0);
                // A ReturnMessage with a null return value and no out arguments completes the call
                // without reaching any database.
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("th-TH")]
        public void TrimsEachTableByItsOwnTimeFrame(string ServerCulture)
        {
            ServerPropertiesConstruct properties = new ServerPropertiesConstruct();
            properties.TrimTimeFrame = LogDatabaseTrimType.Never;
            properties.TrimCount = 1;
            properties.InstancesTrimTimeFrame = LogDatabaseTrimType.Hours;
            properties.InstancesTrimCount = 5;
            properties.TaskStepsTrimTimeFrame = LogDatabaseTrimType.Days;
            properties.TaskStepsTrimCount = 7;
            properties.AuditEventsTrimTimeFrame = LogDatabaseTrimType.Months;
            properties.AuditEventsTrimCount = 2;

            RecordingDataManager recorder = new RecordingDataManager();
            LogTrimmingThread thread = new LogTrimmingThread();
            thread.ServerProperties = properties;
            thread.DataManager = (IBPAServerDataManager)recorder.GetTransparentProxy();

            // The thread takes the culture the server runs under (here a Buddhist calendar).
            DateTime now = DateTime.Now;
            // DefaultThreadCurrentCulture applies to threads created afterwards, so it must be set
            // before Start; null leaves the system default in place.
            CultureInfo.DefaultThreadCurrentCulture = ServerCulture == null ? null : new CultureInfo(ServerCulture);
            try
            {
                thread.Start();
                // Polls at most 100 times at 50 ms, about five seconds; if ClearAuditEvents never
                // arrives, the indexer below throws KeyNotFoundException.
                for (int i = 0; i < 100 && !recorder.Calls.ContainsKey("ClearAuditEvents"); i++) Thread.Sleep(50);
                thread.Stop();
            }
            finally
            {
                // Reset in finally so later tests do not inherit the Thai culture.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }

            Assert.False(recorder.Calls.ContainsKey("ClearExecutionEvents"));
            AssertCutoff(recorder.Calls["ClearInstances"], "StartDateTime", now.AddHours(-5));
            AssertCutoff(recorder.Calls["ClearTaskStepEvents"], "LastChanged", now.AddDays(-7));
            AssertCutoff(recorder.Calls["ClearAuditEvents"], "EventDateTime", now.AddMonths(-2));
        }

        private static void AssertCutoff(string where, string column, DateTime expectedLocal)
        {
            // The filter must read "Column" < 'yyyy-MM-dd HH:mm:ss', e.g. "StartDateTime" < '…'.
            string prefix = "\"" + column + "\" < '";
            Assert.StartsWith(prefix, where);
            // Parsing with the invariant culture means a year written in the Buddhist calendar
            // would land far outside the allowed range.
            DateTime cutoff = DateTime.ParseExact(where.Substring(prefix.Length).TrimEnd('\''), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Allows 1 second early and 5 seconds late, because now is read before the thread
            // starts and the filter carries whole seconds only.
            Assert.InRange((cutoff - expectedLocal.ToUniversalTime()).TotalSeconds, -1, 5);
        }
    }
}
