namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The kinds of breakpoint; NextWorkflowItemFilter halts before the next item when stepping.
    /// </summary>
    public enum BreakpointType
    {
        NextWorkflowItemFilter = 0
    }

    /// <summary>
    /// A point where a running workflow halts before the item starts.
    /// </summary>
    public class WorkflowBreakpoint
    {
        #region Fields
        private BreakpointType m_BreakpointType = BreakpointType.NextWorkflowItemFilter;
        private string m_WorkflowID = string.Empty;
        private string m_WorkflowItemID = string.Empty;
        #endregion

        #region Properties
        public BreakpointType BreakpointType { get => m_BreakpointType; set => m_BreakpointType = value; }
        public string WorkflowID { get => m_WorkflowID; set => m_WorkflowID = value; }
        public string WorkflowItemID { get => m_WorkflowItemID; set => m_WorkflowItemID = value; }
        #endregion
    }
}
