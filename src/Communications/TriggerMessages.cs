using System.Collections.Generic;

using BelveNex.Constructs.v11;

namespace BelveNex.Communications.Server
{
    #region Agent To Server
    /// <summary>
    /// An agent asks for the triggers assigned to it.
    /// </summary>
    public class GetTriggersForAgentRequestMessage : MessageBase
    {
        public string AgentID { get; set; }
    }

    public class GetTriggersForAgentResponseMessage : MessageBase
    {
        public List<TriggerConstruct> Triggers { get; set; } = new List<TriggerConstruct>();
    }
    #endregion

    #region Server To Agent (queued) and the agent's answer
    /// <summary>
    /// The server hands an agent a new or changed trigger to watch.
    /// </summary>
    public class UpdateTriggerOnAgentRequestMessage : MessageBase
    {
        public TriggerConstruct Trigger { get; set; }
        /// <summary>
        /// The agent's full trigger list, when the message carries all of them.
        /// </summary>
        public List<TriggerConstruct> Triggers { get; set; } = new List<TriggerConstruct>();
    }

    public class UpdateTriggerOnAgentResponseMessage : MessageBase
    {
    }
    #endregion
}
