using System;
using System.Diagnostics;
using System.Runtime.Serialization;

using BelveNex.Communications.Server;

namespace BelveNex.Messages.WCF
{
    /// <summary>
    /// Who gathered the metrics of a NotifyOfMetricsReportedRequestMessage.
    /// </summary>
    public enum MetricsSource
    {
        ExecutionServer = 0,
        Agent
    }

    /// <summary>
    /// One sample of the server's load: the machine's CPU and free memory (from the counters the
    /// gatherer hands in), this process's CPU, memory, handles and threads, and the instance counts
    /// the metrics thread fills in. WorkingSet and PrivateMemory are in bytes, FreeRAM in KB.
    /// </summary>
    [KnownType(typeof(AgentMetrics))]
    public class ExecutionServerMetrics
    {
        #region Fields
        /// <summary>
        /// The process's processor time at the last sample, so each sample's CPUPercentage covers
        /// the time since the one before.
        /// </summary>
        private static DateTime m_LastSampleTime = DateTime.MinValue;
        private static TimeSpan m_LastProcessorTime = TimeSpan.Zero;
        private static readonly object m_SampleLock = new object();
        #endregion

        #region Public Properties
        public DateTime TimeStamp { get; set; }
        public string Uptime { get; set; }

        public int TotalCPUPercentage { get; set; }
        public long FreeRAM { get; set; }

        public int CPUPercentage { get; set; }
        public long WorkingSet { get; set; }
        public long PrivateMemory { get; set; }
        public int HandleCount { get; set; }
        public int ThreadCount { get; set; }

        public int ConnectedAgentsCount { get; set; }
        public bool GlobalTriggeringEnabled { get; set; }

        public int WorkflowInstanceCount { get; set; }
        public int PeakWorkflowInstanceCount { get; set; }
        public long LifetimeWorkflowInstanceCount { get; set; }
        public long QueuedWorkflowInstanceCount { get; set; }

        public int TaskInstanceCount { get; set; }
        public int PeakTaskInstanceCount { get; set; }
        public long LifetimeTaskInstanceCount { get; set; }
        public int QueuedTaskInstanceCount { get; set; }

        public int ProcessInstanceCount { get; set; }
        public int PeakProcessInstanceCount { get; set; }
        public long LifetimeProcessInstanceCount { get; set; }

        /// <summary>
        /// The machine's available memory in bytes (MachineMetrics.InitFreeRAMCounter); owned by the gatherer.
        /// </summary>
        [IgnoreDataMember]
        public PerformanceCounter FreeRAMCounter { get; set; }

        /// <summary>
        /// The machine's total processor time in percent (MachineMetrics.InitTotalCPUCounter); owned by the gatherer.
        /// </summary>
        [IgnoreDataMember]
        public PerformanceCounter TotalCPUCounter { get; set; }
        #endregion

        #region Public Methods
        public void SetUptime(TimeSpan theUptime)
        {
            Uptime = theUptime.ToString(@"d\.hh\:mm\:ss");
        }

        /// <summary>
        /// Reads the machine counters (when handed in) and this process's figures.
        /// </summary>
        public void GatherMetrics()
        {
            if (TotalCPUCounter != null)
                TotalCPUPercentage = (int)Math.Round(TotalCPUCounter.NextValue());
            if (FreeRAMCounter != null)
                FreeRAM = (long)FreeRAMCounter.NextValue() / 1024;

            DateTime theNow = DateTime.UtcNow;
            TimeSpan theProcessorTime;
            using (Process theProcess = Process.GetCurrentProcess())
            {
                WorkingSet = theProcess.WorkingSet64;
                PrivateMemory = theProcess.PrivateMemorySize64;
                HandleCount = theProcess.HandleCount;
                ThreadCount = theProcess.Threads.Count;
                theProcessorTime = theProcess.TotalProcessorTime;
            }

            lock (m_SampleLock)
            {
                double theElapsed = (theNow - m_LastSampleTime).TotalMilliseconds * Environment.ProcessorCount;
                if (m_LastSampleTime != DateTime.MinValue && theElapsed > 0)
                    CPUPercentage = (int)Math.Round(Math.Min(100.0, (theProcessorTime - m_LastProcessorTime).TotalMilliseconds * 100.0 / theElapsed));
                m_LastSampleTime = theNow;
                m_LastProcessorTime = theProcessorTime;
            }
        }

        /// <summary>
        /// Lets go of the counters; they stay with the gatherer, which reuses them.
        /// </summary>
        public void CleanUp()
        {
            FreeRAMCounter = null;
            TotalCPUCounter = null;
        }
        #endregion
    }

    /// <summary>
    /// The metrics an agent reports about its own machine; the server tags them with the agent's ID.
    /// </summary>
    public class AgentMetrics : ExecutionServerMetrics
    {
        public string AgentID { get; set; }
    }

    /// <summary>
    /// Metrics reported by an agent (to the server) or by the server (to the management clients).
    /// </summary>
    public class NotifyOfMetricsReportedRequestMessage : MessageBase
    {
        public MetricsSource MetricsSource { get; set; }
        public ExecutionServerMetrics Metrics { get; set; }
    }
}
