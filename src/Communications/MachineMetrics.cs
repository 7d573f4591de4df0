using System.Diagnostics;

namespace BelveNex.Messages.WCF
{
    /// <summary>
    /// The machine-wide performance counters that ExecutionServerMetrics.GatherMetrics reads. A
    /// counter gives its first real value on its second read, so the gatherer keeps them between samples.
    /// </summary>
    public static class MachineMetrics
    {
        /// <summary>
        /// Total processor time of all processors, in percent.
        /// </summary>
        public static PerformanceCounter InitTotalCPUCounter()
        {
            return new PerformanceCounter("Processor", "% Processor Time", "_Total");
        }

        /// <summary>
        /// Available physical memory in bytes (under Mono its own "Mono Memory" category answers).
        /// </summary>
        public static PerformanceCounter InitFreeRAMCounter()
        {
            if (PerformanceCounterCategory.Exists("Mono Memory"))
                return new PerformanceCounter("Mono Memory", "Available Physical Memory");
            return new PerformanceCounter("Memory", "Available Bytes");
        }
    }
}
