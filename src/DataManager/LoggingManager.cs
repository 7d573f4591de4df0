using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

using BelveNex.CommunicationBridge;
using BelveNex.Constructs.v11;
using BelveNex.Licensing;
using BelveNex.Messages.WCF;
using BelveNex.Utilities.v11;

namespace BelveNex.BPAServer.DataManager.v11
{
    /// <summary>
    /// Writes the server's logs through the data manager: execution events (executionevents),
    /// instances with their start and end (instances) and audit events (auditevents). Each log call
    /// takes a copy of what it is given at once and hands the write to one writer task, which keeps
    /// the order of the calls; Start starts the writer, Stop lets it finish what is waiting and
    /// ends it, so nothing is written after Stop. A transaction being monitored (a start from the
    /// GUI) also collects its execution events in memory, at once, for GetTransactionEvents.
    /// </summary>
    public class LoggingManager
    {
        #region Fields
        private IBPAServerDataManager m_DataManager = null;
        private CommunicationBridgeBase m_CommBridge = null;
        private LicensingManagerCOMWrapper m_LicenseManager = null;

        private BlockingCollection<Action> m_Writes = null;
        private Task m_Writer = null;
        private readonly object m_WriterLock = new object();

        private readonly Dictionary<string, List<ExecutionEventConstruct>> m_TransactionEvents = new Dictionary<string, List<ExecutionEventConstruct>>(StringComparer.OrdinalIgnoreCase);
        #endregion

        #region Properties
        public IBPAServerDataManager DataManager { get => m_DataManager; set => m_DataManager = value; }
        public CommunicationBridgeBase CommBridge { get => m_CommBridge; set => m_CommBridge = value; }
        public LicensingManagerCOMWrapper LicenseManager { get => m_LicenseManager; set => m_LicenseManager = value; }
        #endregion

        #region Start / Stop
        public void Start()
        {
            lock (m_WriterLock)
            {
                if (m_Writer != null)
                    return;

                m_Writes = new BlockingCollection<Action>();
                BlockingCollection<Action> theWrites = m_Writes;
                m_Writer = Task.Factory.StartNew(() => WriteLoop(theWrites), TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Returns once every write handed on before it is done.
        /// </summary>
        public void Stop()
        {
            Task theWriter = null;
            lock (m_WriterLock)
            {
                if (m_Writer == null)
                    return;

                m_Writes.CompleteAdding();
                theWriter = m_Writer;
                m_Writer = null;
            }
            theWriter.Wait();
        }
        #endregion

        #region Execution Events And Instances
        public void LogExecutionEvent(RunningWorkflowItemInstanceInfo Info, string ReportingConnectionID)
        {
            ExecutionEventConstruct theEvent = new ExecutionEventConstruct();
            theEvent.Name = Info.ConstructName;
            theEvent.ParentID = Info.WorkflowID;
            theEvent.CreatedBy = Info.UserID;
            theEvent.InstanceID = Info.WorkflowItemInstanceID;
            theEvent.TransactionID = Info.TransactionID;
            theEvent.WorkflowInstanceID = Info.WorkflowInstanceID;
            theEvent.ConstructID = Info.ConstructID;
            theEvent.AgentID = Info.AgentID;
            theEvent.StartDateTime = OrNow(Info.StartedAt);
            theEvent.EndDateTime = Info.EndedAt;
            theEvent.ResultCode = (int)Info.Status;
            theEvent.ResultText = Info.Notes;

            lock (m_TransactionEvents)
            {
                List<ExecutionEventConstruct> theEvents;
                if (!string.IsNullOrEmpty(theEvent.TransactionID) && m_TransactionEvents.TryGetValue(theEvent.TransactionID, out theEvents))
                    theEvents.Add(theEvent);
            }

            Write(() => m_DataManager.CreateRecord(theEvent));
        }

        public void LogConstructQueuedEvent(RunningWorkflowItemInstanceInfo Info, string ReportingConnectionID)
        {
            Info.Status = WorkFlowItemExecutionStatus.Queued;
            LogExecutionEvent(Info, ReportingConnectionID);
        }

        /// <summary>
        /// A construct that could not run, logged as Blocked with the notes. FailureAction is the
        /// workflow's failure action (1 continue, 2 stop); the log does not keep it.
        /// </summary>
        public void LogConstructBlockedEvent(RunningWorkflowItemInstanceInfo Info, string Notes, int FailureAction, string ReportingConnectionID)
        {
            Info.Status = WorkFlowItemExecutionStatus.Blocked;
            Info.Notes = Notes;
            LogExecutionEvent(Info, ReportingConnectionID);
        }

        /// <summary>
        /// The condition (trigger) that started a workflow instance, as an execution event of the trigger.
        /// </summary>
        public void LogTriggeringCondition(string TriggerID, string AgentID, string WorkflowInstanceID, string TransactionID)
        {
            RunningWorkflowItemInstanceInfo Info = new RunningWorkflowItemInstanceInfo();
            Info.ConstructType = ConstructType.Trigger;
            Info.ConstructID = TriggerID;
            Info.AgentID = AgentID;
            Info.WorkflowInstanceID = WorkflowInstanceID;
            Info.WorkflowItemInstanceID = InfoManager.NewGUID();
            Info.TransactionID = TransactionID;
            Info.Status = WorkFlowItemExecutionStatus.Acknowledged;
            Info.Notes = "The condition fired and started the workflow.";
            LogExecutionEvent(Info, string.Empty);
        }

        public void LogInstanceStartEvent(RunningWorkflowItemInstanceInfo Info, string ReportingConnectionID)
        {
            InstanceConstruct theInstance = ToInstance(Info);
            Write(() => m_DataManager.UpdateRecord(theInstance, theInstance.CreatedBy));
        }

        /// <summary>
        /// Completes the instance's record (as started, or from Info when its start was not logged)
        /// with its end, result and notes.
        /// </summary>
        public void LogInstanceEndEvent(RunningWorkflowItemInstanceInfo Info, string Notes, int Result, string ReportingConnectionID)
        {
            InstanceConstruct theEnded = ToInstance(Info);
            theEnded.EndDateTime = OrNow(Info.EndedAt);
            Write(() =>
            {
                InstanceConstruct theInstance = m_DataManager.GetRecord(theEnded.ID, ConstructType.ConstructNewInstance) as InstanceConstruct ?? theEnded;
                theInstance.EndDateTime = theEnded.EndDateTime;
                theInstance.LastChanged = theEnded.LastChanged;
                theInstance.ResultCode = Result;
                theInstance.ResultText = Notes;
                m_DataManager.UpdateRecord(theInstance, theEnded.CreatedBy);
            });
        }
        #endregion

        #region Transactions
        public void StartMonitoringTransaction(string TransactionID)
        {
            lock (m_TransactionEvents)
            {
                if (!m_TransactionEvents.ContainsKey(TransactionID))
                    m_TransactionEvents[TransactionID] = new List<ExecutionEventConstruct>();
            }
        }

        public void StopMonitoringTransaction(string TransactionID)
        {
            lock (m_TransactionEvents)
            {
                m_TransactionEvents.Remove(TransactionID);
            }
        }

        /// <summary>
        /// A copy of the execution events logged so far in the monitored transaction (empty when
        /// it is not monitored).
        /// </summary>
        public List<ExecutionEventConstruct> GetTransactionEvents(string TransactionID)
        {
            lock (m_TransactionEvents)
            {
                List<ExecutionEventConstruct> theEvents;
                return m_TransactionEvents.TryGetValue(TransactionID, out theEvents) ? new List<ExecutionEventConstruct>(theEvents) : new List<ExecutionEventConstruct>();
            }
        }
        #endregion

        #region Subscriptions
        /// <summary>
        /// The logs go to the data store, where they are read; no event is pushed to a session, so
        /// a session's subscription needs no record.
        /// </summary>
        public void AddDefaultSubscription(string SessionID)
        {
        }

        public void RemoveSubscription(string SessionID)
        {
        }
        #endregion

        #region Audit Events
        public void LogClientConnect(ClientType theClientType, AgentConstruct Agent, string SessionID, string ClientIP, string User, string ClientHostname, string OSUser)
        {
            Audit(AuditEventType.ClientConnect, Agent, SessionID, User,
                string.Format("{0} '{1}' connected from {2} ({3}), OS user '{4}'.", theClientType, Agent?.Name, ClientHostname, ClientIP, OSUser));
        }

        public void LogClientDisconnect(ClientType theClientType, AgentConstruct Agent, string SessionID, string ClientIP, string User, string ClientHostname, string OSUser)
        {
            Audit(AuditEventType.ClientDisconnect, Agent, SessionID, User,
                string.Format("{0} '{1}' disconnected from {2} ({3}).", theClientType, Agent?.Name, ClientHostname, ClientIP));
        }

        public void LogClientConnectAttempt(ClientType theClientType, AgentConstruct Agent, string ConnectionID, string ClientIP, string User, string ClientHostname, string OSUser, string Reason)
        {
            Audit(AuditEventType.ClientConnectAttempt, Agent, ConnectionID, User,
                string.Format("{0} '{1}' from {2} ({3}) was refused: {4}", theClientType, Agent?.Name, ClientHostname, ClientIP, Reason));
        }

        public void LogRenameEvent(AgentConstruct Agent, string OldName, string UserID, string ConnectionID)
        {
            Audit(AuditEventType.Rename, Agent, ConnectionID, UserID, string.Format("Agent '{0}' was renamed '{1}'.", OldName, Agent?.Name));
        }

        public void LogAddEvent(AgentConstruct NewAgent, UserConstruct User, string ConnectionID)
        {
            Audit(AuditEventType.Add, NewAgent, ConnectionID, User?.Username, string.Format("Agent '{0}' was added.", NewAgent?.Name));
        }

        public void LogAgentUpgrade(AgentConstruct Agent, string SessionID, UserConstruct User)
        {
            Audit(AuditEventType.AgentUpgrade, Agent, SessionID, User?.Username, string.Format("Agent '{0}' was sent an upgrade.", Agent?.Name));
        }
        #endregion

        #region Private Methods
        private void Audit(AuditEventType EventType, AgentConstruct Agent, string ConnectionID, string UserName, string Description)
        {
            AuditEventConstruct theEvent = new AuditEventConstruct();
            theEvent.EventType = EventType;
            theEvent.ConstructID = Agent?.ID;
            theEvent.Name = Agent?.Name;
            theEvent.UserName = UserName;
            theEvent.ConnectionID = ConnectionID;
            theEvent.Description = Description;
            Write(() => m_DataManager.CreateRecord(theEvent));
        }

        private static InstanceConstruct ToInstance(RunningWorkflowItemInstanceInfo Info)
        {
            InstanceConstruct theInstance = new InstanceConstruct();
            theInstance.ID = Info.WorkflowItemInstanceID;
            theInstance.Name = Info.ConstructName;
            theInstance.ParentID = Info.WorkflowID;
            theInstance.CreatedBy = Info.UserID;
            theInstance.InstanceID = Info.WorkflowItemInstanceID;
            theInstance.TransactionID = Info.TransactionID;
            theInstance.WorkflowInstanceID = Info.WorkflowInstanceID;
            theInstance.ConstructID = Info.ConstructID;
            theInstance.ConstructName = Info.ConstructName;
            theInstance.ConstructType = Info.ConstructType;
            theInstance.AgentID = Info.AgentID;
            theInstance.AgentName = Info.AgentName;
            theInstance.StartDateTime = OrNow(Info.StartedAt);
            theInstance.EndDateTime = Info.EndedAt;
            theInstance.LastChanged = DateTime.UtcNow;
            theInstance.ResultCode = (int)Info.Status;
            theInstance.ResultText = Info.Notes;
            return theInstance;
        }

        /// <summary>
        /// The time, or now when it was never set.
        /// </summary>
        private static DateTime OrNow(DateTime Time)
        {
            return Time == DateTime.MinValue ? DateTime.UtcNow : Time;
        }

        /// <summary>
        /// Hands the write to the writer; dropped when logging is not started.
        /// </summary>
        private void Write(Action theWrite)
        {
            lock (m_WriterLock)
            {
                if (m_Writer != null)
                    m_Writes.Add(theWrite);
            }
        }

        private static void WriteLoop(BlockingCollection<Action> theWrites)
        {
            foreach (Action theWrite in theWrites.GetConsumingEnumerable())
            {
                try
                {
                    theWrite();
                }
                catch (Exception e)
                {
                    ExceptionManager.HandleServerException(e);
                }
            }
        }
        #endregion
    }
}
