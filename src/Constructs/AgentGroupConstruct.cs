using System.Collections.Generic;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A named group of agents (and of other agent groups) that a workflow item can run on.
    /// </summary>
    public class AgentGroupConstruct : AutomationConstruct
    {
        #region Fields
        private List<string> m_AgentIDs = new List<string>();
        #endregion

        #region Constructors
        public AgentGroupConstruct()
        {
            Type = ConstructType.AgentGroup;
        }
        #endregion

        #region Properties
        public List<string> AgentIDs { get => m_AgentIDs; set => m_AgentIDs = value; }
        #endregion
    }
}
