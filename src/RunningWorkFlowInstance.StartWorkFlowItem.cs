/*
 * Starts one workflow item by packing its start arguments into a single list and handing that list
 * to StartWorkFlowItem_OnThread on a new task, on a thread-pool thread, or on the calling thread.
 * USE_TASKS is checked first and wins over USE_THREADPOOL_STARTWORKFLOWITEM.
 */
using BelveNex.Constructs.v11;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BelveNex.BPAServer.Execution
{
    public partial class RunningWorkFlowInstance
    {
        /// <summary>
        /// Start a workflow item as a task or on the thread pool, as the settings define.
        /// If neither option is set, run on the current thread
        /// </summary>
        private void StartWorkFlowItem(WorkFlowItemConstruct WorkFlowItem, string LastInlineConditionAgentID, string PreviousExecutionAgentID)
        {
            // A fresh start: no source item instance, not resuming, no serialized variables and no
            // retry instance ID.
            StartWorkFlowItem(WorkFlowItem, LastInlineConditionAgentID, PreviousExecutionAgentID, string.Empty, false, null, string.Empty);
        }

        private void StartWorkFlowItem(WorkFlowItemConstruct WorkFlowItem, string LastInlineConditionAgentID, string PreviousExecutionAgentID, string SourceWorkflowItemInstanceID, bool Resuming, string SerializedVariables, string RetryInstanceID)
        {
            // The thread-pool callback takes one object, so all seven arguments travel in a single
            // list, in this order.
            List<Object> ArrayOfParameters = new List<Object>();
            ArrayOfParameters.Add(WorkFlowItem);
            ArrayOfParameters.Add(LastInlineConditionAgentID);
            ArrayOfParameters.Add(PreviousExecutionAgentID);
            ArrayOfParameters.Add(SourceWorkflowItemInstanceID);
            ArrayOfParameters.Add(Resuming);
            ArrayOfParameters.Add(SerializedVariables);
            ArrayOfParameters.Add(RetryInstanceID);

            if (USE_TASKS)
            {
                // The returned Task is not kept, so the caller continues without waiting for the
                // item.
                Task.Factory.StartNew(() => StartWorkFlowItem_OnThread(ArrayOfParameters));

            }
            else
            {
                if (USE_THREADPOOL_STARTWORKFLOWITEM)
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(StartWorkFlowItem_OnThread), ArrayOfParameters);
                }
                else
                {
                    // Synchronous path: the caller blocks until the item's start work returns.
                    StartWorkFlowItem_OnThread(ArrayOfParameters);
                }
            }
        }
    }
}
