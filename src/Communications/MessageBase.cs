using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace BelveNex.Communications.Server
{
    /// <summary>
    /// The base of every message between the server and its clients. On the agent connection the
    /// ConnectionID is the session ID: OpenSessionRequest returns it in its response, every later
    /// request carries it, and the server sets it on each message it queues for the agent.
    /// A message declared as MessageBase (e.g. in QueryAgentMessagesResponseMessage.Messages) may be
    /// any message class of this assembly.
    /// </summary>
    [KnownType("GetKnownTypes")]
    public class MessageBase
    {
        #region Public Properties
        public string ConnectionID { get; set; }
        public string MessageID { get; set; }
        #endregion

        #region Known Types
        private static Type[] m_KnownTypes;

        private static IEnumerable<Type> GetKnownTypes()
        {
            if (m_KnownTypes == null)
            {
                m_KnownTypes = typeof(MessageBase).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(MessageBase)) && !t.IsAbstract && !t.IsGenericTypeDefinition).ToArray();
            }
            return m_KnownTypes;
        }
        #endregion
    }
}
