/*
 * Polls the data manager on its own below-normal-priority thread for trigger and workflow
 * constructs changed since the previous poll, and hands the set of affected workflows to the
 * execution server. Each pass rereads a debug XML file under the executable path. Polling runs
 * only while that file's EnableTriggerRefreshThread value is true, and its TriggerRefreshFrequency
 * sets the seconds between passes. The per-ID caches of last known constructs are filled once from
 * the data manager; after that, only UpdateTrigger and UpdateWorkflow replace entries, and both
 * sides lock the dictionaries because those methods can run on other threads. DataManager and
 * ExecutionServer must be set before Start, and Stop ends the loop after the current pass or sleep
 * slice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelveNex.BPAServer.Execution.ResourceStrings;
using BelveNex.Utilities.v11;
using BelveNex.BPAServer.DataManager.v11;
using BelveNex.Constructs.v11;

namespace BelveNex.BPAServer.Execution
{
    /// <summary>
    /// Owns one worker thread running Execute; the setters, Start, Stop and the Update methods are
    /// called from other threads.
    /// </summary>
    internal class TriggerRefreshThread
    {
        /// <summary>
        /// Seconds between passes until the debug file supplies a valid integer.
        /// </summary>
        private const int TRIGGEREFRESHFREQUENCY_DEFAULT = 10;

        private IBPAServerDataManager m_DataManager = null;
        private ExecutionServer m_ExecutionServer = null;
        private bool m_Terminated = false;
        private bool m_Scan = true;
        /// <summary>
        /// m_LastUpdate starts at construction time, so the first scan asks for changes made since
        /// this object was created.
        /// </summary>
        private DateTime m_StartTime = DateTime.UtcNow;
        private DateTime m_LastUpdate = DateTime.UtcNow;
        /// <summary>
        /// Reread on every pass, so enabling, disabling or changing the frequency takes effect
        /// without a restart.
        /// </summary>
        private string CONFIG_FILE = String.Format("{0}{1}", InfoManager.GetExePath(), "BPAS_EXEC.debug.xml");

        /// <summary>
        /// Keeps the last value parsed from the file; removing the element or the file later does
        /// not restore the default.
        /// </summary>
        private int TRIGGEREFRESHFREQUENCY = TRIGGEREFRESHFREQUENCY_DEFAULT;

        private System.Threading.Thread InternalThread;

        /// <summary>
        /// Last known trigger per ID, used to tell a real change from a repeat report; guarded by
        /// locking the dictionary itself.
        /// </summary>
        private Dictionary<string, TriggerConstruct> m_IDToTrigger = new Dictionary<string, TriggerConstruct>();

        /// <summary>
        /// Last known workflow per ID, with the same locking rule as m_IDToTrigger.
        /// </summary>
        private Dictionary<string, WorkFlowConstruct> m_IDToWorkflow = new Dictionary<string, WorkFlowConstruct>();

        public TriggerRefreshThread()
        {
            // The thread is created here but runs nothing until Start; a second Start call fails,
            // since a Thread can be started only once.
            InternalThread = new Thread(Execute);
            InternalThread.Name = "Trigger auto-refresh Thread";
            InternalThread.Priority = ThreadPriority.BelowNormal;
        }

        /// <summary>
        /// Reports only that Stop was called, not that the worker thread has already left its loop.
        /// </summary>
        public bool Terminated
        {
            get
            {
                return m_Terminated;
            }
        }

        /// <summary>
        /// Required before Start, since every enabled pass queries it; Execute sets it to null when
        /// the loop ends.
        /// </summary>
        public IBPAServerDataManager DataManager
        {
            set { m_DataManager = value; }
        }

        /// <summary>
        /// Read when each scanning pass ends, so it must be set before the first enabled pass.
        /// </summary>
        public ExecutionServer ExecutionServer
        {
            set { m_ExecutionServer = value; }
        }

        public void Start()
        {
            InternalThread.Start();
        }

        /// <summary>
        /// Does not wait for the thread: a pass in progress finishes, and a sleep ends within one
        /// second.
        /// </summary>
        public void Stop()
        {
            m_Terminated = true;
        }

        /// <summary>
        /// Each pass: check the debug file, fill the caches if needed, scan the window since the
        /// previous enabled pass, notify the server, reread the frequency, then sleep out the rest
        /// of the period.
        /// </summary>
        private void Execute()
        {
            ConstructCollection triggersAtFirst = null;
            ConstructCollection workflowsAtFirst = null;

            Stopwatch stimer = new Stopwatch();

            while (!m_Terminated)
            {
                stimer.Restart();

                if (File.Exists(CONFIG_FILE))
                {
                    string strDebugInfo = FileUtilities.ReadAllText(CONFIG_FILE);

                    string strTriggerAutoRefreshEnabled = string.Empty;
                    // Lowercased, so "True" or "TRUE" also enable scanning; any other value skips
                    // scanning, but the frequency is still read.
                    strTriggerAutoRefreshEnabled = InfoManager.GetXmlElementValue(strDebugInfo, "EnableTriggerRefreshThread").ToLower();

                    if(strTriggerAutoRefreshEnabled == "true")
                    {
                        // The caches are filled once, on the first enabled pass (a failed fill is
                        // reported and tried again on the next pass); afterwards they change only
                        // through UpdateTrigger and UpdateWorkflow, so a detected change is
                        // compared against that last known copy.
                        try
                        {
                            if (triggersAtFirst == null)
                            {
                                // One try covers both fills, so if the trigger fill throws, the
                                // workflow fill also waits for the next pass.
                                triggersAtFirst = m_DataManager.GetAllConstructs(ConstructType.Trigger);
                                for (int i = 0; i < triggersAtFirst.Count; i++)
                                {
                                    TriggerConstruct trigger = (TriggerConstruct)triggersAtFirst[i];
                                    // ContainsKey keeps an entry that UpdateTrigger may already
                                    // have stored, so the bulk load never overwrites a newer copy.
                                    lock (m_IDToTrigger)
                                        if (!m_IDToTrigger.ContainsKey(trigger.ID))
                                            m_IDToTrigger.Add(trigger.ID, trigger);
                                }
                            }

                            if (workflowsAtFirst == null)
                            {
                                workflowsAtFirst = m_DataManager.GetAllWorkflows(true);
                                for (int i = 0; i < workflowsAtFirst.Count; i++)
                                {
                                    WorkFlowConstruct workflow = (WorkFlowConstruct)workflowsAtFirst[i];
                                    lock (m_IDToWorkflow)
                                        if (!m_IDToWorkflow.ContainsKey(workflow.ID))
                                            m_IDToWorkflow.Add(workflow.ID, workflow);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ExceptionManager.HandleServerException(ex);
                        }

                        // The new reference is taken before the queries run, so a change made
                        // during them falls into the next window rather than being lost. A
                        // construct may therefore be reported again. When scanning is disabled,
                        // m_LastUpdate stays put, so re-enabling covers the whole disabled period.
                        DateTime Reference = m_LastUpdate;
                        m_LastUpdate = DateTime.UtcNow;
                        if (m_Scan)
                        {

                            // Dictionary for storing updated workflows.
                            // Constructs should not be retrieved multiple times if multiple triggers or task
                            // constructs that are located in the workflow are updated.
                            Dictionary<string, WorkFlowConstruct> WorkflowsToUpdate = new Dictionary<string, WorkFlowConstruct>();

                            // The trigger and workflow queries run in parallel and share only
                            // WorkflowsToUpdate, which each task locks before adding.
                            Task detectTrigger = Task.Factory.StartNew(() =>
                            {
                                // Get triggers modified since the last reference
                                ConstructCollection tempColle = m_DataManager.GetConstructsModifiedSinceReference(ConstructType.Trigger, Reference);
                                for (int i = 0; i < tempColle.Count; i++)
                                {
                                    bool bIsModifiedTrigger = false;
                                    TriggerConstruct trigger = (TriggerConstruct)tempColle[i];
                                    DateTime dtNewModifiedOn = trigger.LastModifiedOn;
                                    DateTime dtOldModifiedOn = DateTime.MinValue;
                                    // The lookup takes the lock, as UpdateTrigger may replace
                                    // entries from another thread.
                                    lock (m_IDToTrigger)
                                    {
                                        if (m_IDToTrigger.ContainsKey(trigger.ID))
                                        {
                                            TriggerConstruct stockTrigger = m_IDToTrigger[trigger.ID];
                                            if(stockTrigger != null)
                                            {
                                                dtOldModifiedOn = stockTrigger.LastModifiedOn;
                                            }
                                        }
                                    }

                                    StringBuilder sb = new StringBuilder();
                                    sb.AppendFormat("[{0}] Modified trigger detected: {1}\r\n", DateTime.Now, trigger.Name);
                                    sb.AppendFormat("NewModifiedOn: {0}\r\n", dtNewModifiedOn);
                                    sb.AppendFormat("OldModifiedOn: {0}\r\n", dtOldModifiedOn);

                                    // A change counts unless a cached copy exists and both times
                                    // agree to the whole second. For example, cached 10:15:30.200
                                    // and new 10:15:30.900 are treated as unchanged, while
                                    // 10:15:30 and 10:15:31 count as a change. A trigger missing
                                    // from the cache keeps MinValue and always counts, so an empty
                                    // cache flags everything returned.
                                    if(!(dtOldModifiedOn != DateTime.MinValue &&
                                        dtOldModifiedOn.Date == dtNewModifiedOn.Date &&
                                        dtOldModifiedOn.Hour == dtNewModifiedOn.Hour &&
                                        dtOldModifiedOn.Minute == dtNewModifiedOn.Minute &&
                                        dtOldModifiedOn.Second == dtNewModifiedOn.Second))
                                    {
                                        bIsModifiedTrigger = true;
                                        sb.AppendFormat("Notifying system of trigger change.\r\n");
                                        // Only flagged changes reach the event log; the text built
                                        // above is discarded otherwise.
                                        StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", sb.ToString(), EventLogEntryType.Warning);
                                    }                                   

                                    if (bIsModifiedTrigger)
                                    {
                                        // Update all workflows containing this trigger
                                        ConstructCollection workflowCollection = m_DataManager.GetWorkflowsContainingConstruct(trigger.ID);
                                        for (int j = 0; j < workflowCollection.Count; j++)
                                        {
                                            WorkFlowConstruct workflow = (WorkFlowConstruct)workflowCollection[j];
                                            lock (WorkflowsToUpdate)
                                                if (!WorkflowsToUpdate.ContainsKey(workflow.ID))
                                                    WorkflowsToUpdate.Add(workflow.ID, workflow);
                                        }                                        
                                    }
                                }
                            });

                            Task detectWorkflow = Task.Factory.StartNew(() =>
                            {
                                // Get workflows modified since the last reference
                                ConstructCollection tempColle = m_DataManager.GetConstructsModifiedSinceReference(ConstructType.Workflow, Reference);
                                for (int i = 0; i < tempColle.Count; i++)
                                {
                                    bool bIsModifiedWorkflow = false;
                                    WorkFlowConstruct workflow = (WorkFlowConstruct)tempColle[i];
                                    DateTime dtNewModifiedOn = workflow.LastModifiedOn;
                                    DateTime dtOldModifiedOn = DateTime.MinValue;
                                    lock (m_IDToWorkflow)
                                    {
                                        if (m_IDToWorkflow.ContainsKey(workflow.ID))
                                        {
                                            WorkFlowConstruct stockWorkflow = m_IDToWorkflow[workflow.ID];
                                            if (stockWorkflow != null)
                                            {
                                                dtOldModifiedOn = stockWorkflow.LastModifiedOn;
                                            }
                                        }
                                    }

                                    StringBuilder sb = new StringBuilder();
                                    sb.AppendFormat("[{0}] Modified workflow detected: {1}\r\n", DateTime.Now, workflow.Name);
                                    sb.AppendFormat("NewModifiedOn: {0}\r\n", dtNewModifiedOn);
                                    sb.AppendFormat("OldModifiedOn: {0}\r\n", dtOldModifiedOn);

                                    // Same whole-second test as for triggers, against the workflow
                                    // cache.
                                    if (!(dtOldModifiedOn != DateTime.MinValue &&
                                        dtOldModifiedOn.Date == dtNewModifiedOn.Date &&
                                        dtOldModifiedOn.Hour == dtNewModifiedOn.Hour &&
                                        dtOldModifiedOn.Minute == dtNewModifiedOn.Minute &&
                                        dtOldModifiedOn.Second == dtNewModifiedOn.Second))
                                    {
                                        bIsModifiedWorkflow = true;
                                        sb.AppendFormat("Notifying system of workflow change.\r\n");
                                        StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", sb.ToString(), EventLogEntryType.Warning);
                                    }

                                    if (bIsModifiedWorkflow)
                                    {
                                        lock (WorkflowsToUpdate)
                                            if (!WorkflowsToUpdate.ContainsKey(workflow.ID))
                                                WorkflowsToUpdate.Add(workflow.ID, workflow);
                                    }
                                }
                            });

                            // Wait for all the detect tasks to finish. A failed scan (e.g. the
                            // database unavailable) is reported, and its window is scanned again
                            // on the next pass.
                            try
                            {
                                // If either task fails, whatever the other task collected is still
                                // sent below.
                                Task.WaitAll(new Task[] { detectTrigger, detectWorkflow });
                            }
                            catch (AggregateException ex)
                            {
                                m_LastUpdate = Reference;
                                ExceptionManager.HandleServerException(ex);
                            }

                            List<WorkFlowConstruct> theWorkflows = new List<WorkFlowConstruct>();
                            // Copied into a separate list so the server gets a plain list rather
                            // than the dictionary.
                            foreach(WorkFlowConstruct flow in WorkflowsToUpdate.Values)                           
                                theWorkflows.Add(flow);          

                            // The notification is not awaited, so a slow reload in the execution
                            // server does not delay the next poll; theWorkflows is a fresh list
                            // that this thread no longer touches, and the server is taken now, as
                            // the field is released when the thread stops.
                            ExecutionServer theExecutionServer = m_ExecutionServer;
                            // Called on every scanning pass, even when no workflow was collected,
                            // so the server may receive an empty list.
                            Task.Factory.StartNew(() =>
                            {
                                theExecutionServer.WorkflowsModified(theWorkflows);                            
                            });  
                        }
                    }

                    // Get Refresh Frequency
                    strTriggerAutoRefreshEnabled = InfoManager.GetXmlElementValue(strDebugInfo, "TriggerRefreshFrequency");
                    // The element is read even when scanning is disabled. A non-numeric value
                    // leaves the previous frequency in place.
                    if (!string.IsNullOrEmpty(strTriggerAutoRefreshEnabled))
                    {
                        int intTriggerRefreshFrequency;
                        if (int.TryParse(strTriggerAutoRefreshEnabled, out intTriggerRefreshFrequency))
                        {
                            TRIGGEREFRESHFREQUENCY = intTriggerRefreshFrequency;
                        }
                    }
                }

                stimer.Stop();
                // For example, a frequency of 10 and a pass taking 2300 ms give 7700 ms: seven
                // 1-second sleeps and then 700. A pass longer than the period, or a frequency of
                // zero or less, starts the next pass at once.
                int sleepTime = TRIGGEREFRESHFREQUENCY * 1000 - (int)stimer.ElapsedMilliseconds;
                // Sleeping in slices of at most one second lets Stop end the wait quickly instead
                // of after a full period.
                while (sleepTime > 0 && !m_Terminated)
                {
                    if (sleepTime > 1000)
                    {
                        Thread.Sleep(1000);
                        sleepTime -= 1000;
                    }
                    else
                    {
                        Thread.Sleep(sleepTime);
                        sleepTime = 0;
                    }
                }

            }

            // Drops the references once the loop ends; values set after this point are never read.
            m_DataManager = null;
            m_ExecutionServer = null;
        }

        #region Utilities

        /// <summary>
        /// Adds the trigger or replaces the cached copy with the same ID, so later scans compare
        /// against its LastModifiedOn; the argument must be non-null, since its ID is read.
        /// </summary>
        public void UpdateTrigger(TriggerConstruct UpdatedTrigger)
        {
            lock (m_IDToTrigger)
            {
                if (m_IDToTrigger.ContainsKey(UpdatedTrigger.ID))
                    m_IDToTrigger.Remove(UpdatedTrigger.ID);
                m_IDToTrigger.Add(UpdatedTrigger.ID, UpdatedTrigger);
            }
        }

        /// <summary>
        /// Same replace-or-add rule as UpdateTrigger, for the workflow cache.
        /// </summary>
        public void UpdateWorkflow(WorkFlowConstruct UpdatedWorkflow)
        {
            lock (m_IDToWorkflow)
            {
                if (m_IDToWorkflow.ContainsKey(UpdatedWorkflow.ID))
                    m_IDToWorkflow.Remove(UpdatedWorkflow.ID);
                m_IDToWorkflow.Add(UpdatedWorkflow.ID, UpdatedWorkflow);
            }
        }

        #endregion

    }
}
