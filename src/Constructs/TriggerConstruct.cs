using System.Collections.Generic;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A trigger (condition): what an agent or the server watches for to start or continue a
    /// workflow. The subclasses hold the settings of each kind.
    /// </summary>
    public class TriggerConstruct : IWorkFlowItemConstruct
    {
        #region Fields
        private TriggerType m_TriggerType = TriggerType.Schedule;
        private bool m_Wait = false;
        private int m_Timeout = 0;
        private string m_InstanceID = string.Empty;
        private List<ExclusionPeriod> m_ExclusionSchedules = new List<ExclusionPeriod>();
        #endregion

        #region Constructors
        public TriggerConstruct()
        {
            Type = ConstructType.Trigger;
        }
        #endregion

        #region Properties
        public TriggerType TriggerType { get => m_TriggerType; set => m_TriggerType = value; }
        /// <summary>
        /// True when a workflow waits for the trigger to fire; with a Timeout of 0 it waits indefinitely.
        /// </summary>
        public bool Wait { get => m_Wait; set => m_Wait = value; }
        public int Timeout { get => m_Timeout; set => m_Timeout = value; }
        /// <summary>
        /// The workflow item instance the trigger is evaluated for.
        /// </summary>
        public string InstanceID { get => m_InstanceID; set => m_InstanceID = value; }
        public List<ExclusionPeriod> ExclusionSchedules { get => m_ExclusionSchedules; set => m_ExclusionSchedules = value; }
        #endregion
    }
}
