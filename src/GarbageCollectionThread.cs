using System;
using System.Threading;
using BelveNex.Utilities.v11;
using BelveNex.Constructs.v11;
using System.Diagnostics;

namespace BelveNex.BPAServer.Execution
{
    /// <summary>
    /// Forces a full collection when the process working set is above 750 MB, at most once every 15
    /// minutes. It checks every 5 minutes.
    /// </summary>
    public class GarbageCollectionThread : ThreadBase
    {
        private const int FREQUENCY = 5 * 60; //in seconds
        private const int GC_INTERVAL = 15; //in minutes
        protected const int KILOBYTE = 1024;

        #region Fields
        public string EventLogSourceName = string.Empty;
        private DateTime LastGC = DateTime.MinValue;
        #endregion

        public GarbageCollectionThread()
        {
            m_ThreadName = "Garbage Collection Thread";
            m_ThreadPriority = System.Threading.ThreadPriority.Highest;
        }

        protected override void DoWorkHere()
        {
            //ideally, BPA Server should use less than 750MB of memory. if it is using more than 750MB of memory,
            //we want to run System.GC.Collect to force memory cleanup, but only if we haven't ran it in the last
            //15 minutes(we can assume that memory usage shouldn't have grown too much in that timeframe)

            long MemoryThreshold = 750 * KILOBYTE * KILOBYTE; //750MB in bytes
            // If the counter read fails, this stays 0, so no collection is forced in that round.
            long WorkingSetKB = 0;

            using (Process Proc = Process.GetCurrentProcess())
            {
                try
                {
                    using (PerformanceCounter WorkingSetPC = new PerformanceCounter("Process", "Working Set", Proc.ProcessName))
                    {
                        //working set:value is in kilobytes (not bytes)
                        WorkingSetKB = WorkingSetPC.RawValue / KILOBYTE;
                    }
                }
                catch { }
            }

            try
            {
                // Both sides are in KB: 750 * 1024 * 1024 / 1024 = 768000 KB.
                if (WorkingSetKB > MemoryThreshold / KILOBYTE)
                {
                    // LastGC starts at MinValue, so the first time the limit is exceeded the
                    // collection happens immediately.
                    if (DateTime.Now > LastGC.AddMinutes(GC_INTERVAL))
                    {
                        GC.Collect(2, GCCollectionMode.Forced);
                        LastGC = DateTime.Now;
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    ExceptionManager.HandleServerException(EventLogSourceName, ex);
                }
                catch { }
            }

            for (int i = 0; i < FREQUENCY && !m_Terminated; i++) Thread.Sleep(1000);//1 sec
        }
    }
}
