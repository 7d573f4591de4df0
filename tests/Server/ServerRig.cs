using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using BelveNex.BPAServer.Execution.Tests.DataManager;
using BelveNex.Communications.Server;
using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF;
using BelveNex.Utilities.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Server
{
    /// <summary>
    /// An ExecutionServer as Program joins it, on a database of its own and free ports, with its
    /// settings in a folder of its own (InfoManager.SERVER_DATABASE_FOLDER_VARIABLE). Private members
    /// are reached by reflection, to start behind the licence gate.
    /// </summary>
    public sealed class ServerRig : IDisposable
    {
        public readonly TestDatabase Database = new TestDatabase();
        public readonly ExecutionServer Server;
        public readonly int Port;

        public ServerRig(bool Start = true)
        {
            string theFolder = Path.Combine(Path.GetTempPath(), "bpas_" + Database.Name);
            Directory.CreateDirectory(theFolder);
            Environment.SetEnvironmentVariable(InfoManager.SERVER_DATABASE_FOLDER_VARIABLE, theFolder);

            Port = FreePort();
            new ExecutionServerPropertiesConstruct { ConnectionString = Database.ConnectionString + ";Pooling=false", ExecutionServerPort = Port, InterServerPort = Port + 6 }.SaveToXml(Path.Combine(theFolder, "ExecutionServer.config.xml"));
            Server = Program.CreateServer();
            if (Start)
                Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
            Database.Dispose();
        }

        #region Reflection
        public T Get<T>(string Field)
        {
            return (T)Get(Server, Field);
        }

        public static object Get(object Target, string Field)
        {
            for (Type t = Target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo theField = t.GetField(Field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (theField != null)
                    return theField.GetValue(Target);
            }
            throw new MissingFieldException(Field);
        }

        public static void Set(object Target, string Field, object Value)
        {
            for (Type t = Target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo theField = t.GetField(Field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (theField != null)
                {
                    theField.SetValue(Target, Value);
                    return;
                }
            }
            throw new MissingFieldException(Field);
        }

        /// <summary>
        /// Calls the server's method of that name whose parameters take the arguments.
        /// </summary>
        public object Call(string Method, params object[] Arguments)
        {
            for (Type t = Server.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo theMethod = t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == Method && m.GetParameters().Length == Arguments.Length
                        && m.GetParameters().Zip(Arguments, (p, a) => a == null || (p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType).IsInstanceOfType(a)).All(x => x));
                if (theMethod != null)
                {
                    try
                    {
                        return theMethod.Invoke(Server, Arguments);
                    }
                    catch (TargetInvocationException e)
                    {
                        throw e.InnerException;
                    }
                }
            }
            throw new MissingMethodException(Method);
        }
        #endregion

        /// <summary>
        /// Waits up to ten seconds (or the seconds given) for the condition.
        /// </summary>
        public static void WaitFor(Func<bool> Condition, string What, int Seconds = 10)
        {
            for (int i = 0; i < Seconds * 20 && !Condition(); i++)
                System.Threading.Thread.Sleep(50);
            Assert.True(Condition(), What);
        }

        /// <summary>
        /// Calls the server as an agent does, over TCP, with a client on a thread of its own (which
        /// takes Mono's leftover ambient transaction with it).
        /// </summary>
        public T AsAgent<T>(Func<IBPAExecutionServerWCFService, T> Call)
        {
            T theResult = default(T);
            System.Threading.Thread theThread = new System.Threading.Thread(() =>
            {
                IBPAExecutionServerWCFService theAgent = new ChannelFactory<IBPAExecutionServerWCFService>(new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:" + Port + "/" + BPAExecutionServerWCFServerHost.SERVICE_PATH).CreateChannel();
                theResult = Call(theAgent);
                ((IClientChannel)theAgent).Abort();
            });
            theThread.Start();
            theThread.Join();
            return theResult;
        }

        /// <summary>
        /// An authenticated session of the agent in the server's session table, as an accepted
        /// OpenSession and Authenticate leave it.
        /// </summary>
        public BPAExecutionServerSession Connect(AgentConstruct Agent)
        {
            BPAExecutionServerSession theSession = new BPAExecutionServerSession { SessionID = Guid.NewGuid().ToString(), ClientType = ClientType.ExecutionAgent, ClientVersion = "22.1.0.64", Authenticated = true, Agent = Agent };
            List<BPAExecutionServerSession> theSessions = (List<BPAExecutionServerSession>)Get(Get<BPAExecutionServerWCFServer>("m_WCFServer"), "m_Sessions");
            lock (theSessions)
                theSessions.Add(theSession);
            return theSession;
        }

        public static bool IsListening(int Port)
        {
            try
            {
                using (TcpClient theClient = new TcpClient())
                {
                    theClient.Connect(IPAddress.Loopback, Port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// A port P with P, P+2, P+4 (TCP, HTTP, REST) and P+6 (bridge) free.
        /// </summary>
        private static int FreePort()
        {
            Random theRandom = new Random();
            while (true)
            {
                int thePort = 20000 + 2 * theRandom.Next(15000);
                if (new[] { 0, 2, 4, 6 }.All(d => !IsListening(thePort + d)))
                    return thePort;
            }
        }
    }

    /// <summary>
    /// The tests that create a WorkflowManager (which hands item properties to the engine through
    /// the static PropertiesManager) run one at a time; the server tests among them share one
    /// running server and the settings folder variable.
    /// </summary>
    [CollectionDefinition("WorkflowManager")]
    public class ServerCollection : ICollectionFixture<SharedServer>
    {
    }

    public sealed class SharedServer : IDisposable
    {
        public readonly ServerRig Rig = new ServerRig();

        public void Dispose()
        {
            Rig.Dispose();
        }
    }
}
