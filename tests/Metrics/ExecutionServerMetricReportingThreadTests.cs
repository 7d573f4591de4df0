/*
 * Checks that ExecutionServerMetricReportingThread, given a bridge that only records broadcasts,
 * sends an execution-server metrics message to management clients with a plausible working set and
 * free memory. The test waits on the reporter's own thread through the bridge's blocking
 * collection instead of sleeping for a fixed time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using BelveNex.CommunicationBridge;
using BelveNex.Communications.Server;
using BelveNex.Messages.WCF;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Metrics
{
    public class ExecutionServerMetricReportingThreadTests
    {
        /// <summary>Keeps what is sent to all clients of a type; no agents are connected.</summary>
        private class RecordingBridge : CommunicationBridgeBase
        {
            /// <summary>
            /// Thread-safe, and TryTake can block with a timeout until the reporter thread adds a
            /// message.
            /// </summary>
            public readonly BlockingCollection<Tuple<MessageBase, ClientType>> Sent = new BlockingCollection<Tuple<MessageBase, ClientType>>();
            public override void Init() { }
            public override void Connect() { }
            public override void Disconnect() { }
            /// <summary>
            /// The one override that records anything; direct sends to a connection are dropped.
            /// </summary>
            public override void SendMessageToAllClientsOfTypeRequested(MessageBase Message, ClientType theClientType) => Sent.Add(Tuple.Create(Message, theClientType));
            public override void SendMessageToSpecificClientRequested(MessageBase Message, string ConnectionID) { }
            /// <summary>
            /// An empty list, so the reporter sees no agents.
            /// </summary>
            public override List<ConnectionInformation> GetConnectedAgentInfoListRequested() => new List<ConnectionInformation>();
        }

        [Fact]
        public void MetricsWithTheProcessWorkingSetReachTheManagementClients()
        {
            RecordingBridge theBridge = new RecordingBridge();
            ExecutionServerMetricReportingThread theThread = new ExecutionServerMetricReportingThread { CommBridge = theBridge };
            theThread.Start();
            Tuple<MessageBase, ClientType> theSent;
            // Blocks up to 20 seconds for the first broadcast; bSent is false on timeout. The
            // thread is stopped before any assert can throw.
            bool bSent = theBridge.Sent.TryTake(out theSent, 20000);
            theThread.Stop();

            Assert.True(bSent);
            Assert.Equal(ClientType.Management, theSent.Item2);
            NotifyOfMetricsReportedRequestMessage theMessage = Assert.IsType<NotifyOfMetricsReportedRequestMessage>(theSent.Item1);
            Assert.Equal(MetricsSource.ExecutionServer, theMessage.MetricsSource);
            long theWorkingSet = Process.GetCurrentProcess().WorkingSet64;
            // The reporter runs in this process and measures it at another moment, so the value
            // only has to fall between half and double the test's own reading; 200 MB here accepts
            // 100 to 400 MB.
            Assert.InRange(theMessage.Metrics.WorkingSet, theWorkingSet / 2, theWorkingSet * 2);
            Assert.True(theMessage.Metrics.FreeRAM > 0);
        }
    }
}
