/*
 * A task record that pairs its step script with an optional run-settings record; the constructor
 * tags it as a Task construct.
 */
namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A task: the steps (AML) an agent runs.
    /// </summary>
    public class TaskConstruct : IWorkFlowItemConstruct
    {
        #region Fields
        private string m_AML = string.Empty;
        /// <summary>
        /// Starts null, so a new task has no run settings until TaskProperties is assigned.
        /// </summary>
        private TaskPropertiesConstruct m_TaskProperties = null;
        #endregion

        #region Constructors
        public TaskConstruct()
        {
            Type = ConstructType.Task;
        }
        #endregion

        #region Properties
        public string AML { get => m_AML; set => m_AML = value; }
        public TaskPropertiesConstruct TaskProperties { get => m_TaskProperties; set => m_TaskProperties = value; }
        #endregion
    }
}
