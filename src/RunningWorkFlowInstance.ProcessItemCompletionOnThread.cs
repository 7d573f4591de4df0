/*
 * Handles the completion of one running workflow item instance and decides what the workflow does
 * next, all under a lock on m_WorkFlow. The raw run result is first mapped to an effective result
 * using the item's error-handling properties, then recorded as the instance status. A failed item
 * may be restarted for a retry, or an agent distribution group may hold the item until every agent
 * has reported. Otherwise the branch count is updated, outbound links are matched against the
 * effective result, wait lists are updated, and successors are started. When no branches remain,
 * the workflow is ended as done, failed, stopped or timed out.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using BelveNex.Constructs.v11;
using BelveNex.Utilities.v11;

namespace BelveNex.BPAServer.Execution {

	public partial class RunningWorkFlowInstance {

		/// <summary>
		/// Returns how many follow-on starts this completion caused: 0 when nothing was started, 1
		/// for a retry, a pending group or a group restart, or the number of successors started
		/// from outbound links.
		/// </summary>
		int ProcessWorkflowItemInstanceCompletion_OnThread(string WorkflowItemInstanceID, AutomationObjectRunResult Result) {
			int returnValue = 0;
			
			// Checked before the lock is taken, so a terminated instance returns 0 without waiting
			// on m_WorkFlow.
			if (m_Terminated) return returnValue;
			lock (m_WorkFlow) {
				Stopwatch stop = new Stopwatch();
				stop.Start();

				//variable for One Shot On Filter
				List<WorkFlowItemConstruct> localWorkflowItemsToRun = new List<WorkFlowItemConstruct>();
				// resultType becomes the effective result used for decisions; setResult keeps the
				// raw result for the event, the group tables and the restored Result.Result.
				var resultType = Result.Result;
				var setResult = resultType;
				bool didRun = false;
				bool done = true;
				try {

					// The timeout timer is stopped before the instance lookup, so it is stopped
					// even when the instance is not found.
					StopWorkflowItemInstanceTimeoutTimer(WorkflowItemInstanceID);

					RunningWorkFlowItemInstance rwfi = GetRunningWorkflowItemInstance(WorkflowItemInstanceID);

					// An unknown instance ID only logs a warning and returns 0; these early
					// returns also skip the timing report at the end.
					if (rwfi == null) {
						string message = string.Format("WorkflowItemInstance could not be found [{0}]", WorkflowItemInstanceID);
						BelveNex.Utilities.v11.StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", message, System.Diagnostics.EventLogEntryType.Warning);
						return returnValue;
					}

					// Only WORKFLOW constructs copy the result data into the instance output.
					if (rwfi.ConstructType == ConstructType.WORKFLOW) rwfi.Output = Result.ResultData;

					// When the status text equals this fixed marker, the raw result is stored per
					// item ID, replacing any earlier entry, and the instance is dropped without a
					// status update, links or workflow end checks.
					if (rwfi.StatusText == "{F910794D-0969-409d-9096-BB9A5BF3D5FE}") {
						RemoveRunningWorkflowItemInstance(WorkflowItemInstanceID);
						string wfiID = rwfi.RunningWorkFlowItemID;

						lock (m_AgentMetricQueryIDToResult) { 
							m_AgentMetricQueryIDToResult.Remove(wfiID);
							m_AgentMetricQueryIDToResult.Add(wfiID, setResult);
						}

						return 0;
					}

					WorkFlowItemConstruct workflowItem = GetWorkflowItemByID(rwfi.RunningWorkFlowItemID);
					// Properties are loaded once and then cached on the construct.
					if (workflowItem.Properties == null) workflowItem.Properties = GetCompositeWorkflowItemProperties(workflowItem.ID, workflowItem.WorkflowID);
					WorkflowItemPropertiesConstruct properties = workflowItem.Properties;
					// ignoreError is read from ErrorOnUnhandledFailure and decides below whether
					// failures mark the workflow failed and which failure path runs.
					bool ignoreError = properties.ErrorOnUnhandledFailure;

					switch (workflowItem.ConstructType) {
					
						// For triggers, FAILED, STOPPED and TIMEDOUT become DONE with a message in
						// IgnoredErrors when the matching property is false, and FAILED when it is
						// true; other results pass through unchanged.
						case ConstructType.TRIGGER:
							if (Result.Result == AutomationObjectRunResultType.FAILED) {
								if (!properties.TriggerEvaluationFailure) {
									rwfi.IgnoredErrors.Add(Result.Text);
									resultType = AutomationObjectRunResultType.DONE;
								}
								else resultType = AutomationObjectRunResultType.FAILED;
							}
							if (Result.Result == AutomationObjectRunResultType.STOPPED) {
								if (!properties.TriggerStopped) {
									rwfi.IgnoredErrors.Add(ResourceStrings.RunningWorkflowInstanceStrings.ConditionEvaluationStopped);
									resultType = AutomationObjectRunResultType.DONE;
								}
								else resultType = AutomationObjectRunResultType.FAILED;
							}
							if (Result.Result == AutomationObjectRunResultType.TIMEDOUT) {
								if (!properties.TriggerTimedOut) {
									rwfi.IgnoredErrors.Add(ResourceStrings.RunningWorkflowInstanceStrings.ConditionEvaluationTimedOut);
									resultType = AutomationObjectRunResultType.DONE;
								}
								else resultType = AutomationObjectRunResultType.FAILED;
							}
							if (Result.Result == AutomationObjectRunResultType.END_TASK_EARLY) {
								resultType = AutomationObjectRunResultType.END_TASK_EARLY;
							}
							break;
						// Tasks, begin items and sub-workflows follow the same pattern for FAILED,
						// ABORTED, STOPPED and TIMEDOUT, while END_TASK always becomes FAILED.
						case ConstructType.TASK:
						case ConstructType.BEGIN:
						case ConstructType.WORKFLOW:
							if (Result.Result == AutomationObjectRunResultType.FAILED) {
								if (!properties.TaskRuntimeFailure) {
									rwfi.IgnoredErrors.Add(ResourceStrings.RunningWorkflowInstanceStrings.ExecutionFailed);
									resultType = AutomationObjectRunResultType.DONE;
								}
								else resultType = AutomationObjectRunResultType.FAILED;
							}
							if (Result.Result == AutomationObjectRunResultType.ABORTED) {
								if (!properties.TaskAborted) {
									rwfi.IgnoredErrors.Add(ResourceStrings.RunningWorkflowInstanceStrings.ExecutionAborted);
									resultType = AutomationObjectRunResultType.DONE;
								}
								else resultType = AutomationObjectRunResultType.FAILED;
							}
							if (Result.Result == AutomationObjectRunResultType.STOPPED) {
								if (!properties.TaskStopped) {
									rwfi.IgnoredErrors.Add(ResourceStrings.RunningWorkflowInstanceStrings.ExecutionStopped);
									resultType = AutomationObjectRunResultType.DONE;
								}
								else resultType = AutomationObjectRunResultType.FAILED;
							}
							if (Result.Result == AutomationObjectRunResultType.TIMEDOUT) {
								if (!properties.TaskTimedOut) {
									rwfi.IgnoredErrors.Add(ResourceStrings.RunningWorkflowInstanceStrings.ExecutionTimedOut);
									resultType = AutomationObjectRunResultType.DONE;
								}
								else resultType = AutomationObjectRunResultType.FAILED;
							}
							if (Result.Result == AutomationObjectRunResultType.END_TASK) {
								resultType = AutomationObjectRunResultType.FAILED;
							}
							if (Result.Result == AutomationObjectRunResultType.END_TASK_EARLY) {
								resultType = AutomationObjectRunResultType.END_TASK_EARLY;
							}
							if (Result.Result == AutomationObjectRunResultType.END_TASK_INDICATE_FAILURE) {
								resultType = AutomationObjectRunResultType.END_TASK_INDICATE_FAILURE;
							}
							if (Result.Result == AutomationObjectRunResultType.FAILED_TO_START) {
								resultType = AutomationObjectRunResultType.FAILED_TO_START;
							}
							break;
						// Other construct types keep the raw result as the effective result.
						default:
							break;
					}

					// A raw FAILED whose text equals this fixed value is recorded as DONE, even
					// though resultType keeps whatever the mapping produced.
					if (setResult == AutomationObjectRunResultType.FAILED && Result.Text == @"01191980")
						UpdateWorkFlowItemInstanceStatusByResult(WorkflowItemInstanceID, AutomationObjectRunResultType.DONE, Result.Text);
					else UpdateWorkFlowItemInstanceStatusByResult(WorkflowItemInstanceID, resultType, Result.Text);

					// The status was already recorded as FAILED_TO_START; only the logic after
					// this point sees the resolved did-not-run result.
					if (Result.Result == AutomationObjectRunResultType.FAILED_TO_START) {
						resultType = TaskManager.ResolveDidNotRunStatus(Result.Text);
					}

					RemoveRunningWorkflowItemInstance(WorkflowItemInstanceID);

					//ok
					if (resultType == AutomationObjectRunResultType.FAILED) {
						// Retries are considered only when the effective result is FAILED, for
						// example a TASK reporting END_TASK, or a failure the properties do not
						// turn into DONE.
						if (properties.OnBeforeErrorAction == OnErrorActions.BEFORERETRY_TASK) {
							//get retry varibales
							bool shouldRetry = false;
							if (rwfi.PotentialErrors != null && rwfi.PotentialErrors.Count > 0) {
								// Only the first potential error is checked; an agent failure or
								// an offline agent allows a retry whatever the raw result was.
								if (rwfi.PotentialErrors[0] == ConstructExecutionResult.AgentFailed || rwfi.PotentialErrors[0] == ConstructExecutionResult.AgentOffline) {
									//we retry regardless
									shouldRetry = true;
								}

							}

							if (setResult == AutomationObjectRunResultType.END_TASK) shouldRetry = true;
							if (setResult == AutomationObjectRunResultType.FAILED_TO_START) shouldRetry = true;

							if (shouldRetry) {

								string wfiID = rwfi.RunningWorkFlowItemID;

								// Retry counts are nested: outer key is the workflow item ID,
								// inner key is that ID joined with the agent ID, so each agent has
								// its own count.
								if (!m_WorkflowItemInstanceRetryCounts.ContainsKey(wfiID))
									m_WorkflowItemInstanceRetryCounts.Add(wfiID, new Dictionary<string, int>());

								Dictionary<string, int> innerRetryDictionary = m_WorkflowItemInstanceRetryCounts[wfiID];

								string retryKey = wfiID + rwfi.AgentID;
								if (!innerRetryDictionary.ContainsKey(retryKey))
									innerRetryDictionary.Add(retryKey, 0);

								int retryCount = innerRetryDictionary[retryKey];


								// With BeforeRetryCount 2, counts 0 and 1 retry, and the third
								// failure removes the entry and falls through to normal failure
								// handling.
								if (retryCount < properties.BeforeRetryCount) {//retry O.K.
									// The delay is given in seconds, for example 5 gives 5000 ms,
									// and the thread sleeps while it still holds the workflow
									// lock.
									System.Threading.Thread.Sleep(properties.BeforeRetryDelay * 1000);
									// The first retry stores the original instance ID, so later
									// group lookups can find the agent slot under that ID.
									if (retryCount == 0)
										rwfi.RetryInstanceID = rwfi.ID;
									retryCount++;

									innerRetryDictionary.Remove(retryKey);
									innerRetryDictionary.Add(retryKey, retryCount);

									// A fresh construct is built from the item's fields, with
									// AgentID taken from the failed instance, so the retry runs on
									// the same agent; triggers keep their trigger type.
									WorkFlowItemConstruct rti = null;

									if (rwfi.ConstructType == ConstructType.TRIGGER) {

										//triggers take trigger construct
										rti = new WorkFlowTriggerConstruct { TriggerType = ((WorkFlowTriggerConstruct)workflowItem).TriggerType };
									}
									else rti = new WorkFlowItemConstruct();

									rti.AgentID = rwfi.AgentID;
									rti.ConstructID = workflowItem.ConstructID;
									rti.ConstructType = workflowItem.ConstructType;
									rti.Enabled = workflowItem.Enabled;
									rti.Height = workflowItem.Height;
									rti.ID = workflowItem.ID;
									rti.InstanceIDs = workflowItem.InstanceIDs;
									rti.Label = workflowItem.Label;
									rti.LastStatus = workflowItem.LastStatus;
									rti.Name = workflowItem.Name;
									rti.ParentID = workflowItem.ParentID;
									rti.Path = workflowItem.Path;
									rti.Properties = workflowItem.Properties;
									rti.RetryCount = workflowItem.RetryCount;
									rti.Type = workflowItem.Type;
									rti.UseLabel = workflowItem.UseLabel;
									rti.Width = workflowItem.Width;
									rti.WorkflowID = workflowItem.WorkflowID;
									rti.X = workflowItem.X;
									rti.Y = workflowItem.Y;

									StartWorkFlowItem(rti, rwfi.LastInlineConditionAgentID, rwfi.PreviousExecutionAgentID, string.Empty, false, null, rwfi.RetryInstanceID);

									rwfi.CleanUp();

									// The retried instance is cleaned up here because the return
									// skips the cleanup at the end.
									return 1;
								}
								innerRetryDictionary.Remove(retryKey);
							}
						}
					}

					// Variables changed by the run are merged into the shared variables, and
					// trigger parameters are refreshed only when that happens.
					if (Result.VariableData != null && Result.VariableData.Base64Serialization != string.Empty) {
						UpdateModifiedSharedVariables(rwfi.VariableData.Base64Serialization, Result.VariableData.Base64Serialization);
						SetTriggerParameters();
					}

					//Needed if task is run in preview mode before switching to Live mode
					if (Result.ConditionParameterDictionary != null) AddConditionParametersToInstance(Result.ConditionParameterDictionary);
					else SetConditionParameters();

					// Walk the workflow name variable to see if it was loaded with this tasks results.
					m_Name = m_VariableEngineManager.GetVariableValue(m_ID, "WorkflowInstanceName");

					// Handle the Task End events
					if (OnWorkflowItemInstanceEnded != null)
						OnWorkflowItemInstanceEnded(this, rwfi, (int)setResult, Result.Text);

					//Agent Distribution Group stuffs!!!
					// The lookup takes the lock that item starts take to add their lists.
					bool hasGroupList;
					lock (m_AgentDistributionGroupLists) {
						hasGroupList = m_AgentDistributionGroupLists.ContainsKey(rwfi.RunningWorkFlowItemID);
					}
					if (hasGroupList) {
						// The list reference is read under the dictionary lock, and the list
						// itself is then locked while its groups are examined.
						List<AgentDistributionGroupInstance> ls = null;

						lock (m_AgentDistributionGroupLists) {
							ls = m_AgentDistributionGroupLists[rwfi.RunningWorkFlowItemID];
						}

						lock (ls) {
							foreach (AgentDistributionGroupInstance adgi in ls) {

								// A retried instance reports under its original instance ID, which
								// is the key the group registered.
								string tID = rwfi.ID;
								if (!string.IsNullOrEmpty(rwfi.RetryInstanceID))
									tID = rwfi.RetryInstanceID;

								if (adgi.WorkflowItemInstanceIDToAgentID.ContainsKey(tID)) {
									didRun = true;
									Dictionary<string, AutomationObjectRunResultType> runResults = adgi.WorkflowItemInstanceIDToRunResult;

									// A result is stored only for an ID already present in the run
									// results, replacing its earlier value.
									if (runResults.ContainsKey(tID))
									{
										runResults.Remove(tID);
										runResults.Add(tID, setResult);
									}

									foreach (AutomationObjectRunResultType i in runResults.Values)
										if (i == AutomationObjectRunResultType.UNKNOWN) done = false;

									// Any UNKNOWN entry means an agent has not reported yet, so
									// the group waits and returns 1 without ending the branch.
									if (!done) return 1;

									AutomationObjectRunResultType finalResult = AutomationObjectRunResultType.DONE;

									// For Subset and PolicySubset, if no agent reported DONE and
									// fewer results exist than agents in the group, the item is
									// started again and the group stays open.
									if (properties.DistributionType == AgentDistributionTypes.Subset) {
										int count = 0;

										foreach (AutomationObjectRunResultType result in runResults.Values)
											if (result == AutomationObjectRunResultType.DONE) count++;

										if (count < 1) {

											if (runResults.Values.Count < adgi.TotalAgentsInGroup) {

												done = false;
												returnValue = 1;
												StartWorkFlowItem(workflowItem, rwfi.LastInlineConditionAgentID, rwfi.PreviousExecutionAgentID);

											}
										}

									}
									else if (properties.DistributionType == AgentDistributionTypes.PolicySubset) {
										int count = 0;

										foreach (AutomationObjectRunResultType result in runResults.Values)
											if (result == AutomationObjectRunResultType.DONE) count++;

										if (count < 1) {

											if (runResults.Values.Count < adgi.TotalAgentsInGroup) {
												done = false;
												returnValue = 1;
												StartWorkFlowItem(workflowItem, rwfi.LastInlineConditionAgentID, rwfi.PreviousExecutionAgentID);

											}
										}

									}

									if (done) {
										// Error policies count every non-DONE result;
										// SubsetErrorsCount with ErrorsCount 2 fails once two
										// agents did not finish DONE.
										switch (properties.AgentGroupSubsetErrors) {
											case SubsetErrorCauses.SubsetHasErrors:
												int errorCount = 0;

												foreach (AutomationObjectRunResultType result in runResults.Values)
													if (result != AutomationObjectRunResultType.DONE) errorCount++;

												if (errorCount >= 1) finalResult = AutomationObjectRunResultType.FAILED;
												break;
											case SubsetErrorCauses.SubsetErrorsCount:

												int count = 0;

												foreach (AutomationObjectRunResultType result in runResults.Values)
													if (result != AutomationObjectRunResultType.DONE) count++;

												if (count >= properties.ErrorsCount) finalResult = AutomationObjectRunResultType.FAILED;
												break;

											case SubsetErrorCauses.SubsetErrorsPercentage:

												int percentErrorCount = 0;

												foreach (AutomationObjectRunResultType result in runResults.Values)
													if (result != AutomationObjectRunResultType.DONE) percentErrorCount++;

												// With 1 non-DONE of 4 results and ErrorsPercentage
												// 25, 0.25 >= 0.25 makes the group FAILED.
												float errorPercentage = (float)percentErrorCount / (float)runResults.Values.Count;
												float requestedPercentage = properties.ErrorsPercentage / 100f;

												if (errorPercentage >= requestedPercentage) finalResult = AutomationObjectRunResultType.FAILED;

												break;
											case SubsetErrorCauses.SubsetAlwaysSucceeds:
												finalResult = AutomationObjectRunResultType.DONE;
												break;
										}
									}

									// The group verdict replaces the effective result; when the
									// group stays open it is DONE.
									resultType = finalResult;

									if (done) {
										runResults.Clear();
										// The break right after the removal ends the enumeration,
										// so the list is not enumerated after it changes; only the
										// first group holding this instance is handled.
										ls.Remove(adgi);
									}

									break;
								}
							}
						}
					}

					// Triggers record the agent that evaluated them, so successors and wait items
					// can use that agent.
					if (rwfi.ConstructType == ConstructType.TRIGGER) {

						rwfi.AgentID = Result.AgentID;
						rwfi.LastInlineConditionAgentID = Result.AgentID;
					}

					// A finished group sets the previous execution agent: Automatic and All use
					// the group's primary agent, and the other distribution types use this
					// instance's agent.
					if (didRun) {
						if (done) {
							string baseAgentID = workflowItem.AgentID;

							switch (properties.DistributionType) {
								case AgentDistributionTypes.Automatic:
								case AgentDistributionTypes.All:
									rwfi.PreviousExecutionAgentID = GetIDOfAgentGroupPrimaryAgent(baseAgentID, rwfi.LastInlineConditionAgentID, rwfi.PreviousExecutionAgentID);
									break;
								case AgentDistributionTypes.Subset:
								case AgentDistributionTypes.RoundRobin:
								case AgentDistributionTypes.Random:
								case AgentDistributionTypes.PolicySubset:
									rwfi.PreviousExecutionAgentID = rwfi.AgentID;
									break;
								default:
									break;
							}
						}
					}
					else {
						if (!string.IsNullOrEmpty(rwfi.AgentID)) rwfi.PreviousExecutionAgentID = rwfi.AgentID;
					}

					// A branch is counted down once it has finished, either as a plain item or as
					// a closed group; an open group keeps its branch.
					if (!didRun || (didRun && done))
					{
						m_BranchCount--;
					}

					// An end-task item also counts down every extra inbound branch in its wait
					// list; for example 3 entries lower the count by 2 more.
					if (rwfi.ConstructType == ConstructType.ENDTASK) {

						Dictionary<string, AutomationObjectRunResultType> mylist = m_WaitLists[rwfi.RunningWorkFlowItemID];
						if (mylist.Keys.Count > 1) m_BranchCount -= mylist.Keys.Count - 1;
					}
					// If this was a group item check if we should fail or not
					if (!didRun || (didRun && done)) {
						
						// A failure marks the workflow failed only when FailWorkflow is set and
						// the error is not ignored.
						if (resultType == AutomationObjectRunResultType.FAILED || resultType == AutomationObjectRunResultType.FAILED_TO_START) {
							if (properties.FailWorkflow && !ignoreError) {
								m_WorkflowFailed = true;
							}
						}
					}

					if (!didRun || (didRun && done)) {

						//timeout the workflow if needed
						if (m_Status == WorkFlowItemExecutionStatus.TIMING_OUT) {
							//lets make sure this happens

							if (m_BranchCount <= 0) {
								// The workflow ends as timed out only after the last branch
								// finishes; while timing out, no successors are started.
								Result.Text = "Workflow timed out";
								PerformWorkFlowErrorNotification(rwfi, Result);
								EndWorkFlow(AutomationObjectRunResultType.TIMEDOUT);
							}
						}

						//otherwise continue
						else if (setResult == AutomationObjectRunResultType.ENDWORKFLOW_BREAKLOOP) {
							PerformWorkFlowErrorNotification(rwfi, Result);
							EndWorkFlow(AutomationObjectRunResultType.FAILED, Result.Text);
						}
						else if (resultType == AutomationObjectRunResultType.DONE || (ignoreError && resultType == AutomationObjectRunResultType.FAILED) || (!ignoreError && resultType == AutomationObjectRunResultType.FAILED && properties.OnBeforeErrorAction == OnErrorActions.BEFORERETRY_TASK) || (!ignoreError && resultType == AutomationObjectRunResultType.FAILED && properties.OnErrorAction == OnErrorActions.STOP_TASK) || (!ignoreError && resultType == AutomationObjectRunResultType.FAILED && properties.OnErrorAction == OnErrorActions.KILL_TASK)) {

							if ((!ignoreError && resultType == AutomationObjectRunResultType.FAILED && properties.OnErrorAction == OnErrorActions.KILL_TASK)) {
								KillAllRunningWorkFlowItemInstances();
							}

							//check the workflow status.
							//you can not begin a new branch if the workflow is paused, pausing or any timing out status

							if (m_Status != WorkFlowItemExecutionStatus.PAUSED && m_Status != WorkFlowItemExecutionStatus.TIMING_OUT) {
								if (!didRun || (didRun && done)) {
									List<WorkFlowLinkConstruct> links = null;

									// If the item has both kinds of outbound links, the trigger
									// links replace the ordinary ones.
									if (m_WorkFlow.ItemIDToOutboundLinks.ContainsKey(workflowItem.ID)) links = m_WorkFlow.ItemIDToOutboundLinks[workflowItem.ID];

									if (m_WorkFlow.TriggerItemIDToOutboundLinks.ContainsKey(workflowItem.ID)) links = m_WorkFlow.TriggerItemIDToOutboundLinks[workflowItem.ID];

									if (links != null) {
										// Result.Result holds the effective result while links are
										// tested and is set back to the raw result afterwards.
										Result.Result = resultType;
										foreach (WorkFlowLinkConstruct myLink in links) {
											bool isLinkOK = false;
											switch (workflowItem.ConstructType) {
												case ConstructType.BEGINLOOP://SETUP

													switch (myLink.LinkType) {

														case LinkType.ONEVENT:
															if (ShouldFollowLink(myLink, Result))
																isLinkOK = true;
															break;
														case LinkType.ONTRUE:
															// Loop conditions match TRUE and FALSE on the result
															// data without regard to case.
															if (Result.ResultData.ToUpper() == "TRUE")
																isLinkOK = true;
															break;
														case LinkType.ONFALSE:
															if (Result.ResultData.ToUpper() == "FALSE")
																isLinkOK = true;
															break;
													}

													break;
												default:
													if (ShouldFollowLink(myLink, Result))
														isLinkOK = true;
													break;
											}

											if (isLinkOK) {
												// A destination found in both the item map and the
												// trigger map is queued twice.
												if (!String.IsNullOrEmpty(myLink.DestinationID)) {
													if (m_WorkFlow.ItemIDToItem.ContainsKey(myLink.DestinationID)) {
														WorkFlowItemConstruct itemConstruct = m_WorkFlow.ItemIDToItem[myLink.DestinationID];
														localWorkflowItemsToRun.Add(itemConstruct);
													}

													if (m_WorkFlow.TriggerItemIDToTriggerItem.ContainsKey(myLink.DestinationID)) {
														WorkFlowTriggerConstruct triggerConstruct = m_WorkFlow.TriggerItemIDToTriggerItem[myLink.DestinationID];
														localWorkflowItemsToRun.Add(triggerConstruct);
													}
												}
											}
										}

										// If a loop matches no link, ONEVENT links with an
										// ARGUMENT result type are followed whenever the data is
										// neither TRUE nor FALSE.
										if (rwfi.ConstructType == ConstructType.BEGINLOOP && localWorkflowItemsToRun.Count == 0) {//AFTER none of the links do

											//check for all link
											foreach (WorkFlowLinkConstruct myLink in links) {
												if (myLink.LinkType == LinkType.ONEVENT && myLink.ResultType == ResultType.ARGUMENT && Result.ResultData.ToUpper() != "TRUE" && Result.ResultData.ToUpper() != "FALSE") {
													if (!String.IsNullOrEmpty(myLink.DestinationID)) {
														if (m_WorkFlow.ItemIDToItem.ContainsKey(myLink.DestinationID)) {
															WorkFlowItemConstruct itemConstruct = m_WorkFlow.ItemIDToItem[myLink.DestinationID];
															localWorkflowItemsToRun.Add(itemConstruct);
														}

														if (m_WorkFlow.TriggerItemIDToTriggerItem.ContainsKey(myLink.DestinationID)) {
															WorkFlowTriggerConstruct triggerConstruct = m_WorkFlow.TriggerItemIDToTriggerItem[myLink.DestinationID];
															localWorkflowItemsToRun.Add(triggerConstruct);
														}
													}
												}
											}
										}


										Result.Result = setResult;
									}
								}

								// Each wait list is keyed by the waiting destination and maps its
								// upstream item IDs to results; this item's entry becomes DONE if
								// that destination was chosen and FAILED otherwise.
								foreach (string key in m_WaitLists.Keys) {
									Dictionary<string, AutomationObjectRunResultType> ls = m_WaitLists[key];

									if (ls.ContainsKey(rwfi.RunningWorkFlowItemID)) {
										string waitDestinationID = key;

										if (!didRun || (didRun && done)) {
											bool found = false;

											foreach (WorkFlowItemConstruct ci in localWorkflowItemsToRun)
												if (ci.ID == waitDestinationID)
													found = true;

											ls.Remove(rwfi.RunningWorkFlowItemID);
											if (found) {
												ls.Add(rwfi.RunningWorkFlowItemID, AutomationObjectRunResultType.DONE);
											}
											else {
												//force a not run
												ls.Add(rwfi.RunningWorkFlowItemID, AutomationObjectRunResultType.FAILED);

												// The waiting item is still queued, so it starts and
												// sees this input marked as FAILED.
												WorkFlowItemConstruct failedItem = GetWorkflowItemByID(waitDestinationID);
												localWorkflowItemsToRun.Add(failedItem);
											}
										}
									}
								}

								//lets look here and one shot within the filter if the result was a failure (only return one thing).
								if (ignoreError) {
									// An ignored failure with no successor still applies
									// FailWorkflow and the kill or stop action.
									if (resultType == AutomationObjectRunResultType.FAILED || resultType == AutomationObjectRunResultType.FAILED_TO_START)
										if (localWorkflowItemsToRun.Count == 0) {
											if (properties.FailWorkflow) {
												m_WorkflowFailed = true;
											}
											if (properties.OnErrorAction == OnErrorActions.KILL_TASK) KillAllRunningWorkFlowItemInstances();
											else if (properties.OnErrorAction == OnErrorActions.STOP_WORKFLOW) StopAllRunningWorkFlowItemInstances();
										}
								}



								foreach (WorkFlowItemConstruct i in localWorkflowItemsToRun) {
									// While this item is being stepped, each successor gets a
									// next-item breakpoint, kept in a list per workflow.
									if (m_ListOfSteppedWorkflowItemIDs.Contains(workflowItem.ID)) {
										WorkflowBreakpoint breakPoint = new WorkflowBreakpoint();
										breakPoint.BreakpointType = BreakpointType.NextWorkflowItemFilter;
										breakPoint.WorkflowID = m_WorkFlow.ID;
										breakPoint.WorkflowItemID = i.ID;
										lock (m_SteppingBreakpoints) {
											List<WorkflowBreakpoint> points;

											if (!m_SteppingBreakpoints.ContainsKey(m_WorkFlow.ID)) {
												m_SteppingBreakpoints.Add(m_WorkFlow.ID, new List<WorkflowBreakpoint>());
											}

											points = m_SteppingBreakpoints[m_WorkFlow.ID];
											points.Add(breakPoint);
										}
									}

									if (!didRun || (didRun && done)) {
										// returnValue and m_BranchCount rise before each successor
										// starts; with an open group the item is started without
										// being counted.
										returnValue++;
										m_BranchCount++;
									}
									StartWorkFlowItem(i, rwfi.LastInlineConditionAgentID, rwfi.PreviousExecutionAgentID);
								}

								//we only need it to fire once

								lock (m_ListOfSteppedWorkflowItemIDs) {
									// The stepped marker is removed so breakpoints are added for
									// one completion only.
									m_ListOfSteppedWorkflowItemIDs.Remove(workflowItem.ID);
								}

							}

							// A paused workflow ends as stopped once no branches remain.
							if (m_Status == WorkFlowItemExecutionStatus.PAUSED) {
								//lets make sure this happens

								if (m_BranchCount <= 0) {
									EndWorkFlow(AutomationObjectRunResultType.STOPPED);
								}
							}

							else {
								// The workflow ends only when this call started nothing and no
								// items or branches remain; the result is FAILED if any failure
								// marked it, otherwise DONE.
								if (returnValue == 0 && m_RunningWorkFlowItems.Count == 0 && m_BranchCount <= 0) {
									if (m_WorkflowFailed) {
										PerformWorkFlowErrorNotification(rwfi, Result);
										EndWorkFlow(AutomationObjectRunResultType.FAILED);
									}
									else {
										EndWorkFlow(AutomationObjectRunResultType.DONE);
									}
								}
							}

						}
						else if (resultType == AutomationObjectRunResultType.FAILED && !ignoreError && properties.OnErrorAction == OnErrorActions.STOP_WORKFLOW) {
							// Stop-workflow halts every running instance and ends the workflow at
							// once, without following links.
							StopAllRunningWorkFlowItemInstances();

							if (m_WorkflowFailed) {
								PerformWorkFlowErrorNotification(rwfi, Result);
								EndWorkFlow(AutomationObjectRunResultType.FAILED);
							}
							else {
								EndWorkFlow(AutomationObjectRunResultType.DONE);
							}
						}
						else if (resultType == AutomationObjectRunResultType.FAILED && !ignoreError && properties.OnErrorAction == OnErrorActions.IGNORE_TASK) {
							// Ignore-task follows no links and ends the workflow only when nothing
							// else is running.
							if (returnValue == 0 && m_RunningWorkFlowItems.Count == 0 && m_BranchCount <= 0) {
								if (m_WorkflowFailed) {
									PerformWorkFlowErrorNotification(rwfi, Result);
									EndWorkFlow(AutomationObjectRunResultType.FAILED);
								}
								else {
									EndWorkFlow(AutomationObjectRunResultType.DONE);
								}
							}
						}
					}

					// Cleanup runs only on paths that reach the end of the try; earlier returns
					// skip it, except the retry path.
					rwfi.CleanUp();
				} catch (Exception ex) {
					// Exceptions are logged and swallowed, so the method still returns the
					// returnValue reached before the failure.
					BelveNex.Utilities.v11.ExceptionManager.HandleServerException("Belvenex Execution Server 2022", ex);
				}

				stop.Stop();

				// Elapsed time is padded to four digits, for example 37 ms is written as 0037.
				Report.AppendFormat("ProcessWorkflowItemInstanceCompletion_OnThread: {0:D4}\r\n", stop.ElapsedMilliseconds);
			}

			return returnValue;
		}
	}
}
