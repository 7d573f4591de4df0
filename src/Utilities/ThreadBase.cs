using System;
using System.Threading;

namespace BelveNex.Utilities.v11
{
    /// <summary>
    /// Base of the server's worker threads. Start runs DoWorkHere on a thread of its own, again and
    /// again, until m_Terminated is set; each DoWorkHere pass does its work and then sleeps in short
    /// slices, checking m_Terminated. Stop sets m_Terminated and waits for the running pass to end.
    /// A subclass may set m_Terminated before Start, and the thread then ends at once. An exception
    /// out of DoWorkHere is reported to the event log and ends the thread.
    /// </summary>
    public abstract class ThreadBase
    {
        #region Fields
        protected string m_ThreadName = string.Empty;
        protected ThreadPriority m_ThreadPriority = ThreadPriority.Normal;
        protected volatile bool m_Terminated = false;

        private Thread m_Thread = null;
        private readonly object m_Lock = new object();
        #endregion

        #region Public Methods
        public void Start()
        {
            lock (m_Lock)
            {
                if (m_Thread != null)
                    return;

                m_Thread = new Thread(Execute);
                m_Thread.Name = m_ThreadName;
                m_Thread.Priority = m_ThreadPriority;
                m_Thread.IsBackground = true;
                m_Thread.Start();
            }
        }

        public void Stop()
        {
            m_Terminated = true;

            Thread theThread = m_Thread;
            if (theThread != null && theThread != Thread.CurrentThread)
            {
                theThread.Join();
            }
        }
        #endregion

        #region Protected Methods
        protected abstract void DoWorkHere();
        #endregion

        #region Private Methods
        private void Execute()
        {
            while (!m_Terminated)
            {
                try
                {
                    DoWorkHere();
                }
                catch (Exception ex)
                {
                    ExceptionManager.HandleServerException(ex);
                    m_Terminated = true;
                }
            }
        }
        #endregion
    }
}
