/*
 * Plays the server side of one SMTP exchange on a loopback listener bound to port 0, so the system
 * picks a free port, which Port reads back. The constructor starts listening before Receive runs
 * on a pool task, so a client connecting to Port is queued even if the task has not reached
 * AcceptTcpClient yet. Message completes with the received body once the client sends QUIT or
 * closes the stream.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace BelveNex.BPAServer.Execution.Tests.Notifications
{
    /// <summary>
    /// A local SMTP server on a free port of 127.0.0.1 that takes one message and keeps its text.
    /// </summary>
    public sealed class SmtpSink : IDisposable
    {
        private readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly Task<string> Message;

        /// <summary>
        /// Only meaningful once the listener has started, which the constructor does.
        /// </summary>
        public int Port => ((IPEndPoint)m_Listener.LocalEndpoint).Port;

        public SmtpSink()
        {
            m_Listener.Start();
            Message = Task.Run(() => Receive());
        }

        private string Receive()
        {
            using (TcpClient theClient = m_Listener.AcceptTcpClient())
            using (StreamReader theReader = new StreamReader(theClient.GetStream(), Encoding.ASCII))
            using (StreamWriter theWriter = new StreamWriter(theClient.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                StringBuilder theData = new StringBuilder();
                // SMTP clients wait for this greeting before sending any command.
                theWriter.WriteLine("220 sink");
                for (string theLine = theReader.ReadLine(); theLine != null; theLine = theReader.ReadLine())
                {
                    string theCommand = theLine.ToUpperInvariant();
                    if (theCommand.StartsWith("DATA"))
                    {
                        theWriter.WriteLine("354 go on");
                        // Body lines are kept as read until a line holding just a dot, which is
                        // not kept.
                        for (string theDataLine = theReader.ReadLine(); theDataLine != "."; theDataLine = theReader.ReadLine())
                            theData.AppendLine(theDataLine);
                    }
                    else if (theCommand.StartsWith("QUIT"))
                    {
                        theWriter.WriteLine("221 bye");
                        break;
                    }
                    // Every command but QUIT gets this reply, including the end of DATA, where it
                    // acknowledges the message.
                    theWriter.WriteLine("250 ok");
                }
                return theData.ToString();
            }
        }

        public void Dispose()
        {
            // If no client ever connected, stopping the listener ends the blocked accept with an
            // exception and Message ends faulted.
            m_Listener.Stop();
        }
    }
}
