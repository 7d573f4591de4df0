using System;
using System.Collections.Generic;

namespace BelveNex.Triggers.Stock.Runtime
{
    /// <summary>
    /// The stock trigger runtime. The host names the trigger types that run by their licence IDs
    /// (SetActiveTriggerLicenseIds; this grants no product licence) and asks for their chains by
    /// name; the schedule trigger's chain is AMSCHEDULETRIGGER.
    /// </summary>
    public class StockRuntimeLibrary : IDisposable
    {
        #region Constants
        private const string SCHEDULE_CHAIN_NAME = "AMSCHEDULETRIGGER";
        private const string SCHEDULE_TRIGGER_LICENSE_ID = "0B1406BC-1418-4BC6-B14F-A47972D0EB5F";
        #endregion

        #region Fields
        private readonly List<string> m_ActiveTriggerLicenseIds = new List<string>();
        #endregion

        #region Public Methods
        public void Initialize()
        {
            m_ActiveTriggerLicenseIds.Clear();
        }

        /// <summary>
        /// Records the licence IDs (separated by commas or semicolons) of the trigger types that run.
        /// </summary>
        public void SetActiveTriggerLicenseIds(string LicenseIds)
        {
            m_ActiveTriggerLicenseIds.Clear();
            foreach (string theID in LicenseIds.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                m_ActiveTriggerLicenseIds.Add(theID.Trim().Trim('{', '}').ToUpperInvariant());
            }
        }

        /// <summary>
        /// A new chain of the named trigger type, which must be among the active ones.
        /// </summary>
        public object InstantiateChain(string ChainName)
        {
            if (!string.Equals(ChainName, SCHEDULE_CHAIN_NAME, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("No stock trigger chain is named " + ChainName + ".", "ChainName");
            if (!m_ActiveTriggerLicenseIds.Contains(SCHEDULE_TRIGGER_LICENSE_ID))
                throw new InvalidOperationException("The schedule trigger is not among the active trigger types.");

            return new ScheduleInstanceChain();
        }

        public void Dispose()
        {
            m_ActiveTriggerLicenseIds.Clear();
        }
        #endregion
    }
}
