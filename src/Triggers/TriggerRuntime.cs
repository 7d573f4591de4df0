using System;

namespace BelveNex.Triggers.Runtime
{
    /// <summary>
    /// What a trigger runtime (e.g. the stock schedule chain) asks of the program that hosts it,
    /// and where it reports what happens. The aml arguments are the trigger's XML.
    /// </summary>
    public interface ITriggerRuntimeCallback
    {
        int GetSNMPTrapPort();
        string GetTaskNameByTaskID(string taskID);
        bool IsRunningAsService();
        void TriggerErrorEvent(string aml, int errorCode, string message);
        void TriggerFiredEvent(string aml, ITriggerResults results);
        void TriggerInstanceFiredEvent(string TriggerID, string InstanceID, ITriggerResults results);
        void TriggerUpdateEvent(string aml);
        void WriteToLogEvent(string aml, string message, LogLevel logLevel);
        string GetDefaultUserName();
        string GetDefaultPassword();
        string GetDefaultDomain();
    }

    /// <summary>
    /// The results a firing trigger hands to its host.
    /// </summary>
    public interface ITriggerResults
    {
    }

    /// <summary>
    /// The weight of a line a trigger runtime writes to its host's log.
    /// </summary>
    public enum LogLevel
    {
        Information
    }

    public delegate void TriggerFiredHandler(object sender, TriggerFiredEventArgs args);
    public delegate void TriggerUpdateHandler(object sender, TriggerUpdateEventArgs args);

    /// <summary>
    /// A trigger fired at Fired; Binder holds the trigger's settings as they stand after the firing
    /// (its Save writes them into a construct).
    /// </summary>
    public class TriggerFiredEventArgs : EventArgs
    {
        #region Fields
        private readonly GenericBinder m_Binder;
        private readonly DateTime m_Fired;
        #endregion

        #region Constructors
        public TriggerFiredEventArgs(GenericBinder Binder, DateTime Fired)
        {
            m_Binder = Binder;
            m_Fired = Fired;
        }
        #endregion

        #region Properties
        public GenericBinder Binder { get { return m_Binder; } }
        public DateTime Fired { get { return m_Fired; } }
        #endregion
    }

    /// <summary>
    /// A trigger's state changed (launch dates, enabled); Binder holds its settings as they stand now.
    /// </summary>
    public class TriggerUpdateEventArgs : EventArgs
    {
        #region Fields
        private readonly GenericBinder m_Binder;
        #endregion

        #region Constructors
        public TriggerUpdateEventArgs(GenericBinder Binder)
        {
            m_Binder = Binder;
        }
        #endregion

        #region Properties
        public GenericBinder Binder { get { return m_Binder; } }
        #endregion
    }
}
