/*
 * Routes a workflow item's completion to ProcessWorkflowItemInstanceCompletion_OnThread in one of
 * three ways, chosen by two flags: on a new task, as a queued PendingMessage, or directly on the
 * caller's thread.
 */
using System;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BelveNex.Utilities.Database;

namespace BelveNex.BPAServer.Execution
{
    public partial class RunningWorkFlowInstance
    {
        public void ProcessWorkflowItemInstanceCompletion(string WorkflowItemInstanceID, AutomationObjectRunResult Result)
        {
            if (USE_TASKS)
            {
                // Returns at once, so several completions started this way may run at the same
                // time and finish in any order.
                Task.Factory.StartNew(() => this.ProcessWorkflowItemInstanceCompletion_OnThread(WorkflowItemInstanceID, Result));
            }
            else
            {
                if (ENABLE_WORKFLOWINSTANCE_MULTITHREADING)
                {
                    // Defers the work: the ID and result go into a message instead of being
                    // processed here.
                    PendingMessage pm = new PendingMessage();
                    pm.Type = PendingMessageType.ProcessWorkFlowItemCompletion;
                    pm.RunningWorkFlowItemInstanceID = WorkflowItemInstanceID;
                    pm.Result = Result;

                    // Locking serializes adds to the shared list, which other threads may be using
                    // at the same time.
                    lock (m_PendingMessages)
                    {
                        this.m_PendingMessages.Add(pm);
                    }
                }
                else
                {
                    // NOTE: This is NOT the performant way, but ensures ordered events when NO MULTITHREADING of the Workflow instance
                    this.ProcessWorkflowItemInstanceCompletion_OnThread(WorkflowItemInstanceID, Result);
                }
            }
        }
    }
}
