using System;
using System.Threading;

using Mono.Unix;
using Mono.Unix.Native;

using BelveNex.BPAServer.DataManager.v11;
using BelveNex.CommunicationBridge;
using BelveNex.Communications.Server;

namespace BelveNex.BPAServer.Execution
{
    /// <summary>
    /// The start: joins the execution server to the data manager, the agents' WCF service and the
    /// communication bridge, starts it, and stops it on Ctrl+C, SIGTERM or the end of standard input.
    /// </summary>
    public static class Program
    {
        #region Public Methods
        public static void Main()
        {
            ExecutionServer theServer = CreateServer();
            theServer.Start();
            WaitForStopRequest();
            theServer.Stop();
        }

        /// <summary>
        /// The server as the program joins it, settings read from InfoManager.ServerDatabaseFolder.
        /// </summary>
        public static ExecutionServer CreateServer()
        {
            BPAExecutionServerWCFServer theWCFServer = new BPAExecutionServerWCFServer();
            return new ExecutionServer(new BPAServerDataManager(), theWCFServer, new BPAExecutionServerWCFServerHost(theWCFServer), new WCFCommunicationBridge());
        }
        #endregion

        #region Private Methods
        private static void WaitForStopRequest()
        {
            ManualResetEvent theStopRequest = new ManualResetEvent(false);
            new Thread(() => { UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) }); theStopRequest.Set(); }) { IsBackground = true }.Start();
            new Thread(() => { while (Console.In.ReadLine() != null) { } theStopRequest.Set(); }) { IsBackground = true }.Start();
            theStopRequest.WaitOne();
        }
        #endregion
    }
}
