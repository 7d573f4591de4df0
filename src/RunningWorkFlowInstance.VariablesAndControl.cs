using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using BelveNex.Utilities.v11;
using BelveNex.Constructs.v11;

namespace BelveNex.BPAServer.Execution
{
	public partial class RunningWorkFlowInstance
	{
		#region Local Methods
		/// <summary>
		/// Only an embedded (child) run has parameters here. It takes on the parent's triggering
		/// agent and copies the parent's shared variable values into this run.
		/// </summary>
		private void ApplyParentSharedVariableValues()
		{
			if (m_EmbeddedWorkflowParameters != null)
			{
				m_TriggeringAgentID = m_EmbeddedWorkflowParameters.ParentTriggeringAgentID;

				if (m_EmbeddedWorkflowParameters.ParentVariableData != null)
				{
					lock (m_WorkFlow.Variables)
					{
						m_VariableEngineManager.ApplyParentSharedVariableValues(m_ID, m_EmbeddedWorkflowParameters.ParentVariableData.Base64Serialization, m_WorkFlow.Variables);
					}
				}
			}
		}

		/// <summary>
		/// Writes this run's shared variable values back into the parent's serialization, so the
		/// parent receives them with the end result.
		/// </summary>
		private void ApplyChildSharedVariableValues()
		{
			if (m_EmbeddedWorkflowParameters != null)
			{
				if (m_EmbeddedWorkflowParameters.ParentVariableData != null)
				{
					lock (m_WorkFlow.Variables)
					{
						string Base64Serialization = m_VariableEngineManager.ApplyChildSharedVariableValues(m_ID, m_EmbeddedWorkflowParameters.ParentVariableData.Base64Serialization, m_WorkFlow.Variables);
						m_EmbeddedWorkflowParameters.ParentVariableData.Base64Serialization = Base64Serialization;
					}
				}
			}
		}

		/// <summary>
		/// Adds the two server property variables to the workflow's variable list, then builds the
		/// engine variables from that list into m_VariableData. It holds m_WorkFlow.Variables and
		/// then m_VariableData, in that order. The server variables are skipped when no server
		/// properties handler is attached or no server properties are returned.
		/// </summary>
		private void CreateVariablesInEngine()
		{
			lock (m_WorkFlow.Variables)
			{
				ServerPropertiesConstruct SPC = null;
				if (OnGetServerPropertiesConstruct != null) SPC = this.OnGetServerPropertiesConstruct();

				if (SPC != null)
				{
					VariableConstruct Variable = null;

					Variable = new VariableConstruct();
					Variable.DataType = GlobalDataType.StringType;
					Variable.ParentID = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
					Variable.Name = "BPAServer_MachineName";
					Variable.InitalValue = System.Environment.MachineName;
					m_WorkFlow.Variables.Add(Variable);

					Variable = new VariableConstruct();
					Variable.DataType = GlobalDataType.StringType;
					Variable.ParentID = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
					Variable.Name = "BPAServer_ID";
					Variable.InitalValue = SPC.ServerID;
					m_WorkFlow.Variables.Add(Variable);
				}

				lock (m_VariableData)
				{
					m_VariableEngineManager.CreateVariablesInEngine(m_ID, m_WorkFlow.Variables, m_VariableData);
				}
			}
		}

		private void CreateServerConstants()
		{
			if (OnGetServerPropertiesConstruct != null)
			{
				ServerPropertiesConstruct ServerPropertiesConstruct = OnGetServerPropertiesConstruct();

				if (ServerPropertiesConstruct != null)
				{
					m_Constants = new ArrayList(ServerPropertiesConstruct.Constants);
					m_VariableEngineManager.CreateServerConstants(m_ID, m_Constants);
				}
			}
		}

		private void SetTriggerParameters()
		{
			if (m_TriggerParameters != null)
			{
				lock (m_TriggerParameters)
				{
					m_VariableEngineManager.UpdateParameters(m_ID, m_TriggerParameters);
				}
			}
		}

		private void SetConditionParameters()
		{
			if (m_ConditionParameters != null)
			{
				lock (m_ConditionParameters)
				{
					m_VariableEngineManager.SetConditionParameters(m_ID, m_ConditionParameters);
				}
			}
		}

		/// <summary>
		/// Loading a serialization replaces the engine state, so the server constants are
		/// re-created right after. m_Constants is whatever CreateServerConstants last stored, and
		/// it can be null after PrepWorkflowForRetry.
		/// </summary>
		private void SetBase64Serialization(string Base64Serialization)
		{
			m_VariableEngineManager.SetBase64Serialization(m_ID, Base64Serialization);
			m_VariableEngineManager.CreateServerConstants(m_ID, m_Constants);
		}

		/// <summary>
		/// Replaces the trigger parameters with copies whose keys carry the "AMTrigger." prefix.
		/// "AMTrigger.Result" is set to "1" unless the input already has a "Result" key; in that
		/// case Add throws and the existing value stays. With null input the list is left empty.
		/// </summary>
		public void AddTriggerParametersToInstance(Dictionary<string, string> TriggerParametersToAdd)
		{
			m_TriggerParameters.Clear();

			if (TriggerParametersToAdd != null)
			{
				foreach (KeyValuePair<string, string> KVP in TriggerParametersToAdd)
				{
					string fixedKey = "AMTrigger." + KVP.Key;
					m_TriggerParameters.Add(fixedKey, KVP.Value);
				}

				try
				{
					m_TriggerParameters.Add("AMTrigger.Result", "1");
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Keys are mapped to condition names and given the "AMCondition." prefix. When two keys
		/// map to the same name, the first one wins. The serialized state is refreshed afterwards
		/// so condition evaluation sees the new values.
		/// </summary>
		private void AddConditionParametersToInstance(Dictionary<string, string> ConditionParametersToAdd)
		{
			m_ConditionParameters.Clear();

			if (ConditionParametersToAdd != null)
			{
				// copy over the matching entries returned in the condition parameters.
				foreach (KeyValuePair<string, string> KVP in ConditionParametersToAdd)
				{
					string fixedKey = VariableEngineManager.MapTriggerParamToConditionParam(KVP.Key);
					string key = "AMCondition." + fixedKey;
					if (m_ConditionParameters.ContainsKey(key) == false)
						m_ConditionParameters.Add(key, KVP.Value);
				}

				// update the condition parameters in the engine.
				SetConditionParameters();

				// update the state info as well since the conditions require the AML variables to be evaluated.
				lock (m_VariableData)
				{
					m_VariableData.Base64Serialization = m_VariableEngineManager.GetBase64Serialization(m_ID);
				}
			}
		}

		/// <summary>
		/// Merges an agent's result with the state that existed before the agent ran. It reads
		/// three snapshots of name/value pairs in a fixed order: the engine's current values, then
		/// the values from OriginalSerialization, then the values from NewSerialization. The engine
		/// ends holding the NewSerialization state, updated by UpdateNameValuePairs. Any exception
		/// is reported, and can leave the engine in whichever of those states was last loaded.
		/// </summary>
		private void UpdateModifiedSharedVariables(string OriginalSerialization, string NewSerialization)
		{
			lock (m_VariableData)
			{
				try
				{
					// get the initial name/value pairs.
					Dictionary<string, string> InitialNameValuePairs = m_VariableEngineManager.GetNameValuePairs(m_ID);

					// restore the workflow to the initial state.
					SetBase64Serialization(OriginalSerialization);

					// get the agent resulting name/value pairs.
					Dictionary<string, string> AgentModifiedNameValuePairs = m_VariableEngineManager.GetNameValuePairs(m_ID);

					// restore to the modified list from the agent.
					SetBase64Serialization(NewSerialization);

					// update the name/value pairs with the modified shared variables.
					Dictionary<string, string> UpdatedNameValuePairs = m_VariableEngineManager.GetNameValuePairs(m_ID);

					// When the final snapshot is empty, nothing is written back and the engine
					// keeps the NewSerialization state.
					if (UpdatedNameValuePairs.Count > 0)
					{
						foreach (string ParameterKey in AgentModifiedNameValuePairs.Keys)
						{
							string OriginalValue = AgentModifiedNameValuePairs[ParameterKey];
							string InitialValue = null;

							if (InitialNameValuePairs.ContainsKey(ParameterKey)) InitialValue = InitialNameValuePairs[ParameterKey];

							string UpdatedValue = null;

							if (UpdatedNameValuePairs.ContainsKey(ParameterKey)) UpdatedValue = UpdatedNameValuePairs[ParameterKey];

							// A key missing from the final state is added back: with the initial
							// value if there was one, otherwise with the OriginalSerialization
							// value.
							if (UpdatedValue == null)
							{
								if (InitialValue == null)
								{
									// we are adding it in for the first time.
									UpdatedNameValuePairs.Add(ParameterKey, OriginalValue);
								}
								else
								{
									// we are adding it in for the first time.
									UpdatedNameValuePairs.Add(ParameterKey, InitialValue);
								}
							}
							else
							{
								if (InitialValue == null)
								{
									// there was an error because it should have been null.
								}
								else
								{
									// When the final value equals the OriginalSerialization value,
									// nothing was changed for this key, so the initial value is
									// put back. Dictionary.Add would throw on an existing key, so
									// Remove must come first.
									if (UpdatedValue == OriginalValue)
									{
										// we change it back since nothing changed.
										UpdatedNameValuePairs.Remove(ParameterKey);
										UpdatedNameValuePairs.Add(ParameterKey, InitialValue);
									}
									else
									{
										// it has been modified, so no changes.
									}
								}
							}
						}

						m_VariableEngineManager.UpdateNameValuePairs(m_ID, UpdatedNameValuePairs);
					}
				}
				catch (Exception e)
				{
					ExceptionManager.HandleServerException("Belvenex Execution Server 2022", e);
				}
			}
		}


		public void UpdateTaskParameters(TaskConstruct Task, AgentConstruct Agent, int Result)
		{
			Dictionary<string, string> TaskParameters = new Dictionary<string, string>();

			TaskParameters.Add("AMTask.ID", Task.ID);
			TaskParameters.Add("AMTask.Name", Task.Name);
			TaskParameters.Add("AMTask.AML", Task.AML);
			TaskParameters.Add("AMTask.AgentID", Agent.ID);
			TaskParameters.Add("AMTask.AgentName", Agent.Name);
			TaskParameters.Add("AMTask.Result", Result.ToString());
			TaskParameters.Add("AMTask.Path", Task.Path);

			m_VariableEngineManager.UpdateParameters(m_ID, TaskParameters);

			// update the state info as well since the conditions require the AML variables to be evaluated.
			lock (m_VariableData)
			{
				m_VariableData.Base64Serialization = m_VariableEngineManager.GetBase64Serialization(m_ID);
			}
		}


		public void UpdateProcessParameters(ProcessConstruct Process, AgentConstruct Agent, int Result, string Output)
		{
			Dictionary<string, string> ProcessParameters = new Dictionary<string, string>();

			ProcessParameters.Add("AMProcess.ID", Process.ID);
			ProcessParameters.Add("AMProcess.Name", Process.Name);
			ProcessParameters.Add("AMProcess.CommandLine", Process.CommandLine);
			ProcessParameters.Add("AMProcess.Output", Output);
			ProcessParameters.Add("AMProcess.AgentID", Agent.ID);
			ProcessParameters.Add("AMProcess.AgentName", Agent.Name);
			ProcessParameters.Add("AMProcess.Result", Result.ToString());
			ProcessParameters.Add("AMProcess.Path", Process.Path);

			m_VariableEngineManager.UpdateParameters(m_ID, ProcessParameters);

			// update the state info as well since the conditions require the AML variables to be evaluated.
			lock (m_VariableData)
			{
				m_VariableData.Base64Serialization = m_VariableEngineManager.GetBase64Serialization(m_ID);
			}
		}


		/// <summary>
		/// A workflow with this ParentID gets empty AMWorkflow values instead of its own.
		/// </summary>
		public void UpdateWorkflowParameters(WorkFlowConstruct Workflow, int Result)
		{
			Dictionary<string, string> WorkflowParameters = new Dictionary<string, string>();

			if (Workflow.ParentID == "{7A6D4D66-90FF-404D-807B-97C403F6198A}")
			{
				WorkflowParameters.Add("AMWorkflow.ID", string.Empty);
				WorkflowParameters.Add("AMWorkflow.Name", string.Empty);
				WorkflowParameters.Add("AMWorkflow.Result", string.Empty);
				WorkflowParameters.Add("AMWorkflow.Path", string.Empty);
			}
			else
			{
				WorkflowParameters.Add("AMWorkflow.ID", Workflow.ID);
				WorkflowParameters.Add("AMWorkflow.Name", Workflow.Name);
				WorkflowParameters.Add("AMWorkflow.Result", Result.ToString());
				WorkflowParameters.Add("AMWorkflow.Path", Workflow.Path);
			}
			

			m_VariableEngineManager.UpdateParameters(m_ID, WorkflowParameters);

			// update the state info as well since the conditions require the AML variables to be evaluated.
			lock (m_VariableData)
			{
				m_VariableData.Base64Serialization = m_VariableEngineManager.GetBase64Serialization(m_ID);
			}
		}


		public void UpdateCurrentTaskParameters(TaskConstruct Task, AgentConstruct Agent, int Result)
		{
			Dictionary<string, string> TaskParameters = new Dictionary<string, string>();

			TaskParameters.Add("AMCurrentTask.ID", Task.ID);
			TaskParameters.Add("AMCurrentTask.TransactionID", this.TransactionID);
			TaskParameters.Add("AMCurrentTask.Name", Task.Name);
			TaskParameters.Add("AMCurrentTask.AML", Task.AML);
			TaskParameters.Add("AMCurrentTask.AgentID", Agent.ID);
			TaskParameters.Add("AMCurrentTask.AgentName", Agent.Name);
			TaskParameters.Add("AMCurrentTask.Result", Result.ToString());
			TaskParameters.Add("AMCurrentTask.Path", Task.Path);
			// The start time and date are local time, formatted as, for example, "14:05:09" and
			// "2024-03-01".
			TaskParameters.Add("AMCurrentTask.StartTime", DateTime.UtcNow.ToLocalTime().ToString("HH:mm:ss"));
			TaskParameters.Add("AMCurrentTask.StartDate", DateTime.UtcNow.ToLocalTime().ToString("yyyy-MM-dd"));

			m_VariableEngineManager.UpdateParameters(m_ID, TaskParameters);

			// update the state info as well since the conditions require the AML variables to be evaluated.
			lock (m_VariableData)
			{
				m_VariableData.Base64Serialization = m_VariableEngineManager.GetBase64Serialization(m_ID);
			}
		}


		public void UpdateCurrentProcessParameters(ProcessConstruct Process, AgentConstruct Agent, int Result, string Output)
		{
			Dictionary<string, string> ProcessParameters = new Dictionary<string, string>();

			ProcessParameters.Add("AMCurrentProcess.ID", Process.ID);
			ProcessParameters.Add("AMCurrentProcess.Name", Process.Name);
			ProcessParameters.Add("AMCurrentProcess.CommandLine", Process.CommandLine);
			ProcessParameters.Add("AMCurrentProcess.Output", Output);
			ProcessParameters.Add("AMCurrentProcess.AgentID", Agent.ID);
			ProcessParameters.Add("AMCurrentProcess.AgentName", Agent.Name);
			ProcessParameters.Add("AMCurrentProcess.Result", Result.ToString());
			ProcessParameters.Add("AMCurrentProcess.Path", Process.Path);

			m_VariableEngineManager.UpdateParameters(m_ID, ProcessParameters);

			// update the state info as well since the conditions require the AML variables to be evaluated.
			lock (m_VariableData)
			{
				m_VariableData.Base64Serialization = m_VariableEngineManager.GetBase64Serialization(m_ID);
			}
		}


		public void UpdateCurrentWorkflowParameters(WorkFlowConstruct Workflow, int Result)
		{
			Dictionary<string, string> WorkflowParameters = new Dictionary<string, string>();

			if (Workflow.ParentID == "{7A6D4D66-90FF-404D-807B-97C403F6198A}")
			{
				WorkflowParameters.Add("AMCurrentWorkflow.ID", string.Empty);
				WorkflowParameters.Add("AMCurrentWorkflow.InstanceID", string.Empty);
				WorkflowParameters.Add("AMCurrentWorkflow.Name", string.Empty);
				WorkflowParameters.Add("AMCurrentWorkflow.Result", string.Empty);
				WorkflowParameters.Add("AMCurrentWorkflow.Path", string.Empty);
				WorkflowParameters.Add("AMCurrentWorkflow.StartTime", string.Empty);
				WorkflowParameters.Add("AMCurrentWorkflow.StartDate", string.Empty);
			}
			else
			{
				WorkflowParameters.Add("AMCurrentWorkflow.ID", Workflow.ID);
				WorkflowParameters.Add("AMCurrentWorkflow.InstanceID", this.ID);
				WorkflowParameters.Add("AMCurrentWorkflow.Name", Workflow.Name);
				WorkflowParameters.Add("AMCurrentWorkflow.Result", Result.ToString());
				WorkflowParameters.Add("AMCurrentWorkflow.Path", Workflow.Path);
				WorkflowParameters.Add("AMCurrentWorkflow.StartTime", this.StartedAt.ToLocalTime().ToString("HH:mm:ss"));
				WorkflowParameters.Add("AMCurrentWorkflow.StartDate", this.StartedAt.ToLocalTime().ToString("yyyy-MM-dd"));
			}

			m_VariableEngineManager.UpdateParameters(m_ID, WorkflowParameters);

			// update the state info as well since the conditions require the AML variables to be evaluated.
			lock (m_VariableData)
			{
				m_VariableData.Base64Serialization = m_VariableEngineManager.GetBase64Serialization(m_ID);
			}
		}

		private void StopAllRunningWorkFlowItemInstances()
		{
			if (OnWorkflowItemInstanceStopped != null)
			{
				if (m_RunningWorkFlowItems != null)
				{
					lock (m_RunningWorkFlowItems)
					{
						foreach (RunningWorkFlowItemInstance item in m_RunningWorkFlowItems.Values)
							OnWorkflowItemInstanceStopped(this, item, item.AgentID);
					}
				}
			}
		}

		/// <summary>
		/// Works on a copy of the values, because RemoveRunningWorkflowItemInstance changes
		/// m_RunningWorkFlowItems during the loop. Every running item is marked Stopped, and
		/// m_BranchCount drops by one for each item.
		/// </summary>
		private void KillAllRunningWorkFlowItemInstances()
		{
			lock (m_RunningWorkFlowItems)
			{
				int numWorkflowItemInstances = m_RunningWorkFlowItems.Values.Count;

				RunningWorkFlowItemInstance[] wfItems = new RunningWorkFlowItemInstance[numWorkflowItemInstances];

				m_RunningWorkFlowItems.Values.CopyTo(wfItems, 0);

				for (int i = 0; i < numWorkflowItemInstances; i++)
				{
					RunningWorkFlowItemInstance item = wfItems[i];

					this.UpdateWorkFlowItemInstanceStatusByResult(item.ID, AutomationObjectRunResultType.Stopped, string.Empty);

					// decrement the branch counter.
					m_BranchCount--;
					this.RemoveRunningWorkflowItemInstance(item.ID);
				}
			}
		}

		/// <summary>
		/// Notifies the stopped item's agent. If the item is halted, it is rebuilt as a running
		/// instance under the same ID and completed with a Stopped result, so the normal completion
		/// path handles it. Nothing happens when no OnWorkflowItemInstanceStopped handler is
		/// attached.
		/// </summary>
		public void StopRunningWorkFlowItemInstance(string WorkflowItemInstanceID)
		{
			if (OnWorkflowItemInstanceStopped != null)
			{
				// stop any running workflow items.
				RunningWorkFlowItemInstance item = GetRunningWorkflowItemInstance(WorkflowItemInstanceID);
				if (item != null) OnWorkflowItemInstanceStopped(this, item, item.AgentID);

				if (m_HaltedWorkflowItems.ContainsKey(WorkflowItemInstanceID))
				{
					// remove from halted items list.
					List<object> HaltedWorkflowItem = null;

					lock (m_HaltedWorkflowItems)
					{
						// A resume, step or stop of the same item may have taken it since the check.
						if (!m_HaltedWorkflowItems.TryGetValue(WorkflowItemInstanceID, out HaltedWorkflowItem))
							return;
						m_HaltedWorkflowItems.Remove(WorkflowItemInstanceID);
					}

					// Halted entries are lists in a fixed layout: [0] the WorkFlowItemConstruct,
					// [1] the last inline-condition agent ID, [2] the previous execution agent ID,
					// [3] the source workflow item instance ID.
					WorkFlowItemConstruct WorkflowItem = (WorkFlowItemConstruct)HaltedWorkflowItem[0];
					string LastInlineConditionAgentID = (string)HaltedWorkflowItem[1];
					string PreviousExecutionAgentID = (string)HaltedWorkflowItem[2];
					string SourceWorkflowItemInstanceID = (string)HaltedWorkflowItem[3];

					RunningWorkFlowItemInstance RunningItemInstance = CreateRunningWorkflowItemInstance(WorkflowItem, WorkflowItem.AgentID, LastInlineConditionAgentID, PreviousExecutionAgentID);
					RunningItemInstance.ID = WorkflowItemInstanceID;
					RunningItemInstance.OnWorkflowItemInstanceStatusChanged += new RunningWorkFlowItemInstance.OnWorkflowItemInstanceStatusChangedEvent(RunningItemInstance_OnInstanceStatusChanged);

					// Craft the result object before adding in the item so multiple agent responses to
					// the same command will not invoke more than once.
					AutomationObjectRunResult RunResult = new AutomationObjectRunResult(RunningItemInstance.ID, AutomationObjectRunResultType.Stopped, string.Empty, null);

					// now add it to the running list of workflow items.
					AddRunningWorkflowItemInstance(RunningItemInstance.ID, RunningItemInstance);

					// process the completion.
					RunResult.Result = AutomationObjectRunResultType.Stopped;
					ProcessWorkflowItemInstanceCompletion(RunningItemInstance.ID, RunResult);
				}
			}
		}

		/// <summary>
		/// Marks the run as Paused before notifying, then pauses every running item under the lock.
		/// Items are only paused when a pause handler is attached.
		/// </summary>
		public void PauseWorkFlowInstance()
		{
			this.m_Status = WorkFlowItemExecutionStatus.Paused;

			if (OnWorkflowInstancePaused != null)
				OnWorkflowInstancePaused(this, this.WorkFlow.ID, this.WorkFlow.Name);

			if (OnWorkflowItemInstancePaused != null)
			{
				lock (m_RunningWorkFlowItems)
				{
					foreach (string WorkflowItemID in m_RunningWorkFlowItems.Keys)
					{
						RunningWorkFlowItemInstance item = m_RunningWorkFlowItems[WorkflowItemID];
						PauseWorkFlowItemInstance(item);
					}
				}
			}
		}

		public void PauseWorkFlowItemInstance(string WorkflowItemInstanceID)
		{
			lock (m_RunningWorkFlowItems)
			{
				foreach (string WorkflowItemID in m_RunningWorkFlowItems.Keys)
				{
					RunningWorkFlowItemInstance item = m_RunningWorkFlowItems[WorkflowItemID];
					if (item.ID == WorkflowItemInstanceID)
					{
						PauseWorkFlowItemInstance(item);
					}
				}
			}
		}

		/// <summary>
		/// Records the instance under its ID in the paused list and notifies its agent when a
		/// pause handler is attached. Dictionary.Add throws if the same instance is paused twice
		/// without being resumed in between.
		/// </summary>
		private void PauseWorkFlowItemInstance(RunningWorkFlowItemInstance ItemInstance)
		{
			// Move to paused list.
			List<object> Item = new List<object>();

			Item.Add(ItemInstance.ID);
			Item.Add(ItemInstance);

			lock (m_PausedWorkflowItems)
			{
				m_PausedWorkflowItems.Add(ItemInstance.ID, Item);
			}

			if (OnWorkflowItemInstancePaused != null)
				OnWorkflowItemInstancePaused(this, ItemInstance, ItemInstance.AgentID);
		}

		public void ResumeWorkFlowInstance()
		{
			this.m_Status = WorkFlowItemExecutionStatus.Running;


			if (OnWorkflowInstanceResumed != null)
				OnWorkflowInstanceResumed(this, this.WorkFlow.ID, this.WorkFlow.Name);

			// The keys are copied inside the lock and resumed outside it, because
			// ResumeWorkFlowItemInstance removes entries from these same dictionaries.
			string[] workflowItemInstanceIDs = null;

			// resume any halted workflow items first.
			lock (m_HaltedWorkflowItems)
			{
				workflowItemInstanceIDs = new string[m_HaltedWorkflowItems.Keys.Count];
				m_HaltedWorkflowItems.Keys.CopyTo(workflowItemInstanceIDs, 0);
			}

			for (int i = 0; i < workflowItemInstanceIDs.Length; i++)
			{
				string workflowItemInstanceID = workflowItemInstanceIDs[i];
				ResumeWorkFlowItemInstance(workflowItemInstanceID);
			}


			// next resume any paused workflow item instances (which will only be ones in an ask question state).
			lock (m_PausedWorkflowItems)
			{
				workflowItemInstanceIDs = new string[m_PausedWorkflowItems.Keys.Count];
				m_PausedWorkflowItems.Keys.CopyTo(workflowItemInstanceIDs, 0);
			}

			for (int i = 0; i < workflowItemInstanceIDs.Length; i++)
			{
				string workflowItemInstanceID = workflowItemInstanceIDs[i];
				ResumeWorkFlowItemInstance(workflowItemInstanceID);
			}
		}

		/// <summary>
		/// Halted items are checked first. They are re-created, completed as Continued and then
		/// started again, which lowers m_BranchCount by one. Paused items only raise the resumed
		/// notification. An ID that is in neither list does nothing.
		/// </summary>
		public void ResumeWorkFlowItemInstance(string WorkflowItemInstanceID)
		{
			// check for halted workflow items first.
			if (m_HaltedWorkflowItems.ContainsKey(WorkflowItemInstanceID))
			{
				// remove from halted items list.
				List<object> HaltedWorkflowItem = null;

				lock (m_HaltedWorkflowItems)
				{
					// A resume, step or stop of the same item may have taken it since the check.
					if (!m_HaltedWorkflowItems.TryGetValue(WorkflowItemInstanceID, out HaltedWorkflowItem))
						return;

					// decrement the branch counter.
					m_BranchCount--;

					m_HaltedWorkflowItems.Remove(WorkflowItemInstanceID);
				}

				WorkFlowItemConstruct item = (WorkFlowItemConstruct)HaltedWorkflowItem[0];
				string LastInlineConditionAgentID = (string)HaltedWorkflowItem[1];
				string PreviousExecutionAgentID = (string)HaltedWorkflowItem[2];
				string SourceWorkflowItemInstanceID = (string)HaltedWorkflowItem[3];

				RunningWorkFlowItemInstance RunningItemInstance = CreateRunningWorkflowItemInstance(item, item.AgentID, LastInlineConditionAgentID, PreviousExecutionAgentID);

				RunningItemInstance.ID = WorkflowItemInstanceID;
				RunningItemInstance.OnWorkflowItemInstanceStatusChanged += new RunningWorkFlowItemInstance.OnWorkflowItemInstanceStatusChangedEvent(RunningItemInstance_OnInstanceStatusChanged);

				// Craft the result object before adding in the item so multiple agent responses to
				// the same command will not invoke more than once.
				AutomationObjectRunResult RunResult = new AutomationObjectRunResult(RunningItemInstance.ID, AutomationObjectRunResultType.Stopped, string.Empty, null);

				// now add it to the running list of workflow items.
				AddRunningWorkflowItemInstance(RunningItemInstance.ID, RunningItemInstance);

				// Simulate a continue on condition being satisfied.
				RunResult.Result = AutomationObjectRunResultType.Continued;
				ProcessWorkflowItemInstanceCompletion(RunningItemInstance.ID, RunResult);

				// now restart the paused workflow item.
				StartWorkFlowItem(item, LastInlineConditionAgentID, PreviousExecutionAgentID, SourceWorkflowItemInstanceID, true, null, string.Empty);
			}

			// second check for paused workflow items.
			if (m_PausedWorkflowItems.ContainsKey(WorkflowItemInstanceID))
			{
				// remove from paused items list.
				List<object> PausedWorkflowItem = null;

				lock (m_PausedWorkflowItems)
				{
					// A concurrent resume of the same item may have taken it since the check.
					if (!m_PausedWorkflowItems.TryGetValue(WorkflowItemInstanceID, out PausedWorkflowItem))
						return;
					m_PausedWorkflowItems.Remove(WorkflowItemInstanceID);
				}

				// A paused entry is built by PauseWorkFlowItemInstance as [ID, instance]; the
				// notification uses item.AgentID.
				string ItemInstanceID = (string)PausedWorkflowItem[0];
				RunningWorkFlowItemInstance item = (RunningWorkFlowItemInstance)PausedWorkflowItem[1];

				if (OnWorkflowItemInstanceResumed != null)
					OnWorkflowItemInstanceResumed(this, item, item.AgentID);
			}
		}

		#region Workflow step process methods.
		/// <summary>
		/// The ID is recorded as stepped before the resume, so it is already in the list when the
		/// resumed item runs. Halted instances are keyed by instance ID, so each halted instance of
		/// the item is resumed.
		/// </summary>
		public void StepWorkFlowItem(string WorkflowItemID)
		{
			m_ListOfSteppedWorkflowItemIDs.Add(WorkflowItemID);

			List<string> HaltedInstanceIDs = new List<string>();
			lock (m_HaltedWorkflowItems)
				foreach (KeyValuePair<string, List<object>> Halted in m_HaltedWorkflowItems)
					if (((WorkFlowItemConstruct)Halted.Value[0]).ID == WorkflowItemID) HaltedInstanceIDs.Add(Halted.Key);
			foreach (string HaltedInstanceID in HaltedInstanceIDs)
				ResumeWorkFlowItemInstance(HaltedInstanceID);
		}
		#endregion

		private void EndWorkFlow(AutomationObjectRunResultType ResultValue)
		{
			EndWorkFlow(ResultValue, string.Empty);
		}

		/// <summary>
		/// The status changes to Ending and the end time is stamped before any timers are stopped.
		/// Child shared values are written back before RunResult is built, so the result carries
		/// the updated parent data.
		/// </summary>
		private void EndWorkFlow(AutomationObjectRunResultType ResultValue, string ResultText)
		{
			#region Workflow status changes to ending.
			ChangeStatus(WorkFlowItemExecutionStatus.Ending);
			#endregion

			#region Workflow instance end time.
			m_EndedAt = DateTime.UtcNow;
			#endregion

			#region Workflow instance timeout timer stop.
			StopWorkflowInstanceTimeoutTimer();
			#endregion

			#region Workflow item instance timeout timer stop.
			if (m_WorkflowItemTimeoutTimers != null)
			{
				lock (m_WorkflowItemTimeoutTimers)
				{
					// The keys are copied, because each stop removes its timer from the map.
					foreach (string WorkflowItemInstanceID in new List<string>(m_WorkflowItemTimeoutTimers.Keys))
						StopWorkflowItemInstanceTimeoutTimer(WorkflowItemInstanceID);
				}
			}
			#endregion

			#region Workflow instance ended notification
			if (OnWorkflowInstanceEnded != null)
			{
				this.ApplyChildSharedVariableValues();

				AutomationObjectRunResult RunResult = null;

				if (m_EmbeddedWorkflowParameters != null)
					RunResult = new AutomationObjectRunResult(this.ID, ResultValue, ResultText, m_EmbeddedWorkflowParameters.ParentVariableData);
				else
					RunResult = new AutomationObjectRunResult(this.ID, ResultValue, ResultText, null);

				if (OnWorkflowInstanceEnded != null)
					OnWorkflowInstanceEnded(this, WorkFlow.ID, WorkFlow.Name, RunResult);
			}
			#endregion
		}
		#endregion

		#region Workflow Item Instance related methods.
		public void WorkflowItemInstancePaused(string WorkflowItemInstanceID)
		{
		}
		#endregion

		#region Run Mode Options related methods.
		/// <summary>
		/// Resets the instance so the same workflow can run again under a new ID. The old ID's
		/// variable engine is uninitialized first, because that ID is lost once it is reassigned.
		/// </summary>
		public void PrepWorkflowForRetry()
		{
			this.m_VariableEngineManager.UninitializeVariableEngine(m_ID);

			// assign a new ID so this run is treated distinctly in the Job Activity.
			m_ID = InfoManager.NewGUID();

			// prep the workflow engine for a rerun.
			m_Status = WorkFlowItemExecutionStatus.Initializing;
			m_AbortCode = 0;
			m_Index = -1;

			// clear out any leftover variables.
			m_EndedAt = InfoManager.GetMinDateTime();

			m_RunningWorkFlowItems.Clear();

			m_SteppingBreakpoints.Clear();
			m_ListOfSteppedWorkflowItemIDs.Clear();

			m_HaltedWorkflowItems.Clear();
			m_PausedWorkflowItems.Clear();

			m_WaitLists.Clear();
			m_AgentDistributionGroupLists.Clear();

			// Intelligent Agent Selection.
			m_TimerToAgentMetricQueryIDs.Clear();
			m_AgentMetricQueryIDToResult.Clear();

			// Intelligent Agent Selection.
			m_TimerToAgentUtilizationQueryIDs.Clear();
			m_AgentUtilizationQueryIDToResult.Clear();

			// Resumption of failed workflows.
			m_ResumingFromFailure = false;

			m_TriggerParameters.Clear();
			m_ConditionParameters.Clear();

			// remove the server property variables added when the variables were created.
			for (int i = m_WorkFlow.Variables.Count - 1; i > -1; i--)
			{
				VariableConstruct variable = (VariableConstruct)m_WorkFlow.Variables[i];

				if (variable.Name == "BPAServer_MachineName" || variable.Name == "BPAServer_ID")
				{
					m_WorkFlow.Variables.RemoveAt(i);
				}
			}

			m_VariableData = new VariableListDataConstruct();
			m_Constants = null;

			m_BranchCount = 0;
			m_WorkflowFailed = false;

			// Maximum time allowed for automation to complete.
			m_TimeoutTimer = null;

			if (m_WorkflowItemTimeoutTimers != null)
				m_WorkflowItemTimeoutTimers.Clear();

			this.Report.Clear();
		}
		#endregion

		#region Breakpoint related methods.
		/// <summary>
		/// Breakpoints are keyed by this instance's workflow ID; the WorkflowInstanceID parameter
		/// is not used. Each workflow item can have at most one breakpoint, and a repeated add
		/// keeps the existing breakpoint type.
		/// </summary>
		public void AddWorkflowBreakpoint(string WorkflowInstanceID, string WorkflowItemID, BreakpointType Type)
		{
			lock (m_Breakpoints)
			{
				List<WorkflowBreakpoint> breakpoints = null;

				if (!m_Breakpoints.ContainsKey(m_WorkFlow.ID))
				{
					breakpoints = new List<WorkflowBreakpoint>();
					m_Breakpoints.Add(m_WorkFlow.ID, breakpoints);
				}

				breakpoints = m_Breakpoints[m_WorkFlow.ID];

				lock (breakpoints)
				{
					bool foundIt = false;

					foreach (WorkflowBreakpoint breakpoint in breakpoints)
					{
						if (breakpoint.WorkflowItemID == WorkflowItemID)
						{
							foundIt = true;
							break;
						}
					}

					if (!foundIt)
					{
						WorkflowBreakpoint newBreakpoint = new WorkflowBreakpoint();
						newBreakpoint.BreakpointType = Type;
						newBreakpoint.WorkflowID = m_WorkFlow.ID;
						newBreakpoint.WorkflowItemID = WorkflowItemID;
						breakpoints.Add(newBreakpoint);
					}
				}
			}
		}

		public void RemoveWorkflowBreakpoint(string WorkflowInstanceID, string WorkflowItemID)
		{
			lock (m_Breakpoints)
			{
				List<WorkflowBreakpoint> breakpoints = null;

				if (m_Breakpoints.ContainsKey(m_WorkFlow.ID))
				{
					breakpoints = m_Breakpoints[m_WorkFlow.ID];

					lock (breakpoints)
					{
						WorkflowBreakpoint removeBreakpoint = null;

						foreach (WorkflowBreakpoint breakpoint in breakpoints)
						{
							if (breakpoint.WorkflowItemID == WorkflowItemID)
							{
								removeBreakpoint = breakpoint;
								break;
							}
						}

						if (removeBreakpoint != null)
							breakpoints.Remove(removeBreakpoint);
					}
				}
			}
		}
		#endregion

		#region Workflow Item Instance Timeout.
		/// <summary>
		/// Arms a one-shot timer for a workflow item instance. The period is Timeout.Infinite, so
		/// HandleWorkflowItemTimeout fires once and receives the instance ID as the only element of
		/// the state array. Any earlier timer for the same instance ID is stopped, disposed and
		/// replaced, so re-arming never leaves two timers racing for one item.
		/// </summary>
		private void StartWorkflowItemInstanceTimeoutTimer(string WorkflowItemInstanceID, int TimeoutValue, TimeMeasure TimeoutUnit)
		{
			object[] objs = new object[1];
			objs[0] = WorkflowItemInstanceID;

			long timeoutInterval = 0;

			// The interval is computed in long milliseconds, so 25 days or more do not overflow.
			// For example, 2 hours gives 2 * 60 * 60 * 1000 = 7,200,000. A unit not listed here
			// leaves the interval at 0, so the timer fires immediately.
			switch (TimeoutUnit)
			{
				case TimeMeasure.Days:
					timeoutInterval = TimeoutValue * 24L * 60 * 60 * 1000;
					break;
				case TimeMeasure.Hours:
					timeoutInterval = TimeoutValue * 60L * 60 * 1000;
					break;
				case TimeMeasure.Minutes:
					timeoutInterval = TimeoutValue * 60L * 1000;
					break;
				case TimeMeasure.Seconds:
					timeoutInterval = TimeoutValue * 1000L;
					break;
			}

			// The timer is created before the dictionary lock is taken, so it is already counting
			// down while the old timer for the same ID is being replaced.
			System.Threading.Timer timer = new System.Threading.Timer(new System.Threading.TimerCallback(HandleWorkflowItemTimeout), objs, timeoutInterval, Timeout.Infinite);

			if (m_WorkflowItemTimeoutTimers == null)
				m_WorkflowItemTimeoutTimers = new Dictionary<string, System.Threading.Timer>();

			lock (m_WorkflowItemTimeoutTimers)
			{
				if (m_WorkflowItemTimeoutTimers.ContainsKey(WorkflowItemInstanceID))
				{
					System.Threading.Timer existingTimer = m_WorkflowItemTimeoutTimers[WorkflowItemInstanceID];

					// Changing the old timer to Infinite before disposing it keeps a pending
					// callback from being scheduled again for the replaced timer.
					existingTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
					existingTimer.Dispose();

					m_WorkflowItemTimeoutTimers.Remove(WorkflowItemInstanceID);
				}

				m_WorkflowItemTimeoutTimers.Add(WorkflowItemInstanceID, timer);
			}
		}
		#endregion
	}
}
