/*
 * Starts one workflow item on a worker thread and reports its outcomes through the instance's
 * completion methods and shared tables rather than a return value. It unpacks a positional
 * parameter list and stops early when the run is no longer Running or a breakpoint matches the
 * item. It checks the variable engine, then builds the item's variable engine and its
 * variable-resolved properties in two parallel tasks. It then dispatches on the construct type:
 * conditions evaluate an expression, wait-fors join their parents through a shared wait list, and
 * tasks, processes, actions and triggers create running instances, raise
 * OnWorkflowItemInstanceStarted and turn each reported potential error into either an Unrunnable
 * completion or an ignored error, according to flags in the deserialized properties. Exits that
 * end the item register an instance with AddRunningWorkflowItemInstance before its ID is passed to
 * ProcessWorkflowItemInstanceCompletion, and any exception becomes a Failure completion.
 */
using BelveNex.BPAServer.Migration.v11;
using BelveNex.Communications.Server;
using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF;
using BelveNex.Utilities.v11;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace BelveNex.BPAServer.Execution
{
    public partial class RunningWorkFlowInstance
    {
        /// <summary>
        /// The single object parameter is cast to List&lt;object&gt; below. Nothing is returned, so
        /// results reach the rest of the workflow instance only through
        /// AddRunningWorkflowItemInstance, ProcessWorkflowItemInstanceCompletion, the halted-item
        /// table, the wait lists and the distribution-group lists.
        /// </summary>
        private void StartWorkFlowItem_OnThread(object Parameters)
        {
            // This check runs before the stopwatch starts and outside the try block, so a
            // terminated instance returns without a report line and without any completion for the
            // item.
            if (m_Terminated)
                return;

            // Times the whole start of the item; the elapsed milliseconds are appended to Report
            // after the switch or the catch. A return inside the try (stopped status, breakpoint
            // halt, unavailable variable engine) leaves the method before that point, so those
            // paths are not timed in Report.
            System.Diagnostics.Stopwatch st = new System.Diagnostics.Stopwatch();
            st.Start();

            try
            {
                // Parameters is a List<object> with a fixed layout: 0 item construct, 1 last
                // inline-condition agent ID, 2 previous execution agent ID, 3 source workflow
                // item instance ID, 4 resuming flag, 5 serialized variables, 6 retry instance
                // ID. Every index is cast directly, so a shorter list or a value of the wrong type
                // throws and is caught by the outer handler.
                WorkFlowItemConstruct WorkFlowItem = (WorkFlowItemConstruct)((List<object>)Parameters)[0];
                string LastInlineConditionAgentID = (string)((List<object>)Parameters)[1];
                string PreviousExecutionAgentID = (string)((List<object>)Parameters)[2];
                string SourceWorkflowItemInstanceID = (string)((List<object>)Parameters)[3];
                // Unboxing to bool needs an actual boxed bool at index 4; a null or an int there
                // throws before any instance is created, and the catch then reports a Failure for
                // the item from index 0.
                bool Resuming = (bool)((List<object>)Parameters)[4];
                string SerializedVariables = (string)((List<object>)Parameters)[5];
                // RetryInstanceID may be null or empty; it is copied onto the running instances
                // only when it has text (task, process and trigger paths).
                string RetryInstanceID = (string)((List<object>)Parameters)[6];

                // Any status other than Running returns silently: no instance is created, nothing
                // is registered and no completion is reported, so the item is simply dropped.
                if (m_Status != WorkFlowItemExecutionStatus.Running) //if stopping or stopped, no more item will be processed.
                    return;

                // Breakpoints are only consulted when the caller did not pass the resuming
                // flag. With the flag set, the item runs straight through to the availability
                // check.
                if (!Resuming)
                {
                    // Collects the breakpoints of both kinds for this item's workflow into a local
                    // list, so each shared dictionary is locked only while its entries are copied.
                    // For example, two normal breakpoints and one stepping breakpoint in the
                    // workflow give a list of three, which is then filtered by item ID.
                    List<WorkflowBreakpoint> hpList = new List<WorkflowBreakpoint>();
                    // Either breakpoint dictionary may be null; a null one simply contributes no
                    // breakpoints.
                    if (m_Breakpoints != null)
                    {
                        lock (m_Breakpoints)
                        {
                            // Both dictionaries are keyed by workflow ID, so the copied entries
                            // cover every item in the workflow; the loop below keeps only those
                            // whose WorkflowItemID equals this item's ID.
                            if (m_Breakpoints.ContainsKey(WorkFlowItem.WorkflowID))
                            {
                                hpList.AddRange(m_Breakpoints[WorkFlowItem.WorkflowID]);
                            }
                        }
                    }
                    if (m_SteppingBreakpoints != null)
                    {
                        lock (m_SteppingBreakpoints)
                        {
                            if (m_SteppingBreakpoints.ContainsKey(WorkFlowItem.WorkflowID))
                            {
                                hpList.AddRange(m_SteppingBreakpoints[WorkFlowItem.WorkflowID]);
                            }
                        }
                    }

                    if (hpList != null)
                    {
                        lock (hpList)
                        {
                            // The first breakpoint whose item ID matches halts the item; the
                            // return at the end of the halt block leaves the loop, so one call
                            // halts at most once even if several breakpoints match the same item.
                            foreach (WorkflowBreakpoint bp in hpList)
                            {
                                if (bp.WorkflowItemID == WorkFlowItem.ID)
                                {
                                    lock (m_SteppingBreakpoints)
                                    {
                                        if (m_SteppingBreakpoints.ContainsKey(WorkFlowItem.WorkflowID))
                                            hpList.Remove(bp);
                                    }
                                    //Halt
                                    RunningWorkFlowItemInstance NewHaltedInstance = CreateRunningWorkflowItemInstance(WorkFlowItem, WorkFlowItem.AgentID, LastInlineConditionAgentID, PreviousExecutionAgentID);
                                    // The status handler is attached before the instance is
                                    // registered or completed, so status changes made while
                                    // completing the halt reach
                                    // RunningItemInstance_OnInstanceStatusChanged.
                                    NewHaltedInstance.OnWorkflowItemInstanceStatusChanged += new RunningWorkFlowItemInstance.OnWorkflowItemInstanceStatusChangedEvent(RunningItemInstance_OnInstanceStatusChanged);

                                    // The result starts as Failure with an empty message and is
                                    // then rewritten to Breakpoint with the hit text; its first
                                    // argument ties it to the halted instance's ID.
                                    AutomationObjectRunResult HaltRunResult = new AutomationObjectRunResult(NewHaltedInstance.ID, AutomationObjectRunResultType.Failure, String.Empty, null);

                                    // The halted instance is registered before its completion is
                                    // processed, as in the other exits, because the completion
                                    // call receives only the instance ID.
                                    AddRunningWorkflowItemInstance(NewHaltedInstance.ID, NewHaltedInstance);
                                    HaltRunResult.Text = "Breakpoint hit.";
                                    HaltRunResult.Result = AutomationObjectRunResultType.Breakpoint;

                                    // The halt is reported as an ordinary completion whose result
                                    // type is Breakpoint; the item's own work, its variable engine
                                    // and its properties are never touched on this path.
                                    ProcessWorkflowItemInstanceCompletion(NewHaltedInstance.ID, HaltRunResult);

                                    // Only the first four parameters are stored for a halted item.
                                    // The resuming flag, serialized variables and retry ID are not
                                    // kept with it.
                                    List<object> HaltedItemInfo = new List<object>();
                                    HaltedItemInfo.Add(WorkFlowItem);
                                    HaltedItemInfo.Add(LastInlineConditionAgentID);
                                    HaltedItemInfo.Add(PreviousExecutionAgentID);
                                    HaltedItemInfo.Add(SourceWorkflowItemInstanceID);

                                    // The halted-item table is keyed by the new halted instance's
                                    // ID, and its value has the same layout as indexes 0 to 3 of
                                    // Parameters. Dictionary.Add throws if that ID is already
                                    // present.
                                    lock (m_HaltedWorkflowItems)
                                    {
                                        m_HaltedWorkflowItems.Add(NewHaltedInstance.ID, HaltedItemInfo);
                                    }

                                    // m_BranchCount is raised only on this halt path within this
                                    // method, just before the return.
                                    m_BranchCount++;
                                    return;

                                }
                            }
                        }
                    }

                }


                // When the variable engine manager reports itself unavailable for this workflow
                // instance, the item fails at once: no variable engine is created and no
                // properties are read.
                if (!m_VariableEngineManager.CheckAvailability(m_ID))
                {
                    // Built with the constructor rather than CreateRunningWorkflowItemInstance, so
                    // the last inline-condition and previous execution agent IDs are not passed to
                    // it; the catch block builds its failure instance the same way.
                    RunningWorkFlowItemInstance NewWorkflowItemInstance = new RunningWorkFlowItemInstance(ID, WorkFlowItem.ID, WorkFlowItem.ConstructID, WorkFlowItem.Name, WorkFlowItem.ConstructType, WorkFlowItem.AgentID);

                    NewWorkflowItemInstance.OnWorkflowItemInstanceStatusChanged += new RunningWorkFlowItemInstance.OnWorkflowItemInstanceStatusChangedEvent(RunningItemInstance_OnInstanceStatusChanged);

                    AutomationObjectRunResult RunResult = new AutomationObjectRunResult(NewWorkflowItemInstance.ID, AutomationObjectRunResultType.Failure, String.Empty, null);

                    AddRunningWorkflowItemInstance(NewWorkflowItemInstance.ID, NewWorkflowItemInstance);
                    // The result keeps its Failure type from construction; only the message is
                    // set, to the variable-engine failure text.
                    RunResult.Text = ResourceStrings.RunningWorkflowInstanceStrings.VariableEngineFailure;

                    ProcessWorkflowItemInstanceCompletion(NewWorkflowItemInstance.ID, RunResult);
                    return;

                }

                // The item's variable engine is created from the serialized variables at index 5
                // while the properties are loaded on a second task; both must finish before the
                // switch, because condition evaluation and the property flags below depend on
                // them.
                Task variableEngineTask = Task.Factory.StartNew(() =>
                {
                    m_VariableEngineManager.CreateWorkflowItemVariableEngine(WorkFlowItem.ID, SerializedVariables);
                }, TaskCreationOptions.PreferFairness);

                // Stays null for Condition items, since the properties task skips them; neither
                // the Condition nor the WaitFor case reads it, while every other handled case
                // dereferences it.
                WorkflowItemPropertiesConstruct WorkflowItemProperties = null;

                //Extracting the deserialized string
                Task propertiesTask = Task.Factory.StartNew(() =>
                {
                    if (WorkFlowItem.ConstructType != ConstructType.Condition) //Condition Handles its own arg replacement in this method
                    {
                        // Reads the raw properties XML for this item, then replaces registered
                        // variable references in that text before parsing, so the deserialized
                        // flags and timeout values are already substituted.
                        string WorkflowItemPropertiesFirst = PropertiesManager.GetWorkflowItemProperties(WorkFlowItem.WorkflowID, WorkFlowItem.ID);
                        string WorkflowItemPropertiesResolved = Repository.ResolveStringWithRegisteredVariables(WorkflowItemPropertiesFirst, WorkFlowItem.WorkflowID, WorkFlowItem.ID, true);
                        // XmlSerializer deserializes from the reader, which the using block
                        // disposes. Malformed or mismatched XML throws inside the task and
                        // resurfaces from Task.WaitAll as an AggregateException for the catch
                        // block.
                        using (XmlReader PropertiesReader = XmlReader.Create(new StringReader(WorkflowItemPropertiesResolved)))
                        {
                            WorkflowItemProperties = (WorkflowItemPropertiesConstruct)new XmlSerializer(typeof(WorkflowItemPropertiesConstruct)).Deserialize(PropertiesReader);
                        }
                    }
                }, TaskCreationOptions.PreferFairness);

                // Blocks this thread until both tasks end. The assignment to
                // WorkflowItemProperties made inside the properties task is visible after the
                // wait, so reading it below needs no lock.
                Task.WaitAll(variableEngineTask, propertiesTask);

                // Each case registers and completes its own instances. A construct type not listed
                // falls into default and returns nothing: no instance is created and no completion
                // is reported.
                switch (WorkFlowItem.ConstructType)
                {
                    case ConstructType.Condition:
                        // A Condition item must be a WorkFlowConditionConstruct; any other runtime
                        // type throws InvalidCastException and is handled by the catch block.
                        WorkFlowConditionConstruct WorkFlowCondition = (WorkFlowConditionConstruct)WorkFlowItem;
                        string TempRunResultError = String.Empty;
                        int TempRunResultErrorCode = 0;
                        AutomationObjectRunResultType RunResultType = AutomationObjectRunResultType.Failure;

                        // The condition instance is created and set Running now but registered
                        // only after the expression has been evaluated.
                        RunningWorkFlowItemInstance TempRunningItemInstance = CreateRunningWorkflowItemInstance(WorkFlowItem, WorkFlowItem.AgentID, LastInlineConditionAgentID, PreviousExecutionAgentID);

                        TempRunningItemInstance.Status = WorkFlowItemExecutionStatus.Running;

                        // ExpressionString is the copy that loses characters; the scan below reads
                        // the original Expression, so every recorded index is a position in the
                        // unmodified text.
                        String ExpressionString = WorkFlowCondition.Expression;
                        //removing the percent signs which represents their literal signs "%%" -> "%".
                        List<int> RemovalIndicatorInfo = new List<int>();

                        bool lastCharWasAPercent = false;
                        int percentIndex = -1;

                        // Traced behavior: "a%%b" records only index 2 and becomes "a%b"; "%Count%
                        // > 5" records 0 and 6 and becomes "Count > 5"; "%a b" records nothing
                        // because the space aborts the name. A name needs at least one character
                        // between its percent signs, because a percent directly after a percent is
                        // taken by the doubled-sign branch.
                        for (int i = 0; i < WorkFlowCondition.Expression.Length; i++)
                        {
                            char c = WorkFlowCondition.Expression[i];

                            if (lastCharWasAPercent)
                            {
                                if (c == '%')
                                {
                                    // this is a literal percent sign, and not a delimiter for a variable.
                                    lastCharWasAPercent = false;

                                    // mark these percent signs for removal from the beginning of the string.
                                    RemovalIndicatorInfo.Add(percentIndex);
                                    // Both the opening and the closing percent sign of a completed
                                    // name are recorded, so the evaluator receives the bare name.
                                    RemovalIndicatorInfo.Add(i);
                                }
                                else if (c >= '0' && c <= '9')
                                {
                                    // this is a number, continue the variable name.
                                    continue;
                                }
                                else if (c >= 'A' && c <= 'Z')
                                {
                                    // this is an upper case character, continue the variable name.
                                    continue;
                                }
                                else if (c >= 'a' && c <= 'z')
                                {
                                    // this is a lower case character, continue the variable name.
                                    continue;
                                }
                                else if (c == '.' || c == '_' || c == '[' || c == ']')
                                {
                                    // these are related to selectors on custom data types, continue the variable name.
                                    continue;
                                }
                                else
                                {
                                    // this is not a number or an alphabetic char, or a valid variable specifier character.
                                    // we will abort this variable, and not remove any token characters.
                                    lastCharWasAPercent = false;
                                    // The aborting character itself is not rechecked as an opener;
                                    // a percent is never treated here, because a percent is
                                    // matched by the first test of this branch.
                                    percentIndex = -1;
                                }
                            }
                            else
                            {
                                if (c == '%')
                                {
                                    // Stays '\0' when the percent is the last character: indexing
                                    // past the end throws IndexOutOfRangeException, which the
                                    // empty catch swallows, so a trailing "%" opens a name that
                                    // never closes and nothing is removed for it.
                                    char nextChar = '\0';
                                    try
                                    {
                                        nextChar = WorkFlowCondition.Expression[i + 1];
                                    }
                                    catch
                                    {
                                        // if the % is the last character in the string... just move on down the character tree.
                                    }


                                    if (nextChar == '%')
                                    {
                                        // if there are 2 percent signs in a row, none of the following characters are a delimiter.
                                        lastCharWasAPercent = false;

                                        // Skips the second percent so it is not read again as an
                                        // opener, and records only that one index, turning "%%"
                                        // into a single "%".
                                        i++;
                                        RemovalIndicatorInfo.Add(i);
                                    }
                                    else
                                    {
                                        lastCharWasAPercent = true;
                                        // Remembers where the possible name started, so both
                                        // delimiters can be removed if a closing percent follows a
                                        // run of letters, digits, '.', '_', '[' or ']'.
                                        percentIndex = i;
                                    }

                                }
                                else
                                {
                                    continue;
                                }
                            }
                        }

                        // Removing from the highest index down keeps the lower recorded positions
                        // valid. For "%x% and %%", indices 0, 2 and 9 are removed in the order 9,
                        // 2, 0, giving "x and %".
                        for (int i = RemovalIndicatorInfo.Count - 1; i > -1; i--)
                            ExpressionString = ExpressionString.Remove(RemovalIndicatorInfo[i], 1);

                        string StringValue = String.Empty;
                        bool IsContainError = false;
                        //String is sent to be resolved
                        //If the condition value is a number don't send it to resolve
                        try
                        {
                            // A whole expression that parses as an Int32, such as "42", sets
                            // IsContainError and is never sent to the evaluator; the Error result
                            // below follows.
                            int val = Int32.Parse(ExpressionString);
                            IsContainError = true;
                        }
                        catch
                        {
                            try
                            {
                                // Only tried when the Int32 parse throws; float.Parse uses the
                                // current culture, so whether a text such as "1.5" parses depends
                                // on the server's number format.
                                float val = float.Parse(ExpressionString);
                                IsContainError = true;
                            }
                            catch
                            {
                            }
                        }


                        if (!IsContainError)
                        {
                            // The evaluator reports problems through the ref error text and code;
                            // only an empty error text counts as success, and the returned string
                            // becomes the result data.
                            StringValue = m_VariableEngineManager.EvaluateExpression(m_ID, ExpressionString, ref TempRunResultError, ref TempRunResultErrorCode);

                            if (String.IsNullOrEmpty(TempRunResultError))
                            {
                                RunResultType = AutomationObjectRunResultType.Success;
                                // On success the error text is replaced by a fixed literal, so
                                // ConditionRunResult.Text is never empty on a successful
                                // evaluation.
                                TempRunResultError = "01191980";
                            }
                            else
                                RunResultType = AutomationObjectRunResultType.Error;
                        }
                        else
                        {
                            // A purely numeric expression ends as an Error result with an empty
                            // value and the invalid-name text.
                            TempRunResultError = ResourceStrings.RunningWorkflowInstanceStrings.InvalidVariableNameOrExpression;
                            RunResultType = AutomationObjectRunResultType.Error;
                        }


                        // Handler attachment and registration happen only now, after evaluation,
                        // and the completion carries the evaluated value as result data and the
                        // error text as Text.
                        TempRunningItemInstance.OnWorkflowItemInstanceStatusChanged += new RunningWorkFlowItemInstance.OnWorkflowItemInstanceStatusChangedEvent(RunningItemInstance_OnInstanceStatusChanged);
                        AddRunningWorkflowItemInstance(TempRunningItemInstance.ID, TempRunningItemInstance);
                        AutomationObjectRunResult ConditionRunResult = new AutomationObjectRunResult(TempRunningItemInstance.ID, RunResultType, StringValue, null);
                        ConditionRunResult.Text = TempRunResultError;

                        ProcessWorkflowItemInstanceCompletion(TempRunningItemInstance.ID, ConditionRunResult);

                        break;

                    case ConstructType.WaitFor:
                        // Parents are read from the workflow graph; each one must have an entry in
                        // this item's wait list, because the indexer used below throws
                        // KeyNotFoundException for a parent without one.
                        List<WorkFlowItemConstruct> ParentList = m_WorkFlow.GetParentConstructs(WorkFlowItem, false);
                        //get associated dictionary

                        // The join reads and resets the wait list under the workflow lock, which the
                        // completions that fill it hold, so two parents finishing together join once.
                        lock (m_WorkFlow)
                        {
                            // Throws KeyNotFoundException if no wait list was created for this
                            // item. An entry of Undefined means that parent has not reported in
                            // the current round.
                            Dictionary<string, AutomationObjectRunResultType> WaitList = m_WaitLists[WorkFlowItem.ID];

                            bool SameRound = true;	//set to false if ANY are not 'Finished' status but we can start
                            // Counts parents whose entry is anything other than Undefined; it is
                            // read only when the join is not ready.
                            int TaskFinished = 0;

                            foreach (WorkFlowItemConstruct tTask in ParentList)
                            {
                                if (WaitList[tTask.ID] == AutomationObjectRunResultType.Undefined)
                                    SameRound = false;
                                else
                                    TaskFinished++;
                            }
                            //All parents are in the same round, the wait for is ready for executing.
                            if (SameRound)
                            {
                                //Run wait, clear parent status list
                                AutomationObjectRunResultType status = AutomationObjectRunResultType.Success;
                                foreach (WorkFlowItemConstruct tTask in ParentList)
                                {
                                    // Only Failure turns the join into a failure. Example: parents
                                    // reporting Success, Error and Success give Success, while
                                    // Success, Failure and Success give Failure; the loop stops at
                                    // the first Failure found.
                                    if (WaitList[tTask.ID] == AutomationObjectRunResultType.Failure)
                                    {
                                        status = AutomationObjectRunResultType.Failure;
                                        break;
                                    }
                                }

                                // Resets each parent entry to Undefined so the next round must
                                // again hear from every parent; entries for keys that are not
                                // parents are left as they are.
                                foreach (WorkFlowItemConstruct tTask in ParentList)
                                {
                                    WaitList.Remove(tTask.ID);
                                    WaitList.Add(tTask.ID, AutomationObjectRunResultType.Undefined);
                                }

                                // The join instance is registered and completed within the same
                                // lock that reset the wait list, so no other thread sees the reset
                                // list without the matching completion.
                                RunningWorkFlowItemInstance WaitInstance = CreateRunningWorkflowItemInstance(WorkFlowItem, WorkFlowItem.AgentID,
                                    LastInlineConditionAgentID, PreviousExecutionAgentID);
                                WaitInstance.Status = WorkFlowItemExecutionStatus.Running;
                                WaitInstance.OnWorkflowItemInstanceStatusChanged += new RunningWorkFlowItemInstance.OnWorkflowItemInstanceStatusChangedEvent(RunningItemInstance_OnInstanceStatusChanged);
                                AddRunningWorkflowItemInstance(WaitInstance.ID, WaitInstance);
                                string tResultData = string.Empty;

                                // Only a Failure result carries explanatory data; Success leaves
                                // tResultData empty.
                                switch (status)
                                {
                                    case AutomationObjectRunResultType.Success:
                                        break;
                                    case AutomationObjectRunResultType.Failure:
                                        tResultData = ResourceStrings.RunningWorkflowInstanceStrings.WaitFinishedWithAFailure;
                                        break;
                                }

                                AutomationObjectRunResult RunResult = new AutomationObjectRunResult(WaitInstance.ID, status, tResultData, null);
                                // Text is copied from the result data, so a failed join shows the
                                // wait-failure message and a successful one shows an empty text.
                                RunResult.Text = RunResult.ResultData;

                                ProcessWorkflowItemInstanceCompletion(WaitInstance.ID, RunResult);
                            }
                            //if is not in the same same wait for is halted. 
                            else
                            {

                                //All parent is not finished this is ANOTHER Wait for when other parent have not finished execution. Wait Until they finish execution create the instance.

                                RunningWorkFlowItemInstance WaitInstance = CreateRunningWorkflowItemInstance(WorkFlowItem, WorkFlowItem.AgentID, LastInlineConditionAgentID, PreviousExecutionAgentID);
                                // This instance is neither registered nor completed here. Its
                                // StatusText is set to "1" only when exactly one parent has
                                // finished; with three parents of which two finished, it stays
                                // unset.
                                if (TaskFinished == 1)
                                    WaitInstance.StatusText = "1";
                                WaitInstance.OnWorkflowItemInstanceStatusChanged += new RunningWorkFlowItemInstance.OnWorkflowItemInstanceStatusChangedEvent(RunningItemInstance_OnInstanceStatusChanged);
                                WaitInstance.Status = WorkFlowItemExecutionStatus.Running;
                            }
                        }
                        break;


                    case ConstructType.Task:
                    case ConstructType.Process:

                        Task tAgentTask;
                        Task tAgentTask2;

                        Boolean tIsVirtualAgentASystemAgent = false;
                        Boolean tIsVirtualAgentAnAgentGroup = false;
                        String tVirtualAgentID = WorkFlowItem.AgentID;

                        RunningWorkFlowItemInstance tTempRunningItemInstance = null;
                        AutomationObjectRunResult tRunResult = null;

                        // Builds a template instance and result on another task. The instance is
                        // marked Finished and the result starts as Error; the template is what
                        // early exits register and complete, and its IgnoredErrors are later
                        // copied to each per-agent instance.
                        tAgentTask = Task.Factory.StartNew(() =>
                        {
                            tTempRunningItemInstance = CreateRunningWorkflowItemInstance(WorkFlowItem, WorkFlowItem.AgentID, LastInlineConditionAgentID, PreviousExecutionAgentID);
                            tTempRunningItemInstance.Status = WorkFlowItemExecutionStatus.Finished;
                            tRunResult = new AutomationObjectRunResult(tTempRunningItemInstance.ID, AutomationObjectRunResultType.Error, String.Empty, null);

                        }, TaskCreationOptions.PreferFairness);

                        tVirtualAgentID = WorkFlowItem.AgentID;
                        tIsVirtualAgentASystemAgent = false;
                        tIsVirtualAgentAnAgentGroup = false;

                        tAgentTask2 = Task.Factory.StartNew(() =>
                        {
                        }, TaskCreationOptions.PreferFairness);

                        // Both tasks must end before the template instance and result are used; an
                        // exception in either one reaches the catch block through WaitAll.
                        Task.WaitAll(tAgentTask, tAgentTask2);

                        // An item that needs an agent but has none named fails as Unrunnable
                        // before the build, enabled and agent checks; those checks are not
                        // reached.
                        if (WorkFlowItemRequiresAgent(WorkFlowItem) && String.IsNullOrEmpty(tVirtualAgentID))
                        {
                            //notify the user that the item cannot be started because no virtual agent was specified.
                            AddRunningWorkflowItemInstance(tTempRunningItemInstance.ID, tTempRunningItemInstance);
                            tRunResult.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_NOAGENTASSIGNED;
                            tRunResult.Result = AutomationObjectRunResultType.Unrunnable;
                            ProcessWorkflowItemInstanceCompletion(tTempRunningItemInstance.ID, tRunResult);

                            break;
                        }

                        //This is an else if, we don't need to test if the item is disabled or has a virtual agent if it
                        //is not configured. we've already told the user that

                        if (String.IsNullOrEmpty(WorkFlowItem.ConstructID))
                        {
                            // An empty ConstructID counts as an unbuilt item. With TaskUnbuilt set
                            // the item fails as Unrunnable; when it is clear the unbuilt text is
                            // recorded as an ignored error and execution continues.
                            if (WorkflowItemProperties.TaskUnbuilt)
                            {
                                AddRunningWorkflowItemInstance(tTempRunningItemInstance.ID, tTempRunningItemInstance);
                                tRunResult.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMUNBUILT;
                                tRunResult.Result = AutomationObjectRunResultType.Unrunnable;
                                ProcessWorkflowItemInstanceCompletion(tTempRunningItemInstance.ID, tRunResult);
                                break;
                            }
                            else
                            {
                                tTempRunningItemInstance.IgnoredErrors.Add(ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMUNBUILT);
                            }
                        }

                        // Same rule as for unbuilt items: TaskDisabled set stops a disabled item
                        // as Unrunnable, otherwise the disabled text joins the ignored errors and
                        // the item still runs.
                        if (!WorkFlowItem.Enabled)
                        {
                            if (WorkflowItemProperties.TaskDisabled)
                            {
                                AddRunningWorkflowItemInstance(tTempRunningItemInstance.ID, tTempRunningItemInstance);
                                tRunResult.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMDISABLED;
                                tRunResult.Result = AutomationObjectRunResultType.Unrunnable;
                                ProcessWorkflowItemInstanceCompletion(tTempRunningItemInstance.ID, tRunResult);
                                break;
                            }
                            else
                            {
                                tTempRunningItemInstance.IgnoredErrors.Add(ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMDISABLED);
                            }
                        }


                        // The agent-enabled checks apply only to items that require an agent and
                        // whose virtual agent is not a system agent.
                        if (WorkFlowItemRequiresAgent(WorkFlowItem) && !tIsVirtualAgentASystemAgent)
                        {
                            // A disabled single agent is judged by AgentDisabled; a disabled agent
                            // group takes the next branch and is judged by AgentGroupDisabled.
                            // Either way a clear flag only records an ignored error.
                            if (!IsAgentEnabled(tVirtualAgentID) && !tIsVirtualAgentAnAgentGroup)
                            {
                                if (WorkflowItemProperties.AgentDisabled)
                                {
                                    //notify the WorkflowInstance that we completed the execution of this item, with a result that says we could not
                                    //proceed due to a disabled agent.
                                    AddRunningWorkflowItemInstance(tTempRunningItemInstance.ID, tTempRunningItemInstance);
                                    tRunResult.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTISDISABLED;
                                    tRunResult.Result = AutomationObjectRunResultType.Unrunnable;
                                    ProcessWorkflowItemInstanceCompletion(tTempRunningItemInstance.ID, tRunResult);

                                    break;
                                }
                                else
                                {
                                    tTempRunningItemInstance.IgnoredErrors.Add(ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTISDISABLED);
                                }
                            }
                            else if (!IsAgentEnabled(tVirtualAgentID) && tIsVirtualAgentAnAgentGroup)
                            {
                                if (WorkflowItemProperties.AgentGroupDisabled)
                                {
                                    //notify the WorkflowInstance that we completed the execution of this item, with a result that says we could not
                                    //proceed due to a disabled agent.
                                    AddRunningWorkflowItemInstance(tTempRunningItemInstance.ID, tTempRunningItemInstance);
                                    tRunResult.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTGROUPISDISABLED;
                                    tRunResult.Result = AutomationObjectRunResultType.Unrunnable;
                                    ProcessWorkflowItemInstanceCompletion(tTempRunningItemInstance.ID, tRunResult);

                                    break;
                                }
                                else
                                {
                                    tTempRunningItemInstance.IgnoredErrors.Add(ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTGROUPISDISABLED);
                                }
                            }
                        }

                        // Turns the virtual agent ID, together with the last inline-condition and
                        // previous execution agent IDs, into the list of agent IDs the item could
                        // run on.
                        List<String> tAgentIDs = MapVirtualAgentIDToAgentIDs(tVirtualAgentID, LastInlineConditionAgentID, PreviousExecutionAgentID);
                        // Filled either by sharing the mapped list or by
                        // ResolveAgentDistributionGroups, which receives this list and may add to
                        // it.
                        List<String> tAgentIDsReady = new List<String>();

                        // Set through the ref argument of ResolveAgentDistributionGroups when the
                        // mapped agents are handled by a distribution group; otherwise it stays
                        // null and the per-instance map updates below are skipped.
                        AgentDistributionGroupInstance tAgentDistributionGroupInstance = null;
                        List<AgentDistributionGroupInstance> tAgentDistributionGroupInstances = null;

                        // Each workflow item keeps one list of distribution-group instances,
                        // created on first use. The lookup and the Add run under one lock, so
                        // items starting together neither add the same key twice nor read the
                        // dictionary while another Add changes it.
                        lock (m_AgentDistributionGroupLists)
                        {
                            // TryGetValue and the Add both run inside the lock, so the list for an
                            // item is created only once; the returned list object is then shared
                            // by all starts of that item.
                            if (!m_AgentDistributionGroupLists.TryGetValue(WorkFlowItem.ID, out tAgentDistributionGroupInstances))
                            {
                                tAgentDistributionGroupInstances = new List<AgentDistributionGroupInstance>();
                                m_AgentDistributionGroupLists.Add(WorkFlowItem.ID, tAgentDistributionGroupInstances);
                            }
                        }

                        if (tIsVirtualAgentASystemAgent)
                        {
                            // The ready list becomes the same object as the mapped list rather
                            // than a copy.
                            tAgentIDsReady = tAgentIDs;
                        }
                        else if ((tAgentIDs.Count == 1 && tAgentIDs[0] == tVirtualAgentID))
                        {
                            tAgentIDsReady = tAgentIDs;
                        }
                        else if (tAgentIDs.Count == 0)
                        {
                            // An empty mapping for a plain agent fails as no agent assigned,
                            // regardless of the property flags.
                            if (!tIsVirtualAgentAnAgentGroup)
                            {
                                AddRunningWorkflowItemInstance(tTempRunningItemInstance.ID, tTempRunningItemInstance);
                                tRunResult.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_NOAGENTASSIGNED;
                                tRunResult.Result = AutomationObjectRunResultType.Unrunnable;
                                ProcessWorkflowItemInstanceCompletion(tTempRunningItemInstance.ID, tRunResult);
                                break;
                            }
                            else
                            {
                                // With AgentGroupEmpty set, an empty group stops the item as
                                // Unrunnable; otherwise the lines below complete it at once with a
                                // Success result.
                                if (WorkflowItemProperties.AgentGroupEmpty)
                                {
                                    AddRunningWorkflowItemInstance(tTempRunningItemInstance.ID, tTempRunningItemInstance);
                                    tRunResult.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTGROUPEMPTY;
                                    tRunResult.Result = AutomationObjectRunResultType.Unrunnable;
                                    ProcessWorkflowItemInstanceCompletion(tTempRunningItemInstance.ID, tRunResult);
                                    break;
                                }

                                // The item finishes as Success without running on any agent: the
                                // template instance is registered, the empty-group text is
                                // recorded as ignored, and the result text stays empty.
                                AddRunningWorkflowItemInstance(tTempRunningItemInstance.ID, tTempRunningItemInstance);
                                tTempRunningItemInstance.IgnoredErrors.Add(ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTGROUPEMPTY);
                                tRunResult.Result = AutomationObjectRunResultType.Success;
                                ProcessWorkflowItemInstanceCompletion(tTempRunningItemInstance.ID, tRunResult);
                                break;
                            }
                        }

                        else
                        {
                            // Used when the mapping gives several IDs or one ID different from the
                            // virtual agent, for example "V" mapped to ["A", "B"]; the ready list
                            // and the group instance are filled by that call.
                            ResolveAgentDistributionGroups(tAgentDistributionGroupInstances, ref tAgentDistributionGroupInstance, WorkFlowItem, tVirtualAgentID, tAgentIDs, tAgentIDsReady, WorkflowItemProperties);
                        }

                        // Reached when distribution resolution left no agent ready; the item fails
                        // as no agent assigned.
                        if (tAgentIDsReady.Count == 0)
                        {
                            AddRunningWorkflowItemInstance(tTempRunningItemInstance.ID, tTempRunningItemInstance);
                            tRunResult.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_NOAGENTASSIGNED;
                            tRunResult.Result = AutomationObjectRunResultType.Unrunnable;
                            ProcessWorkflowItemInstanceCompletion(tTempRunningItemInstance.ID, tRunResult);
                        }
                        else
                        {
                            if (tAgentDistributionGroupInstance != null)
                            {
                                // The Contains check under the list's lock adds a group instance
                                // only once, even when ResolveAgentDistributionGroups handed back
                                // one that is already in the item's list.
                                lock (tAgentDistributionGroupInstances)
                                {
                                    if (!tAgentDistributionGroupInstances.Contains(tAgentDistributionGroupInstance))
                                        tAgentDistributionGroupInstances.Add(tAgentDistributionGroupInstance);
                                }
                            }

                            RunningWorkFlowItemInstance RunningItemInstance;

                            IWorkFlowItemConstruct theConstruct = null;
                            Task tCreateConstructDoWorkTask = Task.Factory.StartNew(() =>
                            {
                            }, TaskCreationOptions.PreferFairness);


                            List<RunningWorkFlowItemInstance> RunningWorkflowItemInstances = new List<RunningWorkFlowItemInstance>();

                            // One running instance is created per ready agent; ready agents ["A",
                            // "B"] give two instances. Each gets the transaction ID, the status
                            // handler and a copy of the template's ignored errors; AddRange copies
                            // the entries, so the instances do not share one list.
                            foreach (String ReadyAgentID in tAgentIDsReady)
                            {
                                RunningItemInstance = CreateRunningWorkflowItemInstance(WorkFlowItem, ReadyAgentID, LastInlineConditionAgentID, PreviousExecutionAgentID);
                                RunningItemInstance.TransactionID = m_TransactionID;
                                RunningItemInstance.OnWorkflowItemInstanceStatusChanged += new RunningWorkFlowItemInstance.OnWorkflowItemInstanceStatusChangedEvent(RunningItemInstance_OnInstanceStatusChanged);
                                RunningItemInstance.IgnoredErrors.AddRange(tTempRunningItemInstance.IgnoredErrors);

                                if (!String.IsNullOrEmpty(RetryInstanceID))
                                    RunningItemInstance.RetryInstanceID = RetryInstanceID;

                                if (tAgentDistributionGroupInstance != null)
                                {
                                    // Both group maps are keyed by the new instance ID, and
                                    // Dictionary.Add throws if that ID is already present. Every
                                    // instance starts with an Undefined run result in the group.
                                    tAgentDistributionGroupInstance.WorkflowItemInstanceIDToAgentID.Add(RunningItemInstance.ID, RunningItemInstance.AgentID);
                                    tAgentDistributionGroupInstance.WorkflowItemInstanceIDToRunResult.Add(RunningItemInstance.ID, AutomationObjectRunResultType.Undefined);
                                }

                                RunningWorkflowItemInstances.Add(RunningItemInstance);
                            }


                            // Waited for before any instance is registered, so all the instances
                            // and their group entries exist before the first one is started below.
                            tCreateConstructDoWorkTask.Wait();

                            foreach (RunningWorkFlowItemInstance RunningWorkflowItemInstance in RunningWorkflowItemInstances)
                            {
                                // theConstruct is assigned to every instance of this item, so they
                                // all refer to the same object.
                                RunningWorkflowItemInstance.RunningConstruct = theConstruct;
                                AddRunningWorkflowItemInstance(RunningWorkflowItemInstance.ID, RunningWorkflowItemInstance);

                                // Timeout timers are started per instance after registration,
                                // using the timeout value and unit from the deserialized
                                // properties.
                                if (WorkflowItemProperties.TimeoutEnabled)
                                    StartWorkflowItemInstanceTimeoutTimer(RunningWorkflowItemInstance.ID, WorkflowItemProperties.Timeout, WorkflowItemProperties.TimeoutUnit);

                                // With no subscriber to OnWorkflowItemInstanceStarted, the
                                // instances stay registered, and timed if enabled, but nothing in
                                // this method starts or completes them.
                                if (OnWorkflowItemInstanceStarted != null)
                                {
                                    //this event called when a construct started to execute
                                    ConstructExecutionResult result = OnWorkflowItemInstanceStarted(this, RunningWorkflowItemInstance, RunningWorkflowItemInstance.AgentID);

                                    // Only an Undefined return leads to the potential-error check;
                                    // any other value returned by the handler ends this method's
                                    // handling of that instance.
                                    if (result == ConstructExecutionResult.Undefined)
                                    {
                                        // A fresh result per instance copies the template result's
                                        // fields but carries this instance's ID; the template's
                                        // Result may already have been changed while an earlier
                                        // instance in this loop was handled.
                                        AutomationObjectRunResult RunResult = new AutomationObjectRunResult(RunningWorkflowItemInstance.ID, tRunResult.Result, tRunResult.ResultData, tRunResult.VariableData);
                                        RunResult.Text = tRunResult.Text;
                                        RunResult.AgentID = tRunResult.AgentID;
                                        RunResult.WorkFlowItemIndex = tRunResult.WorkFlowItemIndex;

                                        bool HasUnIgnoredError = false;

                                        // Each potential error picks a property flag and a
                                        // message. Agent-related errors read the Subset flags when
                                        // the virtual agent is a group and the plain Agent flags
                                        // otherwise; Empty always takes the Unrunnable path.
                                        foreach (ConstructExecutionResult PotentialError in RunningWorkflowItemInstance.PotentialErrors)
                                        {
                                            result = PotentialError;
                                            bool processError = false;
                                            bool shouldIgnore = false;
                                            string ErrorText = string.Empty;

                                            //aggregate all of the ignored errors, these should be ignored if there are actually successes
                                            switch (result)
                                            {
                                                case ConstructExecutionResult.Disabled:
                                                    processError = true;
                                                    shouldIgnore = WorkflowItemProperties.TaskDisabled;
                                                    ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_DISABLED;
                                                    break;

                                                case ConstructExecutionResult.ItemUnbuilt:
                                                    processError = true;
                                                    shouldIgnore = WorkflowItemProperties.TaskUnbuilt;
                                                    ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMUNBUILT;
                                                    break;

                                                case ConstructExecutionResult.Empty:
                                                    processError = true;
                                                    shouldIgnore = true;
                                                    ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_EMPTY;
                                                    break;

                                                case ConstructExecutionResult.Excluded:
                                                    processError = true;
                                                    shouldIgnore = WorkflowItemProperties.TaskExcluded;
                                                    ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_EXCLUDED;
                                                    break;

                                                case ConstructExecutionResult.AgentNotFound:
                                                    if (!tIsVirtualAgentAnAgentGroup)
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.AgentUnavailable;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTNOTFOUND;
                                                    }
                                                    else
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.SubsetAgentUnavailable;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTNOTFOUND;
                                                    }

                                                    break;

                                                case ConstructExecutionResult.AgentNoLongerConnected:
                                                    if (!tIsVirtualAgentAnAgentGroup)
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.AgentUnavailable;
                                                        // The not-connected message names the agent when the
                                                        // instance has an Agent object, and otherwise uses
                                                        // the generic resource text.
                                                        if (RunningWorkflowItemInstance.Agent != null)
                                                            ErrorText = String.Format("the agent '{0}' is not connected.", RunningWorkflowItemInstance.Agent.Name);
                                                        else
                                                            ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTNOTCONNECTED;
                                                    }
                                                    else
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.SubsetAgentUnavailable;
                                                        if (RunningWorkflowItemInstance.Agent != null)
                                                            ErrorText = String.Format("the agent '{0}' is not connected.", RunningWorkflowItemInstance.Agent.Name);
                                                        else
                                                            ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTNOTCONNECTED;
                                                    }
                                                    break;

                                                case ConstructExecutionResult.AgentDisabled:
                                                    if (!tIsVirtualAgentAnAgentGroup)
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.AgentDisabled;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTISDISABLED;
                                                    }
                                                    else
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.SubsetAgentDisabled;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTISDISABLED;
                                                    }
                                                    break;

                                                case ConstructExecutionResult.Restricted:
                                                    if (!tIsVirtualAgentAnAgentGroup)
                                                    {

                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.AgentStaging;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTRESTRICTED;

                                                    }
                                                    else
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.SubsetAgentStaging;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTRESTRICTED;
                                                    }
                                                    break;

                                                case ConstructExecutionResult.TaskCannotRunOnProcessAgent:
                                                    if (!tIsVirtualAgentAnAgentGroup)
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.AgentIncompatible;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_TASKAGENTCANNOTRUNPROCESS;
                                                    }
                                                    else
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.SubsetAgentIncompatible;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_TASKAGENTCANNOTRUNPROCESS;
                                                    }
                                                    break;

                                                case ConstructExecutionResult.ProcessAgentCannotRunTask:
                                                    if (!tIsVirtualAgentAnAgentGroup)
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.AgentIncompatible;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_PROCESSAGENTCANNOTRUNTASK;
                                                    }
                                                    else
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.SubsetAgentIncompatible;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_PROCESSAGENTCANNOTRUNTASK;
                                                    }

                                                    break;

                                                case ConstructExecutionResult.AgentExcluded:
                                                    if (!tIsVirtualAgentAnAgentGroup)
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.AgentExcluded;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTEXCLUDED;
                                                    }
                                                    else
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.SubsetAgentExcluded;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTEXCLUDED;
                                                    }

                                                    break;

                                                case ConstructExecutionResult.Undefined:
                                                    tRunResult.Result = AutomationObjectRunResultType.Success;
                                                    break;
                                            }

                                            // The first error whose flag is set completes this
                                            // instance as Unrunnable with that error's text; after
                                            // that HasUnIgnoredError skips the later errors.
                                            // Errors whose flag is clear go into IgnoredErrors
                                            // once each. Example: AgentDisabled with a clear flag,
                                            // then Empty: the disabled text is recorded, then the
                                            // instance completes Unrunnable with the empty text.
                                            if (processError)
                                            {
                                                if (!HasUnIgnoredError)
                                                {
                                                    if (shouldIgnore)
                                                    {
                                                        HasUnIgnoredError = true;

                                                        RunResult.Text = ErrorText;
                                                        tRunResult.Result = AutomationObjectRunResultType.Unrunnable;
                                                        RunResult.Result = AutomationObjectRunResultType.Unrunnable;
                                                        ProcessWorkflowItemInstanceCompletion(RunningWorkflowItemInstance.ID, RunResult);
                                                    }
                                                    else
                                                    {
                                                        // The Contains check stops the same message from
                                                        // being recorded twice, for instance when the
                                                        // template already noted a disabled agent.
                                                        if (!RunningWorkflowItemInstance.IgnoredErrors.Contains(ErrorText))
                                                            RunningWorkflowItemInstance.IgnoredErrors.Add(ErrorText);
                                                        RunResult.Result = AutomationObjectRunResultType.Success;
                                                    }
                                                }
                                            }
                                        }

                                        //This assumes that we are running the task one time. something like MobileIron task may be simpler since it does not have to know about virtual agents
                                        if (!HasUnIgnoredError)
                                        {
                                            // When no error stopped the instance and it holds at
                                            // least one ignored error, including one inherited
                                            // from the template, it is completed as Success at
                                            // once. With no ignored errors nothing is completed
                                            // here, and the instance stays registered for a later
                                            // completion.
                                            if (RunningWorkflowItemInstance.IgnoredErrors.Count > 0)
                                            {
                                                RunResult.Result = AutomationObjectRunResultType.Success;
                                                // This path calls
                                                // ProcessWorkflowItemInstanceCompletion_OnThread,
                                                // while the other completions in this method call
                                                // ProcessWorkflowItemInstanceCompletion.
                                                ProcessWorkflowItemInstanceCompletion_OnThread(RunningWorkflowItemInstance.ID, RunResult);
                                            }
                                        }

                                    }
                                }
                            }

                        }
                        break;

                    case ConstructType.Action:

                        // Actions get one instance and no agent mapping; the disabled and unbuilt
                        // checks below use the Task flags and are made in the reverse order from
                        // the task case.
                        RunningWorkFlowItemInstance NewActionInstance = CreateRunningWorkflowItemInstance(WorkFlowItem, WorkFlowItem.AgentID, LastInlineConditionAgentID, PreviousExecutionAgentID);
                        NewActionInstance.TransactionID = m_TransactionID;
                        NewActionInstance.OnWorkflowItemInstanceStatusChanged += new RunningWorkFlowItemInstance.OnWorkflowItemInstanceStatusChangedEvent(RunningItemInstance_OnInstanceStatusChanged);
                        AutomationObjectRunResult ActionInstanceRunResult = new AutomationObjectRunResult(NewActionInstance.ID, AutomationObjectRunResultType.Failure, String.Empty, null);

                        if (!WorkFlowItem.Enabled)
                        {
                            if (WorkflowItemProperties.TaskDisabled)
                            {
                                AddRunningWorkflowItemInstance(NewActionInstance.ID, NewActionInstance);
                                ActionInstanceRunResult.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMDISABLED;
                                ActionInstanceRunResult.Result = AutomationObjectRunResultType.Unrunnable;

                                ProcessWorkflowItemInstanceCompletion(NewActionInstance.ID, ActionInstanceRunResult);
                                break;
                            }
                            else
                            {
                                NewActionInstance.IgnoredErrors.Add(ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMDISABLED);
                            }
                        }

                        if (String.IsNullOrEmpty(WorkFlowItem.ConstructID))
                        {
                            if (WorkflowItemProperties.TaskUnbuilt)
                            {
                                AddRunningWorkflowItemInstance(NewActionInstance.ID, NewActionInstance);
                                ActionInstanceRunResult.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMUNBUILT;
                                ActionInstanceRunResult.Result = AutomationObjectRunResultType.Unrunnable;

                                ProcessWorkflowItemInstanceCompletion(NewActionInstance.ID, ActionInstanceRunResult);
                                break;
                            }
                            else
                            {
                                NewActionInstance.IgnoredErrors.Add(ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMUNBUILT);
                            }
                        }

                        // Registration, the timeout timer and the Running status all happen before
                        // the start event, so the handler sees a registered, timed instance.
                        AddRunningWorkflowItemInstance(NewActionInstance.ID, NewActionInstance);

                        if (WorkflowItemProperties.TimeoutEnabled)
                            StartWorkflowItemInstanceTimeoutTimer(NewActionInstance.ID, WorkflowItemProperties.Timeout, WorkflowItemProperties.TimeoutUnit);

                        NewActionInstance.Status = WorkFlowItemExecutionStatus.Running;
                        RunningWorkFlowItemInstance tRunningWorkFlowActionItemInstance = NewActionInstance;
                        tRunningWorkFlowActionItemInstance.TransactionID = m_TransactionID;
                        if (OnWorkflowItemInstanceStarted != null)
                        {
                            // The action is started with an empty agent ID, since no agent is
                            // resolved for actions.
                            ConstructExecutionResult result = OnWorkflowItemInstanceStarted(this, NewActionInstance, String.Empty);
                            if (result == ConstructExecutionResult.Undefined)
                            {
                                bool HasUnIgnoredError = false;
                                // This loop has no HasUnIgnoredError guard inside it: each error
                                // whose flag is set calls ProcessWorkflowItemInstanceCompletion
                                // for the same instance, and the loop continues after it. Only the
                                // Disabled, ItemUnbuilt, Empty and Excluded results are mapped;
                                // other values are passed over.
                                foreach (ConstructExecutionResult PotentialError in tRunningWorkFlowActionItemInstance.PotentialErrors)
                                {
                                    result = PotentialError;
                                    bool processError = false;
                                    bool shouldIgnore = false;
                                    string ErrorText = string.Empty;

                                    //aggregate all of the ignored errors, these should be ignored if there are actually successes
                                    switch (result)
                                    {
                                        case ConstructExecutionResult.Disabled:
                                            processError = true;
                                            shouldIgnore = WorkflowItemProperties.TaskDisabled;
                                            ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_DISABLED;
                                            break;

                                        case ConstructExecutionResult.ItemUnbuilt:
                                            processError = true;
                                            shouldIgnore = WorkflowItemProperties.TaskUnbuilt;
                                            ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMUNBUILT;
                                            break;
                                        case ConstructExecutionResult.Empty:
                                            processError = true;
                                            shouldIgnore = true;
                                            ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_EMPTY;
                                            break;

                                        case ConstructExecutionResult.Excluded:
                                            processError = true;
                                            shouldIgnore = WorkflowItemProperties.TaskExcluded;
                                            ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_EXCLUDED;
                                            break;

                                        case ConstructExecutionResult.Undefined:
                                            ActionInstanceRunResult.Result = AutomationObjectRunResultType.Success;
                                            break;
                                    }

                                    if (processError)
                                    {
                                        if (shouldIgnore)
                                        {
                                            HasUnIgnoredError = true;

                                            ActionInstanceRunResult.Text = ErrorText;
                                            ActionInstanceRunResult.Result = AutomationObjectRunResultType.Unrunnable;
                                            ProcessWorkflowItemInstanceCompletion(tRunningWorkFlowActionItemInstance.ID, ActionInstanceRunResult);
                                        }
                                        else
                                        {
                                            if (!tRunningWorkFlowActionItemInstance.IgnoredErrors.Contains(ErrorText))
                                                tRunningWorkFlowActionItemInstance.IgnoredErrors.Add(ErrorText);
                                            ActionInstanceRunResult.Result = AutomationObjectRunResultType.Success;
                                        }
                                    }
                                }

                                // As in the task case, a start with ignored errors and no flagged
                                // error completes as Success immediately; with no ignored errors
                                // the instance stays registered without a completion here.
                                if (!HasUnIgnoredError)
                                {
                                    if (tRunningWorkFlowActionItemInstance.IgnoredErrors.Count > 0)
                                    {
                                        ActionInstanceRunResult.Result = AutomationObjectRunResultType.Success;
                                        ProcessWorkflowItemInstanceCompletion(tRunningWorkFlowActionItemInstance.ID, ActionInstanceRunResult);
                                    }
                                }
                            }
                        }

                        break;

                    case ConstructType.Trigger:

                        // The first trigger instance serves the checks and early exits; the
                        // instance that actually starts is created later under the trigger's own
                        // agent ID.
                        RunningWorkFlowItemInstance NewTriggerInstance = CreateRunningWorkflowItemInstance(WorkFlowItem, WorkFlowItem.AgentID, LastInlineConditionAgentID, PreviousExecutionAgentID);
                        NewTriggerInstance.TransactionID = m_TransactionID;
                        NewTriggerInstance.OnWorkflowItemInstanceStatusChanged += new RunningWorkFlowItemInstance.OnWorkflowItemInstanceStatusChangedEvent(RunningItemInstance_OnInstanceStatusChanged);

                        AutomationObjectRunResult tRunResult2 = new AutomationObjectRunResult(NewTriggerInstance.ID, AutomationObjectRunResultType.Failure, String.Empty, null);
                        string tAgentIDTrigger = WorkFlowItem.AgentID;

                        // Compared with String.Empty rather than IsNullOrEmpty, so a null AgentID
                        // passes this check and goes on to the agent lookups.
                        if (WorkFlowItemRequiresAgent(WorkFlowItem) && WorkFlowItem.AgentID == String.Empty)
                        {
                            AddRunningWorkflowItemInstance(NewTriggerInstance.ID, NewTriggerInstance);
                            tRunResult2.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_NOAGENTASSIGNED;
                            tRunResult2.Result = AutomationObjectRunResultType.Unrunnable;

                            ProcessWorkflowItemInstanceCompletion(NewTriggerInstance.ID, tRunResult2);

                            break;
                        }

                        // Both facts are taken from the trigger's virtual agent ID: whether it is
                        // a system agent, and whether GetAgentGroup finds a group for it.
                        bool bIsSystemAgent = InfoManager.IsVirtualAgentASystemAgent(tAgentIDTrigger);

                        bool bIsAgentGroup = false;
                        if (GetAgentGroup(tAgentIDTrigger) != null)
                            bIsAgentGroup = true;

                        if (!WorkFlowItem.Enabled)
                        {
                            // Triggers use their own TriggerDisabled, TriggerUnbuilt and
                            // TriggerUnlicensed flags; as elsewhere, a set flag stops the item as
                            // Unrunnable and a clear one records an ignored error.
                            if (WorkflowItemProperties.TriggerDisabled)
                            {
                                AddRunningWorkflowItemInstance(NewTriggerInstance.ID, NewTriggerInstance);
                                tRunResult2.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMDISABLED;
                                tRunResult2.Result = AutomationObjectRunResultType.Unrunnable;
                                ProcessWorkflowItemInstanceCompletion(NewTriggerInstance.ID, tRunResult2);
                                break;
                            }
                            else
                            {
                                NewTriggerInstance.IgnoredErrors.Add(ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMDISABLED);
                            }
                        }

                        if (String.IsNullOrEmpty(WorkFlowItem.ConstructID))
                        {
                            if (WorkflowItemProperties.TriggerUnbuilt)
                            {
                                AddRunningWorkflowItemInstance(NewTriggerInstance.ID, NewTriggerInstance);
                                tRunResult2.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMUNBUILT;
                                tRunResult2.Result = AutomationObjectRunResultType.Unrunnable;
                                ProcessWorkflowItemInstanceCompletion(NewTriggerInstance.ID, tRunResult2);
                                break;
                            }
                            else
                            {
                                NewTriggerInstance.IgnoredErrors.Add(ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMUNBUILT);
                            }
                        }

                        //Validate that the Trigger Type is licensed on current server
                        WorkFlowTriggerConstruct hpWorkFlowTriggerConstruct = (WorkFlowTriggerConstruct)WorkFlowItem;

                        // Licensing is judged on the trigger type after the disabled and unbuilt
                        // checks, and the unlicensed message is a literal string rather than a
                        // resource text.
                        if (!IsTriggerTypeLicensed(hpWorkFlowTriggerConstruct.TriggerType))
                        {
                            if (WorkflowItemProperties.TriggerUnlicensed)
                            {
                                AddRunningWorkflowItemInstance(NewTriggerInstance.ID, NewTriggerInstance);
                                tRunResult2.Text = "the item is unlicensed";
                                tRunResult2.Result = AutomationObjectRunResultType.Unrunnable;
                                ProcessWorkflowItemInstanceCompletion(NewTriggerInstance.ID, tRunResult2);
                                break;
                            }
                            else
                            {
                                NewTriggerInstance.IgnoredErrors.Add("the item is unlicensed");
                            }
                        }

                        // Unlike the task case, this agent check does not exclude system agents;
                        // any agent that requires enabling and is disabled goes through it, and
                        // the group flag decides which property applies.
                        if (WorkFlowItemRequiresAgent(WorkFlowItem) && !IsAgentEnabled(tAgentIDTrigger))
                        {
                            if (!bIsAgentGroup)
                            {
                                if (WorkflowItemProperties.AgentDisabled)
                                {
                                    AddRunningWorkflowItemInstance(NewTriggerInstance.ID, NewTriggerInstance);
                                    tRunResult2.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTISDISABLED;
                                    tRunResult2.Result = AutomationObjectRunResultType.Unrunnable;
                                    ProcessWorkflowItemInstanceCompletion(NewTriggerInstance.ID, tRunResult2);
                                    break;
                                }
                                else
                                {
                                    NewTriggerInstance.IgnoredErrors.Add(ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTISDISABLED);
                                }
                            }
                            else
                            {
                                if (WorkflowItemProperties.AgentGroupDisabled)
                                {
                                    AddRunningWorkflowItemInstance(NewTriggerInstance.ID, NewTriggerInstance);
                                    tRunResult2.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTGROUPISDISABLED;
                                    tRunResult2.Result = AutomationObjectRunResultType.Unrunnable;
                                    ProcessWorkflowItemInstanceCompletion(NewTriggerInstance.ID, tRunResult2);
                                    break;
                                }
                                else
                                {
                                    NewTriggerInstance.IgnoredErrors.Add(ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTGROUPISDISABLED);
                                }
                            }
                        }

                        // The agent mapping and the per-item distribution list follow the same
                        // steps as the task case, with the trigger's agent ID.
                        List<String> tAgentIDsTrigger = MapVirtualAgentIDToAgentIDs(tAgentIDTrigger, LastInlineConditionAgentID, PreviousExecutionAgentID);
                        List<String> tAgentIDsTriggerReady = new List<String>();

                        AgentDistributionGroupInstance tAgentDistributionGroupInstanceTrigger = null;
                        List<AgentDistributionGroupInstance> tAgentDistributionGroupInstancesTrigger = null;

                        lock (m_AgentDistributionGroupLists)
                        {
                            if (!m_AgentDistributionGroupLists.TryGetValue(WorkFlowItem.ID, out tAgentDistributionGroupInstancesTrigger))
                            {
                                tAgentDistributionGroupInstancesTrigger = new List<AgentDistributionGroupInstance>();
                                m_AgentDistributionGroupLists.Add(WorkFlowItem.ID, tAgentDistributionGroupInstancesTrigger);
                            }
                        }

                        // A system agent accepts every mapped ID as ready without distribution
                        // resolution.
                        if (bIsSystemAgent)
                        {
                            tAgentIDsTriggerReady = tAgentIDsTrigger;
                        }
                        else if ((tAgentIDsTrigger.Count == 1 && tAgentIDsTrigger[0] == tAgentIDTrigger))
                        {
                            tAgentIDsTriggerReady = tAgentIDsTrigger;
                        }
                        else if (tAgentIDsTrigger.Count == 0)
                        {
                            // An empty mapping is judged by AgentGroupEmpty whether or not the
                            // agent is a group; with the flag clear, the trigger completes as
                            // Success with the empty-group text recorded as ignored.
                            if (WorkflowItemProperties.AgentGroupEmpty)
                            {
                                AddRunningWorkflowItemInstance(NewTriggerInstance.ID, NewTriggerInstance);
                                tRunResult2.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTGROUPEMPTY;
                                tRunResult2.Result = AutomationObjectRunResultType.Unrunnable;
                                ProcessWorkflowItemInstanceCompletion(NewTriggerInstance.ID, tRunResult2);
                                break;
                            }

                            AddRunningWorkflowItemInstance(NewTriggerInstance.ID, NewTriggerInstance);
                            NewTriggerInstance.IgnoredErrors.Add(ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTGROUPEMPTY);
                            tRunResult2.Result = AutomationObjectRunResultType.Success;
                            ProcessWorkflowItemInstanceCompletion(NewTriggerInstance.ID, tRunResult2);

                            break;
                        }

                        else
                        {
                            ResolveAgentDistributionGroups(tAgentDistributionGroupInstancesTrigger, ref tAgentDistributionGroupInstanceTrigger, WorkFlowItem, tAgentIDTrigger, tAgentIDsTrigger, tAgentIDsTriggerReady, WorkflowItemProperties);
                        }

                        // No ready agents after resolution fails the trigger as no agent assigned.
                        if (tAgentIDsTriggerReady.Count == 0)
                        {
                            AddRunningWorkflowItemInstance(NewTriggerInstance.ID, NewTriggerInstance);
                            tRunResult2.Text = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_NOAGENTASSIGNED;
                            tRunResult2.Result = AutomationObjectRunResultType.Unrunnable;
                            ProcessWorkflowItemInstanceCompletion(NewTriggerInstance.ID, tRunResult2);
                        }
                        else
                        {
                            if (tAgentDistributionGroupInstanceTrigger != null)
                            {
                                lock (tAgentDistributionGroupInstancesTrigger)
                                {
                                    if (!tAgentDistributionGroupInstancesTrigger.Contains(tAgentDistributionGroupInstanceTrigger))
                                        tAgentDistributionGroupInstancesTrigger.Add(tAgentDistributionGroupInstanceTrigger);
                                }
                            }

                            // Only one running instance is made for the trigger, whatever the
                            // number of ready agents; it is created under the virtual agent ID and
                            // has its AgentID changed for each agent in the loop below.
                            RunningWorkFlowItemInstance RunningItemInstanceTrigger = CreateRunningWorkflowItemInstance(WorkFlowItem, tAgentIDTrigger, LastInlineConditionAgentID, PreviousExecutionAgentID);
                            RunningItemInstanceTrigger.TransactionID = m_TransactionID;
                            RunningItemInstanceTrigger.OnWorkflowItemInstanceStatusChanged += new RunningWorkFlowItemInstance.OnWorkflowItemInstanceStatusChangedEvent(RunningItemInstance_OnInstanceStatusChanged);

                            // Assigns the list itself rather than copying entries, so this
                            // instance and the first trigger instance share one IgnoredErrors
                            // list.
                            RunningItemInstanceTrigger.IgnoredErrors = NewTriggerInstance.IgnoredErrors;

                            if (!String.IsNullOrEmpty(RetryInstanceID))
                                RunningItemInstanceTrigger.RetryInstanceID = RetryInstanceID;

                            if (tAgentDistributionGroupInstanceTrigger != null)
                            {
                                // Only the one trigger instance is entered into the group maps,
                                // keyed by its ID and the virtual agent ID it holds at this point.
                                tAgentDistributionGroupInstanceTrigger.WorkflowItemInstanceIDToAgentID.Add(RunningItemInstanceTrigger.ID, RunningItemInstanceTrigger.AgentID);
                                tAgentDistributionGroupInstanceTrigger.WorkflowItemInstanceIDToRunResult.Add(RunningItemInstanceTrigger.ID, AutomationObjectRunResultType.Undefined);
                            }

                            AddRunningWorkflowItemInstance(RunningItemInstanceTrigger.ID, RunningItemInstanceTrigger);

                            if (WorkflowItemProperties.TimeoutEnabled)
                                StartWorkflowItemInstanceTimeoutTimer(RunningItemInstanceTrigger.ID, WorkflowItemProperties.Timeout, WorkflowItemProperties.TimeoutUnit);

                            RunningItemInstanceTrigger.Status = WorkFlowItemExecutionStatus.Running;

                            if (OnWorkflowItemInstanceStarted != null)
                            {
                                // Counts agents whose start returned Undefined, not only those
                                // that ended with an error.
                                int ErrorCount = 0;
                                for (int i = 0; i < tAgentIDsTriggerReady.Count; i++)
                                {
                                    string ReadyAgentID = tAgentIDsTriggerReady[i];

                                    //if we are starting up the same trigger on multiple clients, we just need to register the first one.
                                    if (i > 0)
                                        RunningItemInstanceTrigger.RegisterInstance = false;

                                    // The same instance is started once per ready agent, each time
                                    // with AgentID changed to that agent.
                                    RunningItemInstanceTrigger.AgentID = ReadyAgentID;

                                    //this event called when a trigger started to execute

                                    ConstructExecutionResult result = OnWorkflowItemInstanceStarted(this, RunningItemInstanceTrigger, ReadyAgentID);

                                    if (result == ConstructExecutionResult.Undefined)
                                    {
                                        bool HasUnIgnoredError = false;
                                        ErrorCount++;
                                        foreach (ConstructExecutionResult PotentialError in RunningItemInstanceTrigger.PotentialErrors)
                                        {
                                            result = PotentialError;
                                            bool processError = false;
                                            bool shouldIgnore = false;
                                            string ErrorText = string.Empty;

                                            //aggregate all of the ignored errors, these should be ignored if there are actually successes
                                            switch (result)
                                            {
                                                case ConstructExecutionResult.Disabled:
                                                    processError = true;
                                                    shouldIgnore = WorkflowItemProperties.TriggerDisabled;
                                                    ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_DISABLED;
                                                    break;

                                                case ConstructExecutionResult.ItemUnbuilt:
                                                    processError = true;
                                                    shouldIgnore = WorkflowItemProperties.TriggerUnbuilt;
                                                    ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_ITEMUNBUILT;
                                                    break;
                                                case ConstructExecutionResult.Empty:
                                                    processError = true;
                                                    shouldIgnore = true;
                                                    ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_EMPTY;
                                                    break;

                                                case ConstructExecutionResult.Excluded:
                                                    processError = true;
                                                    shouldIgnore = WorkflowItemProperties.TriggerUnbuilt;
                                                    ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_EXCLUDED;
                                                    break;

                                                case ConstructExecutionResult.AgentNotFound:
                                                    if (!bIsAgentGroup)
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.AgentUnavailable;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTNOTFOUND;
                                                    }
                                                    else
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.SubsetAgentUnavailable;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTNOTFOUND;
                                                    }

                                                    break;

                                                case ConstructExecutionResult.AgentNoLongerConnected:
                                                    if (!bIsAgentGroup)
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.AgentUnavailable;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTNOTCONNECTED;
                                                    }
                                                    else
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.SubsetAgentUnavailable;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTNOTCONNECTED;
                                                    }
                                                    break;

                                                case ConstructExecutionResult.AgentDisabled:
                                                    if (!bIsAgentGroup)
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.AgentDisabled;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTISDISABLED;
                                                    }
                                                    else
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.SubsetAgentDisabled;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTISDISABLED;
                                                    }
                                                    break;

                                                case ConstructExecutionResult.Restricted:
                                                    if (!bIsAgentGroup)
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.AgentStaging;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTRESTRICTED;
                                                    }
                                                    else
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.SubsetAgentStaging;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTRESTRICTED;
                                                    }
                                                    break;

                                                case ConstructExecutionResult.ProcessAgentCannotRunCondition:
                                                    if (!bIsAgentGroup)
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.AgentIncompatible;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_PROCESSAGENTCANNOTRUNCONDITION;
                                                    }
                                                    else
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.SubsetAgentIncompatible;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_PROCESSAGENTCANNOTRUNCONDITION;
                                                    }
                                                    break;

                                                case ConstructExecutionResult.AgentExcluded:
                                                    if (!bIsAgentGroup)
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.AgentExcluded;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTEXCLUDED;
                                                    }
                                                    else
                                                    {
                                                        processError = true;
                                                        shouldIgnore = WorkflowItemProperties.SubsetAgentExcluded;
                                                        ErrorText = ResourceStrings.ExecutionStrings.CONSTRUCT_FAIL_AGENTEXCLUDED;
                                                    }

                                                    break;

                                                case ConstructExecutionResult.Undefined:
                                                    tRunResult2.Result = AutomationObjectRunResultType.Success;
                                                    break;


                                            }

                                            // No HasUnIgnoredError guard here: each flagged error
                                            // completes the shared instance as Unrunnable, and the
                                            // flag only suppresses the Success completion after
                                            // the loop.
                                            if (processError)
                                            {
                                                if (shouldIgnore)
                                                {
                                                    HasUnIgnoredError = true;

                                                    tRunResult2.Text = ErrorText;
                                                    tRunResult2.Result = AutomationObjectRunResultType.Unrunnable;
                                                    ProcessWorkflowItemInstanceCompletion(RunningItemInstanceTrigger.ID, tRunResult2);

                                                }
                                                else
                                                {
                                                    if (!RunningItemInstanceTrigger.IgnoredErrors.Contains(ErrorText))
                                                        RunningItemInstanceTrigger.IgnoredErrors.Add(ErrorText);
                                                    tRunResult2.Result = AutomationObjectRunResultType.Success;

                                                }
                                            }
                                        }

                                        if (!HasUnIgnoredError)
                                        {
                                            if (RunningItemInstanceTrigger.IgnoredErrors.Count > 0)
                                            {
                                                // With a single ready agent the Success completion
                                                // goes under the instance's own ID. With several,
                                                // each qualifying agent gets a fresh GUID key that
                                                // maps to the same instance object, so every
                                                // completion has its own entry while the original ID
                                                // stays registered.
                                                if (tAgentIDsTriggerReady.Count == 1)
                                                {
                                                    tRunResult2.Result = AutomationObjectRunResultType.Success;
                                                    ProcessWorkflowItemInstanceCompletion(RunningItemInstanceTrigger.ID, tRunResult2);
                                                }
                                                else
                                                {
                                                    string tTriggerGUID = Guid.NewGuid().ToString();
                                                    AddRunningWorkflowItemInstance(tTriggerGUID, RunningItemInstanceTrigger);
                                                    tRunResult2.Result = AutomationObjectRunResultType.Success;
                                                    ProcessWorkflowItemInstanceCompletion(tTriggerGUID, tRunResult2);
                                                }
                                            }
                                        }
                                    }
                                }

                                // The all-failed result needs more than one ready agent and an
                                // Undefined start for each of them. Example: ready agents A, B and
                                // C all return Undefined, so ErrorCount is 3 and the trigger is
                                // completed as Failure, then OnWorkflowItemInstanceFailed is
                                // raised with that result.
                                if (ErrorCount == tAgentIDsTriggerReady.Count && tAgentIDsTriggerReady.Count > 1)
                                {
                                    tRunResult2.Text = ResourceStrings.RunningWorkflowInstanceStrings.AllInstancesFailed;
                                    tRunResult2.Result = AutomationObjectRunResultType.Failure;
                                    ProcessWorkflowItemInstanceCompletion(RunningItemInstanceTrigger.ID, tRunResult2);
                                    if (OnWorkflowItemInstanceFailed != null)
                                        OnWorkflowItemInstanceFailed(tRunResult2);
                                }
                            }
                        }



                        break;

                    default:
                        break;

                }
            }
            catch (Exception e)
            {
                // Any exception thrown while processing the item, including those from the
                // parallel tasks, ends up here and is handed to the server exception manager. The
                // item is then completed with a Failure result, so its branch does not wait forever.
                ExceptionManager.HandleServerException("Belvenex Execution Server 2022", e);
                // The failure instance is built from index 0 of the parameter list again, with the
                // workflow instance's ID, the same way as the variable-engine failure, so it does
                // not depend on any variable set inside the try.
                WorkFlowItemConstruct FailedWorkFlowItem = (WorkFlowItemConstruct)((List<object>)Parameters)[0];
                RunningWorkFlowItemInstance FailedInstance = new RunningWorkFlowItemInstance(ID, FailedWorkFlowItem.ID, FailedWorkFlowItem.ConstructID, FailedWorkFlowItem.Name, FailedWorkFlowItem.ConstructType, FailedWorkFlowItem.AgentID);
                FailedInstance.OnWorkflowItemInstanceStatusChanged += new RunningWorkFlowItemInstance.OnWorkflowItemInstanceStatusChangedEvent(RunningItemInstance_OnInstanceStatusChanged);
                AutomationObjectRunResult FailedRunResult = new AutomationObjectRunResult(FailedInstance.ID, AutomationObjectRunResultType.Failure, String.Empty, null);
                AddRunningWorkflowItemInstance(FailedInstance.ID, FailedInstance);
                // The exception message becomes the result text, while the result type stays the
                // Failure set at construction.
                FailedRunResult.Text = e.Message;
                ProcessWorkflowItemInstanceCompletion(FailedInstance.ID, FailedRunResult);
            }

            // The elapsed time is appended as four or more digits, with a carriage return and line
            // feed after it.
            st.Stop();
            Report.AppendFormat("StartWorkFlowItem_OnThread: {0:D4}\r\n", st.ElapsedMilliseconds);

        }
    }
}
