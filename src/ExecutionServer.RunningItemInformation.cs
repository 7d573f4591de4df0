/*
 * Builds flat snapshots of what is currently executing: one record per live workflow, one per item
 * inside it, and one per standalone task or process. Each record carries names, agent, times,
 * status and a readable note. The workflow path copies fields while holding the instance and item
 * locks, and queues records whose construct or agent name was not loaded. It resolves those names
 * after all locks are released, using either a single record read or a bulk table per type, and a
 * final pass writes every note from the resolved names. The file also checks agent staging against
 * a construct's completion state and funnels several status-text overloads into one.
 */
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using BelveNex.BPAServer.Execution;
using BelveNex.Communications.Server;
using BelveNex.Constructs.v11;
using BelveNex.Licensing;
using BelveNex.Triggers;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime;

namespace BelveNex.BPAServer.Execution
{
	public partial class ExecutionServer : ServerBase, IBPAExecutionServer, IExecutionServer
	{
		#region Running Item Historical Information Logic

		/// <summary>
		/// Gathers the running workflow and item records. Records missing a construct or agent name
		/// are put into lists during the locked scan and filled in afterwards, so data-manager
		/// reads happen outside the instance locks.
		/// </summary>
		private List<RunningWorkflowItemInstanceInfo> GetRunningWorkflowItemInstanceInfos()
		{
			List<RunningWorkflowItemInstanceInfo> runningInstances = new List<RunningWorkflowItemInstanceInfo>();

			#region Setup Lists used to loop up agent talking with and set the actual item name if item is not passed along

			// Lookup tables per construct type are seeded with null for the four types, so the
			// scan can test for null and build each table lazily, at most once. A type outside
			// these four would make the indexers below throw.
			Dictionary<ConstructType, Dictionary<string, AutomationObjectInfoConstruct>> workflowItems = new Dictionary<ConstructType, Dictionary<string, AutomationObjectInfoConstruct>>();
			workflowItems.Add(ConstructType.Workflow, null);
			workflowItems.Add(ConstructType.Task, null);
			workflowItems.Add(ConstructType.Trigger, null);
			workflowItems.Add(ConstructType.Process, null);
			Dictionary<string, AgentConstruct> agents = null;
			Dictionary<ConstructType, List<RunningWorkflowItemInstanceInfo>> itemsMissingNames = new Dictionary<ConstructType, List<RunningWorkflowItemInstanceInfo>>();
			itemsMissingNames.Add(ConstructType.Workflow, null);
			itemsMissingNames.Add(ConstructType.Task, null);
			itemsMissingNames.Add(ConstructType.Trigger, null);
			itemsMissingNames.Add(ConstructType.Process, null);
			// Created only when the first item without a loaded agent appears, so it stays null
			// when every agent name is already known.
			List<RunningWorkflowItemInstanceInfo> agentsMissingNames = null;

			#endregion

			//Workflow Level

			List<RunningWorkFlowInstance> workflowInstances = m_WorkflowManager.GetRunningWorkflowInstances();
			for (int i = 0; i < workflowInstances.Count; i++)
			{
				RunningWorkFlowInstance workflowInstance = workflowInstances[i];
				// Locks are taken outer to inner: the workflow instance, then its item collection,
				// then each item, so fields are copied as a consistent snapshot.
				lock (workflowInstance)
				{
					// Completed workflows produce no records at all, neither workflow-level nor
					// item-level.
					if (workflowInstance.Status != WorkFlowItemExecutionStatus.Completed)
					{
						//Workflows held in the runtime folder get no workflow level entry
						if (workflowInstance.WorkFlow.ParentID != "{7A6D4D66-90FF-404D-807B-97C403F6198A}")
						{
							RunningWorkflowItemInstanceInfo instanceInfo = new RunningWorkflowItemInstanceInfo();
							instanceInfo.WorkflowID = workflowInstance.WorkFlow.ID;
							instanceInfo.WorkflowName = workflowInstance.WorkFlow.Name;
							instanceInfo.WorkflowInstanceID = workflowInstance.ID;
							instanceInfo.TransactionID = workflowInstance.TransactionID;
							instanceInfo.StartedAt = workflowInstance.StartedAt.AddSeconds(0);
							instanceInfo.EndedAt = workflowInstance.EndedAt.AddSeconds(0);
							// The workflow's own status is condensed: Initialized and Stopped both
							// report as Initialized, and any other non-completed status reports as
							// Running.
							switch (workflowInstance.Status)
							{
								case WorkFlowItemExecutionStatus.Initialized:
									instanceInfo.Status = WorkFlowItemExecutionStatus.Initialized;
									break;
								case WorkFlowItemExecutionStatus.Stopped:
									instanceInfo.Status = WorkFlowItemExecutionStatus.Initialized;
									break;
								default:
									instanceInfo.Status = WorkFlowItemExecutionStatus.Running;
									break;
							}
							// This workflow-level note is built without an agent and is later
							// overwritten by the final loop, which uses ConstructName, so the
							// entry's ConstructName is the workflow's name.
							instanceInfo.Notes = GetInstanceStatusText(instanceInfo.WorkflowName, ConstructType.Workflow, instanceInfo.Status, string.Empty, null);
							instanceInfo.ConstructType = ConstructType.Workflow;
							instanceInfo.ConstructID = workflowInstance.WorkFlow.ID;
							instanceInfo.ConstructName = workflowInstance.WorkFlow.Name;
							runningInstances.Add(instanceInfo);
						}

						// Item records are still produced for workflows in the runtime folder,
						// which only lose the workflow-level entry above.
						lock (workflowInstance.RunningWorkflowItems)
						{
							//Workflow Instance Item Level: Process, Tasks, Triggers, SubWorkflows, Finish
							foreach (RunningWorkFlowItemInstance workflowItemInstance in workflowInstance.RunningWorkflowItems.Values)
							{
								lock (workflowItemInstance)
								{
									RunningWorkflowItemInstanceInfo instanceInfo = new RunningWorkflowItemInstanceInfo();
									instanceInfo.WorkflowID = workflowInstance.WorkFlow.ID;
									instanceInfo.WorkflowName = workflowInstance.WorkFlow.Name;
									instanceInfo.WorkflowInstanceID = workflowInstance.ID;
									instanceInfo.WorkflowItemID = workflowItemInstance.RunningWorkFlowItemID;
									instanceInfo.WorkflowItemInstanceID = workflowItemInstance.ID;
									instanceInfo.TransactionID = workflowItemInstance.TransactionID;
									instanceInfo.StartedAt = workflowItemInstance.StartedAt.AddSeconds(0);
									instanceInfo.EndedAt = workflowItemInstance.EndedAt.AddSeconds(0);
									instanceInfo.Status = workflowItemInstance.Status;
									instanceInfo.ConstructType = workflowItemInstance.ConstructType;
									instanceInfo.ConstructID = workflowItemInstance.RunningConstructID;

									//Instance Item Name Construct Name
									if (workflowItemInstance.RunningConstruct != null)
									{
										instanceInfo.ConstructName = workflowItemInstance.RunningConstruct.Name;
									}
									else
									{
										//Add a list of these objects to find lower level to find name
										if (itemsMissingNames[instanceInfo.ConstructType] == null)
										{
											// Replaces the null placeholder seeded above with a
											// real list the first time this type needs one.
											itemsMissingNames.Remove(instanceInfo.ConstructType);
											itemsMissingNames.Add(instanceInfo.ConstructType, new List<RunningWorkflowItemInstanceInfo>());
										}
										List<RunningWorkflowItemInstanceInfo> runningItems = itemsMissingNames[instanceInfo.ConstructType];
										runningItems.Add(instanceInfo);
									}

									//Instance Item Agent Name
									instanceInfo.AgentID = workflowItemInstance.AgentID;
									// The agent name follows the same deferred pattern as the
									// construct name, but with one list shared by all types.
									if (workflowItemInstance.Agent != null)
									{
										instanceInfo.AgentName = workflowItemInstance.Agent.Name;
									}
									else
									{
										//Add a list of these objects to find lower level to find name
										if (agentsMissingNames == null)
											agentsMissingNames = new List<RunningWorkflowItemInstanceInfo>();
										agentsMissingNames.Add(instanceInfo);
									}

									//Add Item to running Items
									runningInstances.Add(instanceInfo);
								}
							}
						}
					}
				}
			}

			//Now loop over collections we are missing names for loop up by Item type
			foreach (List<RunningWorkflowItemInstanceInfo> runningItemInfos in itemsMissingNames.Values)
			{
				if (runningItemInfos != null)
				{
					foreach (RunningWorkflowItemInstanceInfo runningItemInfo in runningItemInfos)
					{
						//Try to get name of construct if we have more then one
						AutomationConstruct runningWorkflowItem = null;
						// The count is per type. With several unnamed items of one type, all
						// construct infos of that type are loaded once into a table; with exactly
						// one, a single record read is used instead. Example: three unnamed tasks
						// cause one GetAllConstructInfos(Task) call and three table lookups, while
						// one unnamed trigger causes one GetRecord call.
						if (runningItemInfos.Count > 1)
						{
							Dictionary<string, AutomationObjectInfoConstruct> runningWorkflowItems;
							if (workflowItems[runningItemInfo.ConstructType] == null)
							{
								//build all items into lookup
								Dictionary<string, AutomationObjectInfoConstruct> runningItems = new Dictionary<string, AutomationObjectInfoConstruct>();
								ConstructCollection items = m_DataManager.GetAllConstructInfos(runningItemInfo.ConstructType);
								for (int i = 0; i < items.Count; i++)
								{
									AutomationObjectInfoConstruct item = (AutomationObjectInfoConstruct)items[i];
									// Dictionary.Add requires each returned ID to be unique.
									runningItems.Add(item.ID, item);
								}
								// Cached so later records of the same type reuse the table instead
								// of reloading it.
								workflowItems[runningItemInfo.ConstructType] = runningItems;
							}

							//now do logic for this items set of construct objects
							runningWorkflowItems = workflowItems[runningItemInfo.ConstructType];
							// If the ID is not in the table, runningWorkflowItem stays null and
							// the record falls back to showing its ConstructID as the name.
							if (runningWorkflowItems.ContainsKey(runningItemInfo.ConstructID))
							{
								AutomationObjectInfoConstruct workflowItem = runningWorkflowItems[runningItemInfo.ConstructID];
								runningWorkflowItem = workflowItem;
							}
						}
						else
						{
							//just hit db for the object
							runningWorkflowItem = m_DataManager.GetRecord(runningItemInfo.ConstructID, runningItemInfo.ConstructType);
						}

						//Set name
						if (runningWorkflowItem != null)
							runningItemInfo.ConstructName = runningWorkflowItem.Name;
						else
							runningItemInfo.ConstructName = runningItemInfo.ConstructID;
					}
				}
			}

			//now do agents missing names
			if (agentsMissingNames != null)
			{
				foreach (RunningWorkflowItemInstanceInfo infoMissingAgentName in agentsMissingNames)
				{
					//Try to get name of construct if we have more then one
					AutomationConstruct creAgent = null;
					// This makes the same choice as for constructs: more than one unnamed agent
					// loads all agents into one table, built at most once, while a single one is
					// read directly. Unknown agents fall back to their AgentID as the name.
					if (agentsMissingNames.Count > 1)
					{
						if (agents == null)
						{
							//build all items into lookup
							agents = new Dictionary<string, AgentConstruct>();
							ConstructCollection items = m_DataManager.GetAllConstructs(ConstructType.Agent);
							for (int i = 0; i < items.Count; i++)
							{
								AgentConstruct item = (AgentConstruct)items[i];
								agents.Add(item.ID, item);
							}
						}

						if (agents.ContainsKey(infoMissingAgentName.AgentID))
						{
							AgentConstruct agent = agents[infoMissingAgentName.AgentID];
							creAgent = agent;
						}
					}
					else
					{
						//just hit db for agent
						creAgent = m_DataManager.GetRecord(infoMissingAgentName.AgentID, ConstructType.Agent);
					}

					//Set Agent name
					if (creAgent != null)
						infoMissingAgentName.AgentName = creAgent.Name;
					else
						infoMissingAgentName.AgentName = infoMissingAgentName.AgentID;
				}
			}

			//Turn all status text to legible text for the Running Item message column
			foreach(RunningWorkflowItemInstanceInfo rwfii in runningInstances)
				rwfii.Notes = GetInstanceStatusText(rwfii.ConstructName, rwfii.ConstructType, rwfii.Status, rwfii.AgentID, new AgentConstruct() { ID = rwfii.AgentID, Name = rwfii.AgentName });


			// The lists and tables are emptied only after the note pass, which wraps each resolved
			// agent ID and name in a temporary AgentConstruct so fallback names also appear in the
			// notes. The records themselves remain referenced by runningInstances, so the returned
			// list is unaffected.
			if (workflowItems != null) workflowItems.Clear();
			if (agents != null) agents.Clear();
			if (itemsMissingNames != null) itemsMissingNames.Clear();
			if (agentsMissingNames != null) agentsMissingNames.Clear();

			return runningInstances;
		}

		/// <summary>
		/// Builds one record per running standalone task. Workflow fields are empty, status is
		/// always Running, EndedAt is not set, and the agent is read with one GetRecord call per
		/// task. If no record is found, AgentName stays unset, unlike the workflow path, which
		/// falls back to the ID, and the null agent is passed on to the note.
		/// </summary>
		private List<RunningWorkflowItemInstanceInfo> GetRunningTaskInstanceInfos()
		{
			List<RunningWorkflowItemInstanceInfo> runningInstances = new List<RunningWorkflowItemInstanceInfo>();

			ArrayList runningTasks = m_TaskManager.GetRunningTaskInstances();
			foreach (RunningTaskInstance runningTask in runningTasks)
			{
				RunningWorkflowItemInstanceInfo instanceInfo = new RunningWorkflowItemInstanceInfo();
				instanceInfo.WorkflowID = string.Empty;
				instanceInfo.WorkflowName = string.Empty;
				instanceInfo.WorkflowInstanceID = string.Empty;
				instanceInfo.WorkflowItemID = string.Empty;
				instanceInfo.WorkflowItemInstanceID = runningTask.InstanceID;
				instanceInfo.TransactionID = runningTask.TransactionID;
				instanceInfo.StartedAt = runningTask.StartedAt;
				instanceInfo.ConstructType = ConstructType.Task;
				instanceInfo.ConstructID = runningTask.Task.ID;
				instanceInfo.ConstructName = runningTask.Task.Name;
				instanceInfo.Status = WorkFlowItemExecutionStatus.Running;
				// The agent ID comes from the ParentID of the task's agent properties.
				instanceInfo.AgentID = runningTask.AgentProperties.ParentID;
				AutomationConstruct agent = m_DataManager.GetRecord(instanceInfo.AgentID, ConstructType.Agent);
				if (agent != null)
					instanceInfo.AgentName = agent.Name;
				instanceInfo.Notes = GetInstanceStatusText(runningTask.Task.Name, ConstructType.Task, instanceInfo.Status, instanceInfo.AgentID, agent);
				runningInstances.Add(instanceInfo);
			}
			return runningInstances;
		}

		/// <summary>
		/// Mirrors GetRunningTaskInstanceInfos for running processes, with the same per-instance
		/// agent read and the same unset AgentName when the agent is not found.
		/// </summary>
		private List<RunningWorkflowItemInstanceInfo> GetRunningProcessInstanceInfos()
		{
			List<RunningWorkflowItemInstanceInfo> runningInstances = new List<RunningWorkflowItemInstanceInfo>();

			ArrayList runningProcesses = m_ProcessManager.GetRunningProcessInstances();
			foreach (RunningProcessInstance runningProcess in runningProcesses)
			{
				RunningWorkflowItemInstanceInfo instanceInfo = new RunningWorkflowItemInstanceInfo();
				instanceInfo.WorkflowID = string.Empty;
				instanceInfo.WorkflowName = string.Empty;
				instanceInfo.WorkflowInstanceID = string.Empty;
				instanceInfo.WorkflowItemID = string.Empty;
				instanceInfo.WorkflowItemInstanceID = runningProcess.InstanceID;
				instanceInfo.TransactionID = runningProcess.TransactionID;
				instanceInfo.StartedAt = runningProcess.StartedAt;
				instanceInfo.ConstructType = ConstructType.Process;
				instanceInfo.ConstructID = runningProcess.Process.ID;
				instanceInfo.ConstructName = runningProcess.Process.Name;
				instanceInfo.Status = WorkFlowItemExecutionStatus.Running;
				instanceInfo.AgentID = runningProcess.AgentProperties.ParentID;
				AutomationConstruct agent = m_DataManager.GetRecord(instanceInfo.AgentID, ConstructType.Agent);
				if (agent != null)
					instanceInfo.AgentName = agent.Name;
				instanceInfo.Notes = GetInstanceStatusText(runningProcess.Process.Name, ConstructType.Process, instanceInfo.Status, instanceInfo.AgentID, agent);
				runningInstances.Add(instanceInfo);
			}
			return runningInstances;
		}

		#endregion

		/// <summary>
		/// Expands the ID into its member agent IDs and returns true at the first agent whose
		/// composite properties admit the construct. Agents with no properties are skipped, and an
		/// empty expansion returns false. Example: with UseLowestCompletionState set and
		/// LowestCompletionState 2, a construct at state 3 returns true, while one at state 1 moves
		/// on to the next agent.
		/// </summary>
		private bool DoesConstructMeetAgentStaging(AutomationConstruct ConstructToTest, string VirtualAgentID)
		{
			List<string> agents = MapAgentGroupIDToAgentIDs(VirtualAgentID);
			foreach (string agentID in agents)
			{
				AgentPropertiesConstruct propertiesConstruct =
					GetCompositeAgentProperties(agentID, null, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", null);
				if (propertiesConstruct != null)
				{
					if (propertiesConstruct.UseLowestCompletionState)
					{
						// Use Stage if Construct is in this state or higher
						if (ConstructToTest.CompletionState >= propertiesConstruct.LowestCompletionState)
							return true;
					}
					else
					{
						//Use all states
						return true;
					}
				}
			}
			return false;
		}

		//Turn all status text to legible text
		private string GetInstanceStatusText(string InstanceName, ConstructType TypeOfConstruct, WorkFlowItemExecutionStatus Status, string AgentID, AutomationConstruct Agent)
		{
			// Defaults the status text to empty and keeps the given agent ID and agent.
			return GetInstanceStatusText(InstanceName, TypeOfConstruct, string.Empty, Status, AgentID, Agent);
		}
		/// <summary>
		/// All overloads end here: the name, type and status text go into a temporary
		/// RunningWorkFlowItemInstance with the agent ID set, which is then formatted together with
		/// the status and agent.
		/// </summary>
		private string GetInstanceStatusText(string InstanceName, ConstructType TypeOfConstruct, string StatusText, WorkFlowItemExecutionStatus Status, string AgentID, AutomationConstruct Agent)
		{
			RunningWorkFlowItemInstance instanceToString = new RunningWorkFlowItemInstance(InstanceName, TypeOfConstruct, StatusText);
			instanceToString.AgentID = AgentID;
			return GetInstanceStatusText(instanceToString, Status, Agent);
		}
		/// <summary>
		/// Used when no agent applies: empty status text, empty agent ID and a null agent.
		/// </summary>
		private string GetInstanceStatusText(string InstanceName, ConstructType TypeOfConstruct, WorkFlowItemExecutionStatus Status)
		{
			return GetInstanceStatusText(InstanceName, TypeOfConstruct, string.Empty, Status, string.Empty, null);
		}
		/// <summary>
		/// Keeps the caller's status text but supplies no agent ID or agent.
		/// </summary>
		private string GetInstanceStatusText(string InstanceName, ConstructType TypeOfConstruct, string StatusText, WorkFlowItemExecutionStatus Status)
		{
			return GetInstanceStatusText(InstanceName, TypeOfConstruct, StatusText, Status, string.Empty, null);
		}
	}
}
