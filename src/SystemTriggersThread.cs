/*
 * Runs a dedicated thread that builds the stock trigger runtime library, creates a schedule
 * trigger chain, and polls it every 250 ms until Stop is called, then disposes both. The
 * constructor starts the thread itself, after taking its priority from the debug XML file beside
 * the executable (Highest by default). The same file can disable polling and switch timing
 * profiling to a file. The class acts as the chain's callback, answering with fixed values and
 * ignoring fired, error, update and log events, so polling causes no action in this class.
 */
using System;
using System.IO;
using System.Threading;

using BelveNex.Triggers;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime;
using BelveNex.Utilities.v11;

namespace BelveNex.BPAServer.Execution
{
    internal class SystemTriggersThread : ITriggerRuntimeCallback
    {
        private const bool ENABLE_SCHEDULETHREAD_PROFILING_DEFAULT = false;
        private const string SCHEDULETHREAD_PROFILING_FILENAME_DEFAULT = "[BPAS_EXEC.exe - ScheduleTriggers thread profile]";

        // General
        private StockRuntimeLibrary theStockRuntimeLibrary = null;
        /// <summary>
        /// Assigned on the polling thread inside Execute, so it stays null until that thread has
        /// got that far.
        /// </summary>
        public ScheduleInstanceChain theScheduleInstanceChain = null;
        /// <summary>
        /// Set by Stop or by the debug file; the loop checks it once per pass, so stopping takes up
        /// to one poll plus 250 ms.
        /// </summary>
        private bool m_Terminated = false;
        public bool Terminated { get { return m_Terminated; } }
        private bool m_Scan = true;

        private DateTime m_StartTime = DateTime.UtcNow;
        /// <summary>
        /// Works like the metrics thread: an uptime field is added to the profile line about once a
        /// minute.
        /// </summary>
        private DateTime m_LastUpdate = DateTime.UtcNow;
        private bool m_Profiling_FirstLine = true;

        private System.Threading.Thread InternalThread;
        private string CONFIG_FILE = string.Format("{0}{1}", InfoManager.GetExePath(), "BPAS_EXEC.debug.xml");
        /// <summary>
        /// Nothing in this class changes it, so it stays 0.
        /// </summary>
        private int m_CheckTagsCount = 0;
        private bool ENABLE_SCHEDULETHREAD_PROFILING = false;
        private string SCHEDULETHREAD_PROFILING_FILENAME = SCHEDULETHREAD_PROFILING_FILENAME_DEFAULT;

        public SystemTriggersThread()
        {
            InternalThread = new System.Threading.Thread(new System.Threading.ThreadStart(Execute));
            InternalThread.Name = "Schedule Trigger Polling Thread";

            // Highest is kept unless the file names another recognized priority.
            System.Threading.ThreadPriority ScheduleThreadPriority = System.Threading.ThreadPriority.Highest;

            // Check to see if we are going to set the efficiency of this thread to low
            if (File.Exists(CONFIG_FILE))
            {
                string contents = FileUtilities.ReadAllText(CONFIG_FILE);
                string value = string.Empty;

                value = InfoManager.GetXmlElementValue(contents, "ScheduleThreadPriority").ToLower();
                switch (value)
                {
                    case "abovenormal":
                        {
                            ScheduleThreadPriority = System.Threading.ThreadPriority.AboveNormal;
                            break;
                        }
                    case "highest":
                        {
                            ScheduleThreadPriority = System.Threading.ThreadPriority.Highest;
                            break;
                        }
                    case "normal":
                        {
                            ScheduleThreadPriority = System.Threading.ThreadPriority.Normal;
                            break;
                        }
                    case "lowest":
                        {
                            ScheduleThreadPriority = System.Threading.ThreadPriority.Lowest;
                            break;
                        }
                    case "belownormal":
                        {
                            ScheduleThreadPriority = System.Threading.ThreadPriority.BelowNormal;
                            break;
                        }
                }

                value = InfoManager.GetXmlElementValue(contents, "DisableScheduleThread").ToLower();
                // The thread still starts; Execute sets up and disposes the library and chain
                // without a single poll.
                if (value == "true")
                {
                    m_Terminated = true;
                }
            }

            InternalThread.Priority = ScheduleThreadPriority;
            // Started from the constructor, so polling can begin before the caller has the object
            // back.
            InternalThread.Start();
        }

        /// <summary>
        /// Only sets the flag; it does not wait for the thread to finish disposing.
        /// </summary>
        public void Stop()
        {
            m_Terminated = true;
        }

        private void Execute()
        {
            theStockRuntimeLibrary = new StockRuntimeLibrary();
            theStockRuntimeLibrary.Initialize();

            theStockRuntimeLibrary.SetActiveTriggerLicenseIds("0B1406BC-1418-4BC6-B14F-A47972D0EB5F");

            // The direct cast throws if the library returns a chain of another type.
            theScheduleInstanceChain = (ScheduleInstanceChain)theStockRuntimeLibrary.InstantiateChain("AMSCHEDULETRIGGER");
            // The callback is assigned before Initialize and Poll, so the chain has it from its
            // first call.
            this.theScheduleInstanceChain.Callback = this;
            
            theScheduleInstanceChain.Initialize();

            while (!m_Terminated)
            {
                // Check for any tags
                if (m_CheckTagsCount == 0)
                {
                    if (File.Exists(CONFIG_FILE))
                    {
                        string contents = FileUtilities.ReadAllText(CONFIG_FILE);
                        string value = string.Empty;

                        value = InfoManager.GetXmlElementValue(contents, "EnableScheduleThreadProfiling").ToLower();
                        if (value == "true") ENABLE_SCHEDULETHREAD_PROFILING = true;
                        else ENABLE_SCHEDULETHREAD_PROFILING = false;
                        value = InfoManager.GetXmlElementValue(contents, "ScheduleThreadProfilingFilename");
                        SCHEDULETHREAD_PROFILING_FILENAME = value;
                    }
                    else
                    {
                        ENABLE_SCHEDULETHREAD_PROFILING = ENABLE_SCHEDULETHREAD_PROFILING_DEFAULT;
                        SCHEDULETHREAD_PROFILING_FILENAME = SCHEDULETHREAD_PROFILING_FILENAME_DEFAULT;
                    }
                }

                System.Diagnostics.Stopwatch w = null;
                w = new System.Diagnostics.Stopwatch();
                w.Start();

                DateTime poll_Start = DateTime.UtcNow;
                TimeSpan profilingSpan = poll_Start - m_LastUpdate;
                TimeSpan profilingInterval = new TimeSpan(0, 1, 0);
                TimeSpan uptimeSpan = poll_Start - m_StartTime;
                if (profilingSpan > profilingInterval)
                {
                    m_LastUpdate = DateTime.UtcNow;
                }

                // The stopwatch measures the poll of the chain.
                theScheduleInstanceChain.Poll();

                // The stopwatch is stopped only when profiling is on, so the figure covers Poll
                // alone.
                if (ENABLE_SCHEDULETHREAD_PROFILING)
                {
                    w.Stop();
                    string line = string.Empty;
                    if (profilingSpan > profilingInterval) line = "{0} [{1:D4} ms] [{2}]\r\n";
                    else line = "{0} [{1:D4} ms]\r\n";

                    line = string.Format(line, poll_Start.ToLocalTime(), w.ElapsedMilliseconds, uptimeSpan);
                    // Unlike the metrics thread, this file gets an empty header.
                    InfoManager.AppendLineToFile(InfoManager.ServerDatabaseFolder + "\\", SCHEDULETHREAD_PROFILING_FILENAME, line, ref m_Profiling_FirstLine, string.Empty);
                }

                // A fixed pause after each poll, so a pass lasts poll time plus 250 ms.
                Thread.Sleep(250);
            }

            // Both are disposed on the polling thread once the loop ends, the chain before the
            // library that created it.
            theScheduleInstanceChain.Dispose();
            theStockRuntimeLibrary.Dispose();
        }

        #region "ITriggerRuntimeCallback Implementation"

        /// <summary>
        /// -1 is returned as the SNMP trap port.
        /// </summary>
        public int GetSNMPTrapPort()
        {
            return -1;
        }

        public string GetTaskNameByTaskID(string taskID)
        {
            return string.Empty;
        }

        public bool IsRunningAsService()
        {
            return true;
        }

        /// <summary>
        /// Every chain event below is accepted and ignored.
        /// </summary>
        public void TriggerErrorEvent(string aml, int errorCode, string message)
        {            
        }

        public void TriggerFiredEvent(string aml, ITriggerResults results)
        {
        }

        public void TriggerInstanceFiredEvent(string TriggerID, string InstanceID, ITriggerResults results)
        {
        }

        public void TriggerUpdateEvent(string aml)
        {
        }

        public void WriteToLogEvent(string aml, string message, LogLevel logLevel)
        {
        }

        /// <summary>
        /// Default credentials are all returned as empty strings.
        /// </summary>
        public string GetDefaultUserName()
        {
            return string.Empty;
        }

        public string GetDefaultPassword()
        {
            return string.Empty;
        }

        public string GetDefaultDomain()
        {
            return string.Empty;
        }

        #endregion
    }
}
