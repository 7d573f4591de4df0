using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BelveNex.Constructs.v11;
using BelveNex.Utilities.v11;

namespace BelveNex.BPAServer.Execution
{
	
		public partial class RunningWorkFlowInstance
	{
		/// <summary>
		/// Stops the timer before disposing it and drops it from the map, so a later stop for the
		/// same ID finds nothing and does nothing.
		/// </summary>
		private void StopWorkflowItemInstanceTimeoutTimer(string WorkflowItemInstanceID)
		{
			if (m_WorkflowItemTimeoutTimers != null)
			{
				// The map itself is the lock, so this must not run while another thread holds the
				// map lock and waits on this timer.
				lock (m_WorkflowItemTimeoutTimers)
				{
					if (m_WorkflowItemTimeoutTimers.ContainsKey(WorkflowItemInstanceID))
					{
						// Stop and remove the timer
						Timer theTimer = m_WorkflowItemTimeoutTimers[WorkflowItemInstanceID];
						// Setting both periods to Infinite keeps the callback from being scheduled
						// again before Dispose runs.
						theTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
						theTimer.Dispose();
						m_WorkflowItemTimeoutTimers.Remove(WorkflowItemInstanceID);
					}
				}
			}
		}

		/// <summary>
		/// Resets both the due time and the period, so the next check comes a full period from now.
		/// Errors are swallowed so a disposed timer cannot break the caller.
		/// </summary>
		private void StartAgentCheckTimer()
		{
			try
			{
				if (m_AgentCheckTimer != null)
				{
					lock (m_AgentCheckTimer)
					{
						// Start and reset the timer
						m_AgentCheckTimer.Change(CheckPeriodInMilliseconds, CheckPeriodInMilliseconds);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Suspends the periodic check without disposing it, so StartAgentCheckTimer can resume it.
		/// </summary>
		private void StopAgentCheckTimer()
		{
			try
			{
				if (m_AgentCheckTimer != null)
				{
					lock (m_AgentCheckTimer)
					{
						// Stop the timer
						m_AgentCheckTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Periodic callback that ends every running task whose agent session has changed since the
		/// task started. The timer is paused for the whole scan and resumed at the end, so a slow
		/// scan never overlaps the next tick.
		/// </summary>
		private void HandleAgentCheck(Object Parameter)
		{
			// Unwrap the parameters
			object[] parameters = (object[])Parameter;
			//Stop the timer easily enough
			StopAgentCheckTimer();
			// Any failure in the scan is swallowed so the timer below is always restarted.
			try
			{
				// Handle all the running workflows
				if (m_RunningWorkFlowItems != null)
				{
					// Holds the running-items lock for the whole scan, so items cannot be added or
					// removed while they are being checked.
					lock (m_RunningWorkFlowItems)
					{
						// Caches one session lookup per agent for this pass only. With ten tasks
						// on the same agent, the lookup runs once instead of ten times.
						Dictionary<string, string> agentConnectionIDs = new Dictionary<string, string>();

						foreach (RunningWorkFlowItemInstance runningItemInstance in m_RunningWorkFlowItems.Values)
						{
							//Are we a task??
							if (runningItemInstance.ConstructType == ConstructType.TASK)
							{
								// Tasks without agent properties are never monitored.
								if(runningItemInstance.AgentProperties != null)
								{
									//Should we monitor the agent connection
									if (runningItemInstance.AgentProperties.MonitorAgentConnection == true)
									{
										//Who is the agent
										string agentSessionID = null;
										// Only the first task on an agent triggers the lookup.
										// Later tasks on that agent reuse the cached value, even
										// when it is null.
										if(!agentConnectionIDs.ContainsKey(runningItemInstance.AgentID))
										{
											agentSessionID = GetAgentSessionID(runningItemInstance.AgentID);
											agentConnectionIDs.Add(runningItemInstance.AgentID, agentSessionID);
										}
										agentSessionID = agentConnectionIDs[runningItemInstance.AgentID];
										//Has the agent disconnected?
										if (runningItemInstance.AgentSessionID != "@@@" && agentSessionID != runningItemInstance.AgentSessionID )
										{
											//Ok we need to stop this task with an exception
											AutomationObjectRunResult updateMessage = new AutomationObjectRunResult(runningItemInstance.ID, AutomationObjectRunResultType.AgentDisconnected, string.Empty, null);
											updateMessage.Text = "Agent disconnected before task finished";
											updateMessage.Result = AutomationObjectRunResultType.AgentDisconnected;
											// The disconnect result is processed before the
											// instance is stopped, so completion handling still
											// sees the running instance.
											ProcessWorkflowItemInstanceCompletion(runningItemInstance.ID, updateMessage);
											StopRunningWorkFlowItemInstance(runningItemInstance.ID);
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}
			//Start the timer
			StartAgentCheckTimer();
		}

		/// <summary>
		/// One-shot callback for the whole-workflow timeout. It disposes its own timer before
		/// stopping the workflow, so it cannot fire a second time.
		/// </summary>
		private void HandleWorkflowTimeout(Object Parameter)
		{
			// Unwrap the parameters
			object[] parameters = (object[])Parameter;

			try
			{
				// Handle the timeout
				StopWorkflowInstanceTimeoutTimer();
				// Stop receives TimedOut as the final status. Exceptions from the stop are
				// swallowed because nothing on the timer thread could handle them.
				Stop(WorkFlowItemExecutionStatus.TimedOut);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Converts the configured timeout to milliseconds and arms a one-shot timer, with no
		/// repeat period. For example, 2 Hours gives 2 * 3,600,000 = 7,200,000 ms.
		/// </summary>
		private void StartWorkflowInstanceTimeoutTimer()
		{
			// Set up the timer (in Int64, so a timeout of 25 days or more does not overflow)
			Int64 milliseconds = 0;

			// A unit that is not listed leaves the due time at 0. The timer treats a zero due time
			// as "fire now".
			switch (m_WorkFlowProperties.TimeoutUnit)
			{
				case TimeMeasure.Days:
					milliseconds = m_WorkFlowProperties.Timeout * 86400000L;
					break;
				case TimeMeasure.Hours:
					milliseconds = m_WorkFlowProperties.Timeout * 3600000L;
					break;
				case TimeMeasure.Minutes:
					milliseconds = m_WorkFlowProperties.Timeout * 60000L;
					break;
				case TimeMeasure.Seconds:
					milliseconds = m_WorkFlowProperties.Timeout * 1000L;
                    break;
			}

			// The callback receives an empty parameter array, and HandleWorkflowTimeout never
			// reads from it.
			Object[] parameters = new Object[] { };
			m_TimeoutTimer = new System.Threading.Timer(new TimerCallback(HandleWorkflowTimeout), parameters, milliseconds, System.Threading.Timeout.Infinite);
		}

		private void StopWorkflowInstanceTimeoutTimer()
		{

			if (m_TimeoutTimer != null)
			{
				// Handle the timeout
				m_TimeoutTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
				// Cancel the timer
				m_TimeoutTimer.Dispose();
				// Nulling the field makes a second call a no-op, and the null check lets this be
				// called before any timer was started.
				m_TimeoutTimer = null;
			}
		}

		/// <summary>
		/// Per-item timeout callback. parameters[0] must hold the item instance ID as a string.
		/// </summary>
		private void HandleWorkflowItemTimeout(Object Parameter)
		{

			// Unwrap the parameters
			object[] parameters = (object[])Parameter;
			string workflowItemInstanceID = (string)parameters[0];
			//Stop the workflow item and set the return text
			AutomationObjectRunResult updateMessage = new AutomationObjectRunResult(workflowItemInstanceID, AutomationObjectRunResultType.TimedOut, string.Empty, null);
			updateMessage.Text = ResourceStrings.RunningWorkflowInstanceStrings.WorkflowItemTimedOut;
			updateMessage.Result = AutomationObjectRunResultType.TimedOut;
			// The item is reported as TimedOut before it is stopped, the same order used for agent
			// disconnects.
			ProcessWorkflowItemInstanceCompletion(workflowItemInstanceID, updateMessage);
			StopRunningWorkFlowItemInstance(workflowItemInstanceID);

		}

		/// <summary>
		/// Returns the triggering agent, or the workflow's default agent if there is no triggering agent.
		/// </summary>
		private string ResolveTriggeringAgentID()
		{
			string resolvedAgentID = m_TriggeringAgentID;
			if (string.IsNullOrEmpty(m_TriggeringAgentID) && m_WorkFlowProperties != null)
			{
				resolvedAgentID = m_WorkFlowProperties.DefaultAgentID;
			}
			return resolvedAgentID;
		}

        /// <summary>
        /// Returns its argument unchanged. It exists so all system-agent kinds resolve through the
        /// same set of methods.
        /// </summary>
        private string ResolveLastConditionAgentID(string LastInlineConditionAgentID)
        {
            //pass through, because we do not make any changes here.
            string resolvedAgentID = LastInlineConditionAgentID;
            return resolvedAgentID;
        }

		/// <summary>
		/// Returns the previous execution agent, or the triggering agent if there is no previous execution agent.
		/// </summary>
		private string ResolvePreviousExecutionAgentID(string PreviousExecutionAgentID)
		{
			string resolvedAgentID = PreviousExecutionAgentID;
			if (string.IsNullOrEmpty(PreviousExecutionAgentID)) resolvedAgentID = m_TriggeringAgentID;
			return resolvedAgentID;
		}

		/// <summary>
		/// Returns the workflow's default agent, or an empty string if there are no workflow properties.
		/// </summary>
		private string ResolveDefaultAgentID()
		{
			string resolvedAgentID = string.Empty;
			if (m_WorkFlowProperties != null) resolvedAgentID = m_WorkFlowProperties.DefaultAgentID;

			return resolvedAgentID;
		}

		/// <summary>
		/// Resolves the workflow's variable-defined agent name to an agent ID. It returns an empty
		/// string when there is no name lookup handler or no variable name. If the name resolves to
		/// a system agent, it resolves once more to the concrete agent that system agent stands
		/// for.
		/// </summary>
		private string ResolveVariableAgentID( string LastInlineConditionAgentID , string PreviousExecutionAgentID )
		{
			string variableAgentID = string.Empty;
			if (OnGetAgentIDFromAgentName != null)
			{
                string agentName = m_VariableEngineManager.GetVariableAgentID(m_ID);

                //If there is a variable defined
                if (!string.IsNullOrEmpty(agentName))
				{
					//2.)  resolve the variable
                    variableAgentID = OnGetAgentIDFromAgentName(agentName);
	
					//3.)  if the resolved virtual agent ID is a system agent, then resolve as such
					if (InfoManager.IsVirtualAgentASystemAgent(variableAgentID) == true)
					{
						//Determine which one
						switch (variableAgentID)
						{
							//Triggering agent
							case "{C1E0C335-CF54-42f0-AA90-BB2854E37E8A}":
								variableAgentID = ResolveTriggeringAgentID();
								break;
                            //Last condition agent
                            case "{2C046FDD-97A9-4a79-B34F-0C7A97E9CE69}":
                                variableAgentID = ResolveLastConditionAgentID(LastInlineConditionAgentID);
                                break;
                            //Previous construct execution agent
                            case "{AC557F76-ABFF-4860-9ED4-259CC8758C76}":
								variableAgentID = ResolvePreviousExecutionAgentID(PreviousExecutionAgentID);
								break;

							//Default configuration agent
							case "{CC3AD52F-C1DC-4d24-B6BE-32467159C86C}":
								variableAgentID = ResolveDefaultAgentID();
								break;
						}
					}
				}
			}
			return variableAgentID;
		}
		/// <summary>
		/// Chooses which agents run this item, according to the item's distribution type, and
		/// appends them to AgentIDsToRunOn. It reuses the first group instance whose recorded
		/// results contain no None; otherwise it creates a new instance, which is returned through
		/// the ref parameter.
		/// </summary>
		private void ResolveAgentDistributionGroups(List<AgentDistributionGroupInstance> ListOfADGInstances, ref AgentDistributionGroupInstance theADGInstance, WorkFlowItemConstruct WorkFlowItem,string VirtualAgentID, List<string> ResolvedAgentIDs, List<string> AgentIDsToRunOn, WorkflowItemPropertiesConstruct WorkflowItemProperties)
		{

			//Find all the relevant agent distribution group instances
			bool adgIsDone;
			lock (ListOfADGInstances)
			{
				// adgIsDone is set to true when a result is still None, and only instances where
				// it stays false are reused.
				foreach (AgentDistributionGroupInstance potentialADG in ListOfADGInstances)
				{
					//Are all the items complete
					adgIsDone = false;
					foreach (AutomationObjectRunResultType runResult in potentialADG.WorkflowItemInstanceIDToRunResult.Values)
					{
						if (runResult == AutomationObjectRunResultType.None)
						{
							adgIsDone = true;
							break;
						}
					}
					if (!adgIsDone)
					{
						theADGInstance = potentialADG;
						break;
					}
				}
			}
			if (theADGInstance == null)
			{
				theADGInstance = new AgentDistributionGroupInstance();
				theADGInstance.WorkflowID = m_WorkFlow.ID;
				theADGInstance.WorkflowItemID = WorkFlowItem.ID;
				theADGInstance.AgentGroupID = VirtualAgentID;
				theADGInstance.ResolvedAgentIDs = ResolvedAgentIDs;

			}
			// Unknown distribution types fall through to the AllAgents behaviour.
			switch (WorkflowItemProperties.DistributionType)
			{
				case AgentDistributionTypes.AllAgents:
				default:
					AgentIDsToRunOn.AddRange(ResolvedAgentIDs);
					break;
				// Picks the first agent that this group instance has not yet run on. Once every
				// agent has been used, nothing is added.
				case AgentDistributionTypes.FirstAvailableAgent:
					//Keep track of how many agents are in the group.  Used to determine when the agent distribution group is complete.
					theADGInstance.TotalAgentsInGroup = ResolvedAgentIDs.Count;

					//Run on the first available agent
					foreach (string potentialAgentID in ResolvedAgentIDs)
					{
						//If the agent distribution group already ran on this agent, skip it.  Another agent may have been reassigned
						if (!theADGInstance.WorkflowItemInstanceIDToAgentID.ContainsValue(potentialAgentID))
						{
							//Run
							AgentIDsToRunOn.Add(potentialAgentID);
							break;
						}
					}
					break;

				// Rotates through the agents using the last agent stored in the item properties.
				// For example, with agents A, B, C and last B, the index becomes 1 + 1 = 2, so C
				// runs; with last C, the index becomes 3 % 3 = 0, so A runs.
				case AgentDistributionTypes.RoundRobin:
					WorkflowItemPropertiesConstruct theWorkflowItemProperties = GetWorkflowItemProperties(WorkFlowItem.ID);

					string currentAgentID = string.Empty;

					int agentIndex = -1;
					string lastRoundRobinAgentID = theWorkflowItemProperties.LastRoundRobinAgentID;

					//The most recently used agent is not null or empty and it is in list
					if (string.IsNullOrEmpty(lastRoundRobinAgentID))
					{
						agentIndex = 0;
					}
					else
					{
						agentIndex = ResolvedAgentIDs.IndexOf(lastRoundRobinAgentID);
						//Agent not in the group anymore
						if (agentIndex < 0)
						{
							agentIndex = 0;
						}
						else
						{
							agentIndex++;
							agentIndex %= ResolvedAgentIDs.Count;
						}
					}

					currentAgentID = ResolvedAgentIDs[agentIndex];
					//Check if agent distribution group is complete
					if (theADGInstance.StartingIndex == agentIndex)
					{
						//All agents run
						return;
					}
					// StartingIndex is only set on the first pass. Any value other than -1 marks a
					// rotation that is already in progress.
					if (theADGInstance.StartingIndex == -1)
					{
						//This is the first time the agent distribution group is running
						theADGInstance.StartingIndex = agentIndex;
						theADGInstance.TotalAgentsInGroup = ResolvedAgentIDs.Count;
					}



					//Set up the return values
					theWorkflowItemProperties.LastRoundRobinAgentID = currentAgentID;

					//Update the database and internal data structure
					UpdateWorkflowItemProperties(theWorkflowItemProperties);

					//Add it to the list of agents to run on
					AgentIDsToRunOn.Add(currentAgentID);
					break;

				// Shares LastRoundRobinAgentID with round robin and picks in the same rotating
				// order: A, then B, then C, then A. Unlike round robin, it never stops after a
				// full cycle.
				case AgentDistributionTypes.RandomAgent:
					//Get the next agent from the agent group

					//Get the current WorkFlow item properties
					WorkflowItemPropertiesConstruct wiProps = GetWorkflowItemProperties(WorkFlowItem.ID);

					string randomAgentID = string.Empty;
					string lastRandomAgentID = wiProps.LastRoundRobinAgentID;
					int randomIndex;

					if (string.IsNullOrEmpty(lastRandomAgentID))
					{
						randomAgentID = ResolvedAgentIDs[0];
					}
					else
					{
						randomIndex = ResolvedAgentIDs.IndexOf(lastRandomAgentID);
						if (randomIndex < 0)
						{
							randomAgentID = ResolvedAgentIDs[0];
						}
						else
						{
							randomIndex++;
							randomIndex %= ResolvedAgentIDs.Count;
							randomAgentID = ResolvedAgentIDs[randomIndex];
						}
					}

					//Set up the return values
					wiProps.LastRoundRobinAgentID = randomAgentID;

					//Update the database and internal data structure
					UpdateWorkflowItemProperties(wiProps);

					//Add it to the list of agents to run on
					AgentIDsToRunOn.Add(randomAgentID);

					break;

				// Runs the item's condition on every agent as a separate dynamic condition item,
				// then keeps only the agents whose condition returned Success. This call blocks
				// until every agent has answered.
				case AgentDistributionTypes.CompositeAgent:
					string condID = WorkflowItemProperties.ConditionID;
					//Get the agent metrics
					Dictionary<string, string> agentMetricQueryIDToAgentIDMap = new Dictionary<string, string>();
					//Create a dynamic item for each agent in the agent group and assign the id they would have
					foreach (string potentialAgentID in ResolvedAgentIDs)
					{
						//Set up the id
						string agentMetricQueryID = Guid.NewGuid().ToString();

						//Map it to the agent
						agentMetricQueryIDToAgentIDMap.Add(agentMetricQueryID, potentialAgentID);
						//Create a workflow item instance for this dynamic running workflow item instance
						WorkFlowItemConstruct dynamicWorkFlowItem = new WorkFlowItemConstruct();
						dynamicWorkFlowItem.ID = agentMetricQueryID;
						// The same fixed marker goes into ParentID and StatusText, so these
						// synthetic condition runs can be told apart from real workflow items.
						dynamicWorkFlowItem.ParentID = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
						dynamicWorkFlowItem.ConstructType = ConstructType.CONDITION;
						dynamicWorkFlowItem.ConstructID = condID;
						//Since it is going to be found in the map we are going to simulate this action on the agent
						dynamicWorkFlowItem.AgentID = potentialAgentID;

						RunningWorkFlowItemInstance theRunningItemInstance = CreateRunningWorkflowItemInstance(dynamicWorkFlowItem, potentialAgentID, string.Empty, string.Empty);
						theRunningItemInstance.RunningConstructID = condID;
						theRunningItemInstance.StatusText = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
						AddRunningWorkflowItemInstance(theRunningItemInstance.ID, theRunningItemInstance);
						//Set the result to none
						lock (m_AgentMetricQueryIDToResult)
						{
							// Each query starts as None, and the wait loop below treats None as
							// "not answered yet".
							m_AgentMetricQueryIDToResult.Add(agentMetricQueryID, AutomationObjectRunResultType.None);
						}
						// The item's timeout also bounds each query, so an agent that never answers
						// ends its query as TimedOut.
						if (WorkflowItemProperties.TimeoutEnabled)
							StartWorkflowItemInstanceTimeoutTimer(theRunningItemInstance.ID, WorkflowItemProperties.Timeout, WorkflowItemProperties.TimeoutUnit);
						if (OnWorkflowItemInstanceStarted != null)
						{

							ConstructExecutionResult rValue = OnWorkflowItemInstanceStarted(this, theRunningItemInstance, potentialAgentID);
							// A start that fails is recorded as Error right away, so the wait loop
							// does not wait on it forever, and its running instance is removed.
							if (rValue != ConstructExecutionResult.Success)
							{
								lock (m_AgentMetricQueryIDToResult)
								{
									m_AgentMetricQueryIDToResult.Remove(agentMetricQueryID);
									m_AgentMetricQueryIDToResult.Add(agentMetricQueryID, AutomationObjectRunResultType.Error);
								}
								RemoveRunningWorkflowItemInstance(theRunningItemInstance.ID);
							}
						}

					}
					//Loop and wait for a result
					bool hasResult = false;
					AutomationObjectRunResultType theResult;
					// Polls every 500 ms. It only ends once every query for this call has a result
					// other than None; with the item's timeout enabled, an unanswered query gets
					// TimedOut when it expires.
					while (!hasResult)
					{
						//Wait half a second and check, if they did it fast we don't need to wait
						Thread.Sleep(500);

						//Assume results are ready
						hasResult = true;
						lock (m_AgentMetricQueryIDToResult)
						{
							//Loop through and check for results that are not in yet
							foreach (string theID in agentMetricQueryIDToAgentIDMap.Keys)
							{
								theResult = m_AgentMetricQueryIDToResult[theID];
								if (theResult == AutomationObjectRunResultType.None) hasResult = false;
							}
						}
					}
					//Result
					AutomationObjectRunResultType theQueryResult;
					string thePassedAgentID;
					// The entries for this call are removed from the shared result map here, so
					// the map does not grow with each composite run.
					lock (m_AgentMetricQueryIDToResult)
					{
						//Loop through all the results and run on the passes.
						foreach (string theID in agentMetricQueryIDToAgentIDMap.Keys)
						{
							theQueryResult = m_AgentMetricQueryIDToResult[theID];
							if (theQueryResult == AutomationObjectRunResultType.Success)
							{
		 
								if (agentMetricQueryIDToAgentIDMap.ContainsKey(theID))
								{
									thePassedAgentID = agentMetricQueryIDToAgentIDMap[theID];
									AgentIDsToRunOn.Add(thePassedAgentID);
								}
							}
							//remove the map
							m_AgentMetricQueryIDToResult.Remove(theID);
						}
					}
					break;

				// Asks each agent for its utilization and picks the single agent with the lowest
				// value. An empty group adds no agent.
				case AgentDistributionTypes.AgentThatIsMostAvailable:
					if (ResolvedAgentIDs.Count == 0) return;

					Dictionary<string, string> agentUtilizationQueryIDToAgentIDMap = new Dictionary<string, string>();
					//Create a dynamic item for each agent in the agent group and assign the id they would have
					foreach (string potentialAgentID in ResolvedAgentIDs)
					{
						//Set up the id
						string agentUtilizationQueryID = Guid.NewGuid().ToString();

						//Map it to the agent
						agentUtilizationQueryIDToAgentIDMap.Add(agentUtilizationQueryID, potentialAgentID);

						lock (m_AgentUtilizationQueryIDToResult)
						{
							// int.MinValue means "no answer" and stays in place when there is no
							// handler or the agent returns int.MinValue.
							m_AgentUtilizationQueryIDToResult.Add(agentUtilizationQueryID, int.MinValue);
						}
						if (OnGetAgentUtilization != null)
						{
							// Ask the real agent
							int agentUtilization = OnGetAgentUtilization(potentialAgentID);
							if (agentUtilization != int.MinValue)
							{
								lock (m_AgentUtilizationQueryIDToResult)
								{
									m_AgentUtilizationQueryIDToResult.Remove(agentUtilizationQueryID);
									m_AgentUtilizationQueryIDToResult.Add(agentUtilizationQueryID, agentUtilization);
								}
							}
						}
					}

					//Find the agent with the least utilized percentage
					lock (m_AgentUtilizationQueryIDToResult)
					{
						//Loop through all the results and run on the pass.
						int bestResult = int.MaxValue;
						string bestAgentID = null;
						foreach (string theID in agentUtilizationQueryIDToAgentIDMap.Keys)
						{
							int agentUtilization = m_AgentUtilizationQueryIDToResult[theID];
							// Agents with no answer are treated as fully busy. Because the
							// comparison below is strict, an agent with no answer never beats
							// bestResult's starting value. If no agent answered, none is chosen.
							if (agentUtilization == int.MinValue) agentUtilization = int.MaxValue;
							// On equal utilization, the first agent in ResolvedAgentIDs wins.
							if (agentUtilization < bestResult)
							{
								bestResult = agentUtilization;
								bestAgentID = theID;
							}
							//remove the map
							m_AgentUtilizationQueryIDToResult.Remove(theID);
						}
						if (bestAgentID != null)
						{
							string theAgentID = agentUtilizationQueryIDToAgentIDMap[bestAgentID];
							AgentIDsToRunOn.Add(theAgentID);
						}

					}
					break;
			}
		}
		/// <summary>
		/// Builds a running instance for the item that carries this workflow's transaction,
		/// variables and constants, plus every resolved system-agent ID.
		/// </summary>
		private RunningWorkFlowItemInstance CreateRunningWorkflowItemInstance(WorkFlowItemConstruct WorkFlowItem, string AgentID, string LastInlineConditionAgentID, string PreviousExecutionAgentID)
		{

			RunningWorkFlowItemInstance RunningItemInstance = new RunningWorkFlowItemInstance(this.ID , WorkFlowItem.ID , WorkFlowItem.ConstructID , WorkFlowItem.Name , WorkFlowItem.ConstructType, AgentID);
			RunningItemInstance.TransactionID = m_TransactionID;
			// The variable data is copied under its lock so a concurrent writer cannot leave the
			// serialization and the constants from different states.
			lock (m_VariableData)
			{
				//Assign variables
				RunningItemInstance.VariableData.Base64Serialization = m_VariableData.Base64Serialization;
				//Assign Constants
				RunningItemInstance.VariableData.PersistantConstantList = m_VariableData.PersistantConstantList;
			}
            //Go resolve this so that we keep moving. Eventually we will wait for it.
            Task theTask = Task.Factory.StartNew(() => {
                // Variable-agent resolution may call out through handlers, so it runs alongside
                // the cheap resolutions below.
                RunningItemInstance.VariableAgentID = ResolveVariableAgentID(LastInlineConditionAgentID, PreviousExecutionAgentID);
            }
            , TaskCreationOptions.PreferFairness
            );
            //Everything else is cheap, so leave it going on the calling thread.
			RunningItemInstance.TriggeringAgentID = ResolveTriggeringAgentID();
			RunningItemInstance.LastInlineConditionAgentID = ResolveLastConditionAgentID(LastInlineConditionAgentID);
			RunningItemInstance.PreviousExecutionAgentID = ResolvePreviousExecutionAgentID(PreviousExecutionAgentID);
			RunningItemInstance.DefaultAgentID = ResolveDefaultAgentID();
			// Waits so VariableAgentID is always set before the instance is returned. An exception
			// from the task comes out here as an AggregateException.
			theTask.Wait();
			return RunningItemInstance; 
		}

		/// <summary>
		/// Public IF to a running work flow instance from the calling world 
		/// </summary>
		/// <param name="WorkflowItemInstanceID"></param>
		/// <returns></returns>
		public RunningWorkFlowItemInstance GetRunningWorkflowItemInstance(string WorkflowItemInstanceID)
		{
			RunningWorkFlowItemInstance rValue = null;
			// Returns null for an unknown ID instead of throwing.
			lock (m_RunningWorkFlowItems)
			{
				m_RunningWorkFlowItems.TryGetValue(WorkflowItemInstanceID, out rValue);
			}
			return rValue;
		}
		private void AddRunningWorkflowItemInstance(string RunningWorkflowItemInstanceID, RunningWorkFlowItemInstance RunningWorkflowItemInstance)
		{
			lock (m_RunningWorkFlowItems)
			{
				// Throws if the ID is already running. Dictionary.Add does not overwrite an
				// existing key.
				m_RunningWorkFlowItems.Add(RunningWorkflowItemInstanceID, RunningWorkflowItemInstance);
			}

		}
		private void RemoveRunningWorkflowItemInstance(string WorkflowItemInstanceID)
		{
			lock (m_RunningWorkFlowItems)
			{
				m_RunningWorkFlowItems.Remove(WorkflowItemInstanceID);
			}
		}

		private void QueryAgentMetrics(string AgentID, string TriggerID, string AgentMetricQueryID)
		{
			
		}

		public void HandleAgentMetricsResponse(string AgentID)
		{

		}

		private void ChangeStatus(WorkFlowItemExecutionStatus NewStatus)
		{
			m_Status = NewStatus;
		}

		/// <summary>
		/// Emails only when the workflow has properties and a To address. A failure while sending
		/// is swallowed so the workflow run is not affected.
		/// </summary>
		private void PerformWorkFlowErrorNotification(RunningWorkFlowItemInstance ExecutedInstance, AutomationObjectRunResult Result)
		{
			//Verify we have properties and an address to email
			BPAErrorHandling ErrorHandling = new BPAErrorHandling();
			if (WorkFlowProperties != null)
			{
				if (string.IsNullOrEmpty(WorkFlowProperties.ErrorNotifyEmailToAddress) == false)
				{
					//Disable it first
					if(WorkFlowProperties.DisableOnFailure)ErrorHandling.Disabled = true;

					ErrorHandling.EmailFromAddress = WorkFlowProperties.ErrorNotifyEmailFromAddress;
					ErrorHandling.EmailToAddress = WorkFlowProperties.ErrorNotifyEmailToAddress;
					if (OnGetServerPropertiesConstruct != null)
					{
						ServerPropertiesConstruct theProperties = OnGetServerPropertiesConstruct();
						if (theProperties != null)
						{
							ErrorHandling.Configuration = theProperties.ConfigurationConstruct;
						}
					}
					try
					{
						ErrorHandling.SendNotificationAboutWorkflowError(WorkFlow.Name, Result.Text);
					}
					catch (Exception)
					{
					}
				}
			}
		}

		/// <summary>
		/// This method is called when we need to update the workflow status
		/// </summary>
		/// <param name="WorkFlowItemInstanceID"></param>
		/// <param name="Status"></param>
		/// <param name="StatusText"></param>
		public bool UpdateWorkFlowItemInstanceStatus(string WorkFlowItemInstanceID, WorkFlowItemExecutionStatus Status, string StatusText)
		{
			bool rValue = false;
			RunningWorkFlowItemInstance theRunningWorkFlowItemInstance = GetRunningWorkflowItemInstance(WorkFlowItemInstanceID);
			if (theRunningWorkFlowItemInstance != null)
			{
				theRunningWorkFlowItemInstance.StatusText = StatusText;
				theRunningWorkFlowItemInstance.Status = Status;
				rValue = true;
			}
			return rValue;
		}

		/// <summary>
		/// Converts a run result to an item status. AgentDisconnected and any other unlisted
		/// result become Unknown.
		/// </summary>
		public bool UpdateWorkFlowItemInstanceStatusByResult(string WorkFlowItemInstanceID, AutomationObjectRunResultType Status, string StatusText)
		{
			WorkFlowItemExecutionStatus status = WorkFlowItemExecutionStatus.Unknown;

			switch (Status)
			{
				case AutomationObjectRunResultType.None:
					status = WorkFlowItemExecutionStatus.Unknown;
					break;

				case AutomationObjectRunResultType.Success:
					status = WorkFlowItemExecutionStatus.Success;
					break;

				case AutomationObjectRunResultType.Failure:
					status = WorkFlowItemExecutionStatus.Failure;
					break;

				case AutomationObjectRunResultType.Error:
					status = WorkFlowItemExecutionStatus.Error;
					break;

				case AutomationObjectRunResultType.Stopped:
					status = WorkFlowItemExecutionStatus.Stopped;
					break;

				case AutomationObjectRunResultType.TimedOut:
					status = WorkFlowItemExecutionStatus.TimedOut;
					break;

				case AutomationObjectRunResultType.WaitingOnTrigger:
					status = WorkFlowItemExecutionStatus.WaitingOnTrigger;
					break;

				case AutomationObjectRunResultType.WorkflowEnd:
					status = WorkFlowItemExecutionStatus.CompletedWorkflow;
					break;

				case AutomationObjectRunResultType.MaxIterationsReached:
					status = WorkFlowItemExecutionStatus.MaxIterationsReached;
					break;

				default:
					status = WorkFlowItemExecutionStatus.Unknown;
					break;
			}
			return UpdateWorkFlowItemInstanceStatus(WorkFlowItemInstanceID, status, StatusText);
		}
		
		/// <summary>
		/// A trigger waits indefinitely only when it waits and its timeout is 0. With no handler,
		/// or an unknown trigger, the answer is false.
		/// </summary>
		private bool DoesTriggerWaitIndefinitely(string TriggerConstructID)
		{
			bool rValue = false;
			if (OnGetTriggerConstruct != null)
			{
				TriggerConstruct theTriggerConstruct = OnGetTriggerConstruct(TriggerConstructID);
				if (theTriggerConstruct != null)
				{
					rValue = theTriggerConstruct.Wait && theTriggerConstruct.Timeout == 0;
				}
			}
			return rValue;
		}

		/// <summary>
		/// With no handler, this returns an empty string, which never matches a stored session ID.
		/// </summary>
		private string GetAgentSessionID(string VirtualAgentID)
		{
			string rValue = "";
			if (OnGetAgentSessionID != null) rValue = OnGetAgentSessionID(VirtualAgentID);
			return rValue;
		}

		private bool IsAgentOnline(string VirtualAgentID)
		{
			bool rValue = false;
			if (OnIsAgentOnline != null) rValue = OnIsAgentOnline(VirtualAgentID);
			return rValue;
		}

		private bool IsAgentEnabled(string VirtualAgentID)
		{
			bool rValue = false;
			if (OnIsAgentEnabled != null) rValue = OnIsAgentEnabled(VirtualAgentID);
			return rValue;
		}

		private bool IsTriggerTypeLicensed(TriggerType theTriggerType)
		{
			bool rValue = false;
			if (OnIsTriggerTypeLicensed != null) rValue = OnIsTriggerTypeLicensed(theTriggerType);
			return rValue;
		}
		

		/// <summary>
		/// Any follows a link on Error, Exception (the same as Failure), TimedOut or Completed (the
		/// same as Success); OnSuccess on Success and Failure on Failure. Unlisted link types never
		/// follow.
		/// </summary>
		private bool ShouldFollowLink(WorkFlowLinkConstruct WorkFlowLink, AutomationObjectRunResult Result)
		{
			bool rValue = false;
			switch (WorkFlowLink.LinkType)
			{
				case LinkType.Any:
					//All Errors
					if ((Result.Result == AutomationObjectRunResultType.Error || Result.Result == AutomationObjectRunResultType.Exception || Result.Result == AutomationObjectRunResultType.TimedOut)
						|| //Completed
						Result.Result == AutomationObjectRunResultType.Completed)
					{
						rValue = true;
					}
					break;

				case LinkType.OnSuccess:
					if (Result.Result == AutomationObjectRunResultType.Success)
					{
						rValue = true;
					}
					break;

				case LinkType.Failure:
					if (Result.Result == AutomationObjectRunResultType.Failure)
					{
						rValue = true;
					}
					break;

				case LinkType.OnResultData:
					// Compares with ordinary string equality, so it is case-sensitive, and two
					// nulls count as a match.
					if (WorkFlowLink.Value == Result.ResultData)
					{
						rValue = true;
					}
					break;
			}
			return rValue;
		}

		private ConstructType GetConstructTypeByID(string ConstructID)
		{
			ConstructType rValue = ConstructType.UNDEFINED;
			if (OnGetConstructTypeByID != null) rValue = OnGetConstructTypeByID(ConstructID);
			return rValue;
		}

		private AgentGroupConstruct GetAgentGroup(string AgentGroupID)
		{
			AgentGroupConstruct rValue = null;
			if (OnGetAgentGroup != null) rValue = OnGetAgentGroup(AgentGroupID);
			return rValue;
		}

		private AutomationConstruct GetConstruct(string ConstructID, ConstructType ConstructType)
		{
			AutomationConstruct rValue = null;
			if (OnGetConstruct != null) rValue = OnGetConstruct(ConstructID, ConstructType);
			return rValue;
		}

		private WorkflowItemPropertiesConstruct GetCompositeWorkflowItemProperties(string WorkflowItemID, string WorkflowID)
		{
			WorkflowItemPropertiesConstruct rValue = null;
			if (OnGetCompositeWorkflowItemProperties != null) rValue = OnGetCompositeWorkflowItemProperties(WorkflowItemID, WorkflowID);
			return rValue;
		}

		/// <summary>
		/// Passes throught the properties of the workflow item.
		/// </summary>
		/// <param name="WorkflowItemID"></param>
		/// <returns></returns>
		private WorkflowItemPropertiesConstruct GetWorkflowItemProperties(string WorkflowItemID)
		{
			WorkflowItemPropertiesConstruct rValue = null;
			if (OnGetWorkflowItemProperties != null) rValue = OnGetWorkflowItemProperties(WorkflowItemID);
			return rValue;
		}

		/// <summary>
		/// Updates the workflow item properties.
		/// </summary>
		/// <param name="theWorkflowItemProperties"></param>
		private void UpdateWorkflowItemProperties(WorkflowItemPropertiesConstruct theWorkflowItemProperties)
		{
			if (OnUpdateWorkflowItemProperties != null) OnUpdateWorkflowItemProperties(theWorkflowItemProperties);
		}


		/// <summary>
		/// Maps the VirtualAgentID that was passed in to the appropriate RealAgentIDS
		/// </summary>
		/// <param name="VirtualAgentID"></param>
		/// <returns></returns>
		private List<string> MapVirtualAgentIDToAgentIDs(string VirtualAgentID, string LastInlineConditionAgentID, string PreviousExecutionAgentID)
		{
			List<string> rValue = new List<string>();
			string resolveAgentID = string.Empty;

            //AgentGroup  
            switch (VirtualAgentID)
			{
				//Triggering AgentID, could be Real Agent
				case "{C1E0C335-CF54-42f0-AA90-BB2854E37E8A}":
					resolveAgentID = ResolveTriggeringAgentID();
					if(!string.IsNullOrEmpty(resolveAgentID))if (OnMapAgentGroupIDToAgentIDs != null) rValue = OnMapAgentGroupIDToAgentIDs(resolveAgentID);
					break;

                //Last Condition AgentID, could be Real Agent
                case "{2C046FDD-97A9-4a79-B34F-0C7A97E9CE69}":
                    resolveAgentID = ResolveLastConditionAgentID(LastInlineConditionAgentID);
                    if (!string.IsNullOrEmpty(resolveAgentID)) if (OnMapAgentGroupIDToAgentIDs != null) rValue = OnMapAgentGroupIDToAgentIDs(resolveAgentID);
                    break;

				//Previous Construct Execution AgentID, could be Real Agent
				case "{AC557F76-ABFF-4860-9ED4-259CC8758C76}":
					resolveAgentID = ResolvePreviousExecutionAgentID(PreviousExecutionAgentID);
					if(!string.IsNullOrEmpty(resolveAgentID))if (OnMapAgentGroupIDToAgentIDs != null) rValue = OnMapAgentGroupIDToAgentIDs(resolveAgentID);
					break;
			
				//Default configuration AgentID
				case "{CC3AD52F-C1DC-4d24-B6BE-32467159C86C}":
					resolveAgentID = ResolveDefaultAgentID();
					if(!string.IsNullOrEmpty(resolveAgentID))if (OnMapAgentGroupIDToAgentIDs != null) rValue = OnMapAgentGroupIDToAgentIDs(resolveAgentID);
					break;

				//Workflow target location AgentID
				case "{EEF25965-316C-4a47-98F7-8D113F76333D}":
					//Get the calculated agent name
					resolveAgentID = ResolveVariableAgentID(LastInlineConditionAgentID , PreviousExecutionAgentID);
					if(!string.IsNullOrEmpty(resolveAgentID))if (OnMapAgentGroupIDToAgentIDs != null) rValue = OnMapAgentGroupIDToAgentIDs(resolveAgentID);
					break;

				default:
					//It must be a group 
					if (OnMapAgentGroupIDToAgentIDs != null) rValue = OnMapAgentGroupIDToAgentIDs(VirtualAgentID);
					break;
			}
			return rValue;
		}
		/// <summary>
		/// Returns the first mapped agent, or an empty string when nothing maps.
		/// </summary>
		private string GetIDOfAgentGroupPrimaryAgent(string AgentGroupID, string LastInlineConditionAgentID, string PreviousExecutionAgentID)
		{
			string rValue = string.Empty;
			//This gets mapped to one agent, the primary one
			List<string> primaryAgents = MapVirtualAgentIDToAgentIDs(AgentGroupID, LastInlineConditionAgentID , PreviousExecutionAgentID);
			if (primaryAgents.Count > 0) rValue = primaryAgents[0];
			return rValue;
		}




	}
}
