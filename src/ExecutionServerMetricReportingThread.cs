/*
 * A ThreadBase subclass whose DoWorkHere gathers a snapshot of machine counters, process figures,
 * connected-agent count and workflow, task and process counts into an ExecutionServerMetrics. It
 * publishes the snapshot as LatestMetrics, cleans up the previous one, and broadcasts the new one
 * to Management clients through CommBridge. A debug XML file beside the executable can set the
 * thread priority and disable the thread at construction, and it can switch per-cycle metrics
 * logging and timing profiling, which are re-read every 60 successful cycles. CommBridge, the
 * managers and EventLogSourceName are public fields a caller assigns before the thread runs. When
 * the working set passes a threshold, the thread forces a full garbage collection at most once
 * every 15 minutes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using BelveNex.BPAServer.DataManager.v11;
using BelveNex.CommunicationBridge;
using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF;
using BelveNex.Triggers.Runtime;
using BelveNex.Utilities.v11;

namespace BelveNex.BPAServer.Execution
{
    public class ExecutionServerMetricReportingThread : ThreadBase
    {
        private const bool ENABLE_METRICS_LOGGING_DEFAULT = false;
        private const bool ENABLE_METRICSTHREAD_PROFILING_DEFAULT = false;
        private const string METRICS_LOGGING_FILENAME_DEFAULT = "[BPAS_EXEC.exe - Metrics]";
        private const string METRICSTHREAD_PROFILING_FILENAME_DEFAULT = "[BPAS_EXEC.exe - Metrics thread profile]";
        /// <summary>
        /// Seconds per cycle; with 1 the closing loop sleeps only what is left of a single second.
        /// </summary>
        private const int FREQUENCY = 1; //Seconds
        /// <summary>
        /// Written once before the first metrics log line; its bracketed groups follow the format
        /// string in DoWorkHere, which adds an uptime group the header does not name.
        /// </summary>
        private const string HEADER = "\r\n\r\nDate Time " +
                                      "[Total CPU %, Free KB] " +
                                      "[Process CPU %, Process Working Set KB, Process Private Working Set KB, Process Handles, Process Threads] " +
                                      "[# Agents Connected] " +
                                      "[# Current Running Workflows, # Peak Running Workflows, # Lifetime Workflows, # Queued Workflows]" +
                                      "\r\n\r\n";
        /// <summary>
        /// Minimum minutes between two forced garbage collections.
        /// </summary>
        private const int GC_INTERVAL = 15; //Minutes

        #region Declarations

        public delegate void OnShutdownWCFRequestedEvent();
        
        // Events
        public event OnShutdownWCFRequestedEvent OnShutdownWCFRequested = null;

        // General
        public TaskManager TaskManager = null;
        public ProcessManager ProcessManager = null;
        public WorkflowManager WorkflowManager = null;
        public bool GlobalTriggeringEnabled = false;

        // Higher level
        public CommunicationBridgeBase CommBridge = null;

        // General
        public string EventLogSourceName = string.Empty;

        /// <summary>
        /// Uptime is measured from construction of this object.
        /// </summary>
        private DateTime m_StartTime = DateTime.UtcNow;
        /// <summary>
        /// When more than a minute has passed since this time, that cycle's log lines gain an
        /// uptime field and the time is reset, so uptime appears about once a minute.
        /// </summary>
        private DateTime m_LastUpdate = DateTime.UtcNow;
        /// <summary>
        /// Passed by ref to AppendLineToFile together with a header, one flag per output file.
        /// </summary>
        private bool m_Logging_FirstLine = true;
        private bool m_Profiling_FirstLine = true;

        /// <summary>
        /// Created once in the constructor and handed to every snapshot, so every cycle reuses the
        /// same counters.
        /// </summary>
        private System.Diagnostics.PerformanceCounter m_TotalCPUCounter = null;
        private System.Diagnostics.PerformanceCounter m_FreeRAMCounter = null;

        private System.Diagnostics.Stopwatch theStopwatch = null;
        public ExecutionServerMetrics LatestMetrics = null;
        /// <summary>
        /// MinValue lets the first over-threshold cycle collect at once.
        /// </summary>
        private DateTime LastGC = DateTime.MinValue;

        private string CONFIG_FILE = string.Format("{0}{1}", InfoManager.GetExePath(), "BPAS_EXEC.debug.xml");
        /// <summary>
        /// Cycle counter kept modulo 60; at 0 the logging options are re-read from the debug file.
        /// </summary>
        private int m_CheckTagsCount = 0;
        /// <summary>
        /// These logging options are replaced on every re-read.
        /// </summary>
        private bool ENABLE_METRICS_LOGGING = false;
        private string METRICS_LOGGING_FILENAME = METRICS_LOGGING_FILENAME_DEFAULT;
        private bool ENABLE_METRICSTHREAD_PROFILING = false;
        private string METRICSTHREAD_PROFILING_FILENAME = METRICSTHREAD_PROFILING_FILENAME_DEFAULT;

        #endregion


        #region Constructors

        public ExecutionServerMetricReportingThread()
        {
            m_ThreadName = "Metric Reporting Thread";

            // Check to see if we are going to set the efficiency of this thread to low
            if (File.Exists(CONFIG_FILE))
            {
                string contents = FileUtilities.ReadAllText(CONFIG_FILE);
                string value = string.Empty;

                value = InfoManager.GetXmlElementValue(contents, "MetricsThreadPriority").ToLower();
                // An unrecognized or missing value leaves m_ThreadPriority as set by the base
                // class.
                switch (value)
                {
                    case "abovenormal":
                        {
                            m_ThreadPriority = System.Threading.ThreadPriority.AboveNormal;
                            break;
                        }
                    case "highest":
                        {
                            m_ThreadPriority = System.Threading.ThreadPriority.Highest;
                            break;
                        }
                    case "normal":
                        {
                            m_ThreadPriority = System.Threading.ThreadPriority.Normal;
                            break;
                        }
                    case "lowest":
                        {
                            m_ThreadPriority = System.Threading.ThreadPriority.Lowest;
                            break;
                        }
                    case "belownormal":
                        {
                            m_ThreadPriority = System.Threading.ThreadPriority.BelowNormal;
                            break;
                        }
                }

                value = InfoManager.GetXmlElementValue(contents, "DisableMetricsThread").ToLower();
                if (value == "true")
                {
                    // Marks the thread terminated before any cycle, which also skips the closing
                    // sleep loop.
                    m_Terminated = true;
                }
            }

            theStopwatch = new System.Diagnostics.Stopwatch();

            m_TotalCPUCounter = MachineMetrics.InitTotalCPUCounter();
            m_FreeRAMCounter = MachineMetrics.InitFreeRAMCounter();
        }

        #endregion

        #region Thread Logic

        protected override void DoWorkHere()
        {
            // Equals 750 × 1024 × 1024 and is compared directly with the snapshot's WorkingSet
            // value.
            long largestMemoryThreshold = 786432000;
            TimeSpan profilingInterval = new TimeSpan(0, 1, 0);
            TimeSpan profilingSpan = TimeSpan.Zero;
            ExecutionServerMetrics newMetrics = null;

            //Check if we need to re-read the config file for the logging options
            if (m_CheckTagsCount == 0)
            {
                if (File.Exists(CONFIG_FILE))
                {
                    string contents = FileUtilities.ReadAllText(CONFIG_FILE);
                    string value = string.Empty;

                    value = InfoManager.GetXmlElementValue(contents, "EnableMetricsLogging").ToLower();
                    if (value == "true") ENABLE_METRICS_LOGGING = true;
                    else ENABLE_METRICS_LOGGING = false;
                    // With the file present, the filename is taken as returned, with no fallback
                    // to the default.
                    value = InfoManager.GetXmlElementValue(contents, "MetricsLoggingFilename");
                    METRICS_LOGGING_FILENAME = value;

                    value = InfoManager.GetXmlElementValue(contents, "EnableMetricsThreadProfiling").ToLower();
                    if (value == "true") ENABLE_METRICSTHREAD_PROFILING = true;
                    else ENABLE_METRICSTHREAD_PROFILING = false;
                    value = InfoManager.GetXmlElementValue(contents, "MetricsThreadProfilingFilename");
                    METRICSTHREAD_PROFILING_FILENAME = value;
                }
                else
                {
                    // Without the file the defaults return, so deleting it turns both outputs off
                    // at the next re-read.
                    ENABLE_METRICS_LOGGING = ENABLE_METRICS_LOGGING_DEFAULT;
                    METRICS_LOGGING_FILENAME = METRICS_LOGGING_FILENAME_DEFAULT;
                    ENABLE_METRICSTHREAD_PROFILING = ENABLE_METRICSTHREAD_PROFILING_DEFAULT;
                    METRICSTHREAD_PROFILING_FILENAME = METRICSTHREAD_PROFILING_FILENAME_DEFAULT;
                }
            }

            // Times the whole cycle, including logging and the broadcast; the figure feeds both
            // the profile line and the sleep.
            theStopwatch.Restart();
            newMetrics = new ExecutionServerMetrics();

            try
            {
                DateTime poll_Start = DateTime.UtcNow;

                newMetrics.TimeStamp = poll_Start;

                TimeSpan uptimeSpan = poll_Start - m_StartTime;
                newMetrics.SetUptime(uptimeSpan);
                profilingSpan = poll_Start - m_LastUpdate;
                // Example: the last reset was 61 s ago, so the span exceeds 60 s, uptime is
                // appended this cycle and the reset happens; the next cycle sees about 1 s and
                // appends nothing.
                if (profilingSpan > profilingInterval)
                {
                    m_LastUpdate = DateTime.UtcNow;
                }
                
                // MachineMetrics
                newMetrics.FreeRAMCounter = m_FreeRAMCounter;
                newMetrics.TotalCPUCounter = m_TotalCPUCounter;

                newMetrics.GatherMetrics();

                // ExecutionServerMetrics
                newMetrics.ConnectedAgentsCount = CommBridge.GetConnectedAgentInfoListRequested().Count;

                // Each manager is optional; when one is null its counts keep the snapshot's
                // defaults.
                if (this.WorkflowManager != null)
                {
                    newMetrics.WorkflowInstanceCount = WorkflowManager.WorkflowInstanceCount;
                    newMetrics.PeakWorkflowInstanceCount = WorkflowManager.PeakWorkflowInstanceCount;
                    newMetrics.LifetimeWorkflowInstanceCount = WorkflowManager.LifetimeWorkflowInstanceCount;
                    newMetrics.QueuedWorkflowInstanceCount = WorkflowManager.QueuedWorkflowInstanceCount;
                }

                if (this.TaskManager != null)
                {
                    newMetrics.TaskInstanceCount = TaskManager.TaskInstanceCount;
                    newMetrics.PeakTaskInstanceCount = TaskManager.PeakTaskInstanceCount;
                    newMetrics.LifetimeTaskInstanceCount = TaskManager.LifetimeTaskInstanceCount;
                    newMetrics.QueuedTaskInstanceCount = TaskManager.QueuedTaskInstanceCount;
                }

                //Processes
                if (this.ProcessManager != null)
                {
                    newMetrics.ProcessInstanceCount = this.ProcessManager.ProcessInstanceCount;
                    newMetrics.PeakProcessInstanceCount = this.ProcessManager.PeakProcessInstanceCount;
                    newMetrics.LifetimeProcessInstanceCount = this.ProcessManager.LifetimeProcessInstanceCount;
                }
                
                newMetrics.GlobalTriggeringEnabled = GlobalTriggeringEnabled;

                // The new snapshot is swapped in before the old one is cleaned up, so
                // LatestMetrics never points at a cleaned snapshot.
                ExecutionServerMetrics oldMetrics = LatestMetrics;

                //shouldn't be any cross thread exception here - LatestMetrics isn't getting read inside the loop here.
                LatestMetrics = newMetrics;

                //Make sure to clean up the old one
                if (oldMetrics != null)
                {
                    oldMetrics.CleanUp();
                    oldMetrics = null;
                }

                //Check for high RAM memory usage
                if (newMetrics.WorkingSet > largestMemoryThreshold)
                {
                    // Example: a collection at 10:00 blocks the next until after 10:15, even if
                    // the threshold is exceeded every second.
                    if (DateTime.Now > LastGC.AddMinutes(GC_INTERVAL))
                    {
                        GC.Collect(2, GCCollectionMode.Forced);
                        LastGC = DateTime.Now;
                    }
                }

                //Write out to our debug files
                if (ENABLE_METRICS_LOGGING)
                {
                    string line = string.Empty;
                    // Field 13, the uptime, appears only in the once-a-minute cycle; the D widths
                    // zero-pad the integer columns.
                    if (profilingSpan > profilingInterval) line = "{0} [{1:D4}, {2:D7}] [{3:D4}, {4:D7}, {5:D7}, {6:D4}, {7:D3}] [{8:D3}] [{9:D3}, {10:D3}, {11:D6}, {12:D3}] [{13}]\r\n";
                    else line = "{0} [{1:D4}, {2:D7}] [{3:D4}, {4:D7}, {5:D7}, {6:D4}, {7:D3}] [{8:D3}] [{9:D3}, {10:D3}, {11:D6}, {12:D3}]\r\n";

                    line = string.Format(line,
                                                newMetrics.TimeStamp,
                                                newMetrics.TotalCPUPercentage,
                                                newMetrics.FreeRAM,
                                                newMetrics.CPUPercentage,
                                                newMetrics.WorkingSet,
                                                newMetrics.PrivateMemory,
                                                newMetrics.HandleCount,
                                                newMetrics.ThreadCount,
                                                newMetrics.ConnectedAgentsCount,
                                                newMetrics.WorkflowInstanceCount,
                                                newMetrics.PeakWorkflowInstanceCount,
                                                newMetrics.LifetimeWorkflowInstanceCount,
                                                newMetrics.QueuedWorkflowInstanceCount,
                                                newMetrics.Uptime
                         );
                    // The timestamp is written in UTC here, while the profile line converts it to
                    // local time.
                    InfoManager.AppendLineToFile(InfoManager.ServerDatabaseFolder + "\\", METRICS_LOGGING_FILENAME, line, ref m_Logging_FirstLine, HEADER);
                }

                NotifyOfMetricsReportedRequestMessage message = new NotifyOfMetricsReportedRequestMessage();
                message.MetricsSource = MetricsSource.ExecutionServer;
                message.Metrics = newMetrics;

                this.CommBridge.SendMessageToAllClientsOfTypeRequested(message, ClientType.Management);
                // Advances only when the whole try body succeeds, so a failing cycle re-reads the
                // options again on the next cycle.
                m_CheckTagsCount = (m_CheckTagsCount + 1) % 60;
            }
            catch (Exception ex)
            {
                // The nested try keeps a failure in the exception handler from skipping profiling
                // and the closing sleep.
                try
                {
                    ExceptionManager.HandleServerException(EventLogSourceName, ex);
                }
                catch
                {
                }
            }
            
            theStopwatch.Stop();

            // Do we need to log our metrics
            if (ENABLE_METRICSTHREAD_PROFILING)
            {
                string line = string.Empty;
                if (profilingSpan > profilingInterval) line = "{0} [{1:D4} ms] [{2}]\r\n";
                else line = "{0} [{1:D4} ms]\r\n";

                line = string.Format(line, newMetrics.TimeStamp.ToLocalTime(), theStopwatch.ElapsedMilliseconds, newMetrics.Uptime);
                // The header passed for this file is only blank lines.
                InfoManager.AppendLineToFile(InfoManager.ServerDatabaseFolder + "\\", METRICSTHREAD_PROFILING_FILENAME, line, ref m_Profiling_FirstLine, "\r\n\r\n");
            }

            //We only want to post every second, so sleep for whatever is left of it.
            for (int x = 0; x < FREQUENCY && !m_Terminated; x++)
            {
                if (x == 0)
                {
                    int delay = Math.Max(0, 1000 - (int)theStopwatch.ElapsedMilliseconds);
                    Thread.Sleep(delay);
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
        }

        #endregion
    }
}
