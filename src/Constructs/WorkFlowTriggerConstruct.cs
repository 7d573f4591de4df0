/*
 * Adds to a workflow item the kind of trigger it runs: the constructor marks the inherited
 * ConstructType as Trigger, and TriggerType starts as Schedule until set.
 */
namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A workflow item that runs a trigger (condition).
    /// </summary>
    public class WorkFlowTriggerConstruct : WorkFlowItemConstruct
    {
        #region Fields
        private TriggerType m_TriggerType = TriggerType.Schedule;
        #endregion

        #region Constructors
        public WorkFlowTriggerConstruct()
        {
            ConstructType = ConstructType.Trigger;
        }
        #endregion

        #region Properties
        public TriggerType TriggerType { get => m_TriggerType; set => m_TriggerType = value; }
        #endregion
    }
}
