namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// Base of the constructs a workflow item runs: tasks, processes, triggers and (embedded)
    /// workflows. A class, because the engine hands it on as the AutomationConstruct a running
    /// workflow item instance runs.
    /// </summary>
    public class IWorkFlowItemConstruct : AutomationConstruct
    {
    }
}
