/*
 * Runs startup-style maintenance over the constructs held by m_DataManager: some methods only
 * report, others repair. The reporting methods build a folder-ID map, walk every construct of a
 * kind, and write one Warning entry to the event log under m_EventLogSourceName, but only when
 * something was found. The repairing methods re-save users, delete workflows, or append shut-down
 * events, acting as the user ID that PurgeMetaWorkflows gives its "Server" user.
 * CloseHangingInstances collapses execution events into one summary per instance before deciding
 * what to write. SetSystemTriggersForWorkFlow re-registers a workflow's schedule triggers in the
 * shared ScheduleTriggers.theScheduleInstanceChain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BelveNex.Constructs.v11;
using BelveNex.Communications.Server;
using BelveNex.Licensing;
using BelveNex.Triggers;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime;
using BelveNex.Utilities.v11;
using BelveNex.VariableEngine;

namespace BelveNex.BPAServer.Execution
{
	public partial class ExecutionServer : ServerBase, IBPAExecutionServer,IExecutionServer
	{
		#region Server Functions

		/// <summary>
		/// Reports constructs whose parent chain fails ValidateRootFolder, grouped by kind, as one
		/// event-log warning. Nothing is changed in the store. Each kind gets a section of the
		/// report only if at least one of its items was flagged.
		/// </summary>
		private void DetectMisplacedObjects()
		{
			Stopwatch sw = new Stopwatch();
			sw.Start();
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Items have been detected that are in areas of the system they shouldn't be (e.i, a workflow under a task folder).");
			sb.AppendLine("This can lead to system instability, as well as confusion to users.");
			sb.AppendLine("Please contact support.belvenex@brarera.com with this issue.");
			sb.AppendLine();
			sb.AppendLine();

			// Maps folder ID to folder so that ValidateRootFolder and BuildFolderPath can resolve
			// parents without more lookups. Dictionary.Add throws on a duplicate key, so two
			// folders sharing an ID would abort the scan.
			Dictionary<string, AutomationConstruct> FolderIdToFolder = new Dictionary<string, AutomationConstruct>();

			ConstructCollection folders = m_DataManager.GetAllConstructs(ConstructType.ConstructFolder);

			for ( int i=0; i<folders.Count; i++ )
			{
				FolderConstruct fc = (FolderConstruct)folders[i];
				FolderIdToFolder.Add( fc.ID, fc );
			}

			// These three lists are kept index-aligned: entry i of each describes the same kind
			// (items, type key, section title). Any kind added later must be added to all three in
			// the same order.
			List<ConstructCollection> ConstructsToCheck = new List<ConstructCollection>();
			List<string> ConstructsToCheckTypeKeys = new List<string>();
			List<string> ConstructsToCheckTypeTitles = new List<string>();

			ConstructsToCheck.Add( m_DataManager.GetAllConstructInfos( ConstructType.ConstructWorkFlow ) );
			ConstructsToCheckTypeKeys.Add( "{589D12C2-1282-4466-B7E3-FE547509AF31}" );
			ConstructsToCheckTypeTitles.Add( "Workflows:" );

			ConstructsToCheck.Add( m_DataManager.GetAllConstructInfos( ConstructType.ConstructTask ) );
			ConstructsToCheckTypeKeys.Add( "{E893A7FD-2758-4315-9181-93F8728332E5}" );
			ConstructsToCheckTypeTitles.Add( "Tasks:" );

			ConstructsToCheck.Add( m_DataManager.GetAllConstructInfos( ConstructType.ConstructTrigger ) );
			ConstructsToCheckTypeKeys.Add( "{5B00CA35-3EFB-41ea-95C0-D8B50B9BFA9F}" );
			ConstructsToCheckTypeTitles.Add( "Conditions:" );

			ConstructsToCheck.Add( m_DataManager.GetAllConstructInfos( ConstructType.ConstructCompositeTrigger ) );
			ConstructsToCheckTypeKeys.Add( "{8E19BEB0-9625-4810-AF6E-5EAD7069E83C}" );
			ConstructsToCheckTypeTitles.Add( "Processes:" );

			// Agents come back as full constructs, not info constructs, so they are split here by
			// AgentType. Agents that are neither TaskAgent nor CompositeAgent go into neither list
			// and are never checked.
			ConstructCollection ccAgents = m_DataManager.GetAllConstructs( ConstructType.ConstructAgent );
			ConstructCollection TaskAgents = new ConstructCollection();
			ConstructCollection ProcessAgents = new ConstructCollection();

			for ( int i=0; i<ccAgents.Count; i++ )
			{
				AgentConstruct ac = (AgentConstruct)ccAgents[i];
				// Wrapping each agent in an info construct lets the check loop below cast every
				// collection's items to AutomationObjectInfoConstruct in the same way.
				AutomationObjectInfoConstruct aoic = new AutomationObjectInfoConstruct(ac);
				if ( ac.AgentType == AgentType.TaskAgent )
					TaskAgents.Add( aoic );
				else if ( ac.AgentType == AgentType.CompositeAgent )
					ProcessAgents.Add( aoic );
			}

			ConstructsToCheck.Add( TaskAgents );
			ConstructsToCheckTypeKeys.Add( "{A5B6AF52-5DAC-45a0-8B26-602E3E3BBC59}" );
			ConstructsToCheckTypeTitles.Add( "Task Agents:" );

			ConstructsToCheck.Add( ProcessAgents );
			ConstructsToCheckTypeKeys.Add( "{84334DCF-3643-4988-83CA-79019097AA7D}" );
			ConstructsToCheckTypeTitles.Add( "Process Agents:" );

			ConstructsToCheck.Add( m_DataManager.GetAllConstructInfos( ConstructType.ConstructAgentGroup ) );
			ConstructsToCheckTypeKeys.Add( "{65B26C46-C286-45d8-88AE-2E16774F0DAB}" );
			ConstructsToCheckTypeTitles.Add( "Agent Groups:" );

			ConstructsToCheck.Add( m_DataManager.GetAllConstructInfos( ConstructType.ConstructUser ) );
			ConstructsToCheckTypeKeys.Add( "{CF0A8EFD-08A7-47b1-9A2A-335B743D284A}" );
			ConstructsToCheckTypeTitles.Add( "Users:" );

			ConstructsToCheck.Add( m_DataManager.GetAllConstructInfos( ConstructType.ConstructUserGroup ) );
			ConstructsToCheckTypeKeys.Add( "{E6B6C664-3B87-43a1-AD19-4B60191B8F3C}" );
			ConstructsToCheckTypeTitles.Add( "User Groups:" );

			bool ItemsFound = false;

			// Walks each kind in turn, writing its flagged items into a per-kind buffer (sb2) that
			// is merged into the report only when TypeItemsFound is set. This keeps empty sections
			// out of the log.
			for ( int i=0; i<ConstructsToCheck.Count; i++ )
			{
				bool TypeItemsFound = false;
				ConstructCollection ccOfConstructWeAreChecking = ConstructsToCheck[i];
				string constructTypeToCheck = ConstructsToCheckTypeKeys[i];
				StringBuilder sb2 = new StringBuilder();
				sb2.AppendLine("*****************************************************************************");
				sb2.AppendLine();
				sb2.AppendLine(ConstructsToCheckTypeTitles[i]);
				sb2.AppendLine();

				for ( int j=0; j<ccOfConstructWeAreChecking.Count; j++ )
				{
                    AutomationObjectInfoConstruct aoic = (AutomationObjectInfoConstruct)ccOfConstructWeAreChecking[j];
					// Workflows under this fixed parent ID are the same ones PurgeMetaWorkflows
					// deletes. They are skipped here so that they are not reported.
					if ( aoic.Type == ConstructType.ConstructWorkFlow && aoic.ParentID == "{7A6D4D66-90FF-404D-807B-97C403F6198A}" )
					{
						//  Don't track these objects because they will look like they aren't in the proper folder, but they are
					}
					else
					{
						// ValidateRootFolder receives the parent ID, the item's type and the
						// folder map. A false result marks the item as misplaced.
						if ( !ValidateRootFolder( aoic.ParentID, aoic.Type, FolderIdToFolder ) )
						{
							TypeItemsFound = true;

							// The path is built from the same folder map, so the report shows
							// where the item sits now.
							string path = m_DataManager.BuildFolderPath( aoic, FolderIdToFolder );
							sb2.AppendFormat( "\tName: {0}\n", aoic.Name );
							sb2.AppendFormat( "\tPath: {0}\n", path );
							sb2.AppendFormat( "\tID: {0}\n", aoic.ID );
							sb2.AppendLine();
						}
					}
				}

				if ( TypeItemsFound )
				{
					ItemsFound = true;
					sb.Append( sb2 );
				}
			}

			sw.Stop();
			sb.AppendLine("*****************************************************************************");

			// No log entry is written when nothing was flagged. The header text in sb alone is
			// never logged.
			if ( ItemsFound )
				BelveNex.Utilities.v11.StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sb.ToString(), EventLogEntryType.Warning);
		}

		/// <summary>
		/// Reports every workflow that has at least one link with an empty SourceID or
		/// DestinationID, as a single event-log warning. Nothing is repaired.
		/// </summary>
		private void DetectUnconnectedLinks()
		{
			Stopwatch sw = new Stopwatch();
			sw.Start();
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Workflows with unconnected links have been detected. Please verify that this is intentional.");
			sb.AppendLine();

			Dictionary<string, AutomationConstruct> FolderIdToFolder = new Dictionary<string, AutomationConstruct>();

			// Same folder-ID map as in DetectMisplacedObjects, used here only to print each
			// flagged workflow's path.
			ConstructCollection folders = m_DataManager.GetAllConstructs(ConstructType.ConstructFolder);

			for ( int i=0; i<folders.Count; i++ )
			{
				FolderConstruct fc = (FolderConstruct)folders[i];
				FolderIdToFolder.Add( fc.ID, fc );
			}

			ConstructCollection cc = m_DataManager.GetAllWorkflows(false);
			bool ItemsFound = false;
			bool TypeItemsFound = false;
			StringBuilder sb2 = null;

			sb2 = new StringBuilder();
			sb2.AppendLine("*****************************************************************************");
			sb2.AppendLine();
			sb2.AppendLine("Workflows:");
			sb2.AppendLine();
			for ( int i=0; i<cc.Count; i++ )
			{
				WorkFlowConstruct wfc = (WorkFlowConstruct)cc[i];
				// Scans the workflow's links for the first one missing either end. The break after
				// the report means each workflow is listed once, however many of its links are
				// unconnected.
				foreach ( WorkFlowLinkConstruct wflc in wfc.Links )
				{
					// String.IsNullOrEmpty treats null and "" alike, so a link counts as
					// unconnected whether its end ID was never set or was cleared.
					if ( String.IsNullOrEmpty(wflc.DestinationID) || String.IsNullOrEmpty(wflc.SourceID) )
					{
						TypeItemsFound = true;
						string path = m_DataManager.BuildFolderPath(new AutomationObjectInfoConstruct(wfc), FolderIdToFolder);
						sb2.AppendFormat( "\tName: {0}\n", wfc.Name );
						sb2.AppendFormat( "\tPath: {0}\n", path );
						sb2.AppendFormat( "\tID: {0}\n", wfc.ID );
						sb2.AppendLine();
						break;
					}
				}
			}

			// Only one kind is checked here, so ItemsFound simply follows TypeItemsFound. The
			// structure matches DetectMisplacedObjects so that more kinds could be added the same
			// way.
			if ( TypeItemsFound )
			{
				ItemsFound = true;
				sb.Append( sb2 );
			}

			sw.Stop();
			sb.AppendLine("*****************************************************************************");

			if ( ItemsFound )
				BelveNex.Utilities.v11.StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sb.ToString(), EventLogEntryType.Warning);
		}

		private void DetectMissingObjectsReferencedInWorkflows()
		{
		}

		/// <summary>
		/// Re-saves every user whose stored CipherPassword does not begin with the header from
		/// StringManager.GetEncryptionHeaderOfMostAdvanced. Users whose value already carries that
		/// header are left untouched.
		/// </summary>
		private void EncryptUserPasswords()
		{
			ConstructCollection users = m_DataManager.GetAllConstructs(ConstructType.ConstructUser);

			for ( int i=0; i<users.Count; i++ )
			{
				UserConstruct userConstruct = (UserConstruct)users[i];
				// StartsWith is called on CipherPassword directly, so each user is expected to
				// have a non-null CipherPassword here.
				if ( !userConstruct.CipherPassword.StartsWith(StringManager.GetEncryptionHeaderOfMostAdvanced() ) )
				{
					// The stored cipher value is fed back through the Password property before the
					// record is updated. The update is made under the server user ID.
					userConstruct.Password = userConstruct.CipherPassword;
					m_DataManager.UpdateRecord(userConstruct, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
				}
			}
		}

        /// <summary>
        /// Writes a closing "shut down" execution event for every instance whose most recent event
        /// left it paused, resuming, queued, running, queueing or stopping. It returns at once when
        /// InfoManagerConstants.MASTER_SWITCH is false.
        /// </summary>
        private void CloseHangingInstances()
        {
            if (InfoManagerConstants.MASTER_SWITCH == false)
                return;

            string where = string.Empty;

            // An empty where clause with page size 1000000 and page 0 fetches at most that many
            // execution events, in one page.
            int pageRecords = 1000000;
            int pageNum = 0;

            // First pass: groups all events by InstanceID. The first event seen for an ID creates
            // its list, and later events are appended to it.
            Dictionary<string, List<ExecutionEventConstruct>> instanceIdToExecutionEvents = new Dictionary<string, List<ExecutionEventConstruct>>();

            ConstructCollection tmpEvents = null;
            tmpEvents = m_DataManager.GetConstructsWithPagedWhereClause(ConstructType.ConstructExecutionEvent, where, pageRecords, pageNum);

            for (int i = 0; i < tmpEvents.Count; i++)
            {
                ExecutionEventConstruct eventConstruct = (ExecutionEventConstruct)tmpEvents[i];
                string instanceId = eventConstruct.InstanceID;

                List<ExecutionEventConstruct> evtList = null;
                if (!instanceIdToExecutionEvents.ContainsKey(instanceId))
                {
                    evtList = new List<ExecutionEventConstruct>();
                    instanceIdToExecutionEvents.Add(instanceId, evtList);
                }
                evtList = instanceIdToExecutionEvents[instanceId];

                evtList.Add(eventConstruct);
            }

            Dictionary<string, InstanceConstruct> instanceIdToInstances
                 = new Dictionary<string, InstanceConstruct>();

            // Second pass: folds each group into one InstanceConstruct. The first event seeds it,
            // then the earliest StartDateTime and latest EndDateTime win. ResultCode and
            // ResultText come from the event with the strictly latest end, so on a tie the
            // earlier-seen event's result stays. For example, with events ending 10:00 (Queued)
            // and 10:05 (Running), the instance ends at 10:05 with Running.
            foreach (List<ExecutionEventConstruct> evts in instanceIdToExecutionEvents.Values)
            {
                foreach (ExecutionEventConstruct evt in evts)
                {
                    InstanceConstruct ic = null;

                    if (!instanceIdToInstances.ContainsKey(evt.InstanceID))
                    {
                        ic = new InstanceConstruct();
                        ic.InstanceID = evt.InstanceID;
                        ic.TransactionID = evt.TransactionID;
                        ic.WorkflowInstanceID = evt.WorkflowInstanceID;
                        ic.ConstructID = evt.ConstructID;
                        ic.AgentID = evt.AgentID;
                        ic.ResultCode = evt.ResultCode;
                        ic.ResultText = evt.ResultText;
                        ic.StartDateTime = evt.StartDateTime;
                        ic.EndDateTime = evt.EndDateTime;
                        instanceIdToInstances.Add(evt.InstanceID, ic);
                    }
                    ic = instanceIdToInstances[evt.InstanceID];
                    if (evt.StartDateTime < ic.StartDateTime)
                    {
                        ic.StartDateTime = evt.StartDateTime;
                    }
                    if (evt.EndDateTime > ic.EndDateTime)
                    {
                        ic.EndDateTime = evt.EndDateTime;
                        ic.ResultCode = evt.ResultCode;
                        ic.ResultText = evt.ResultText;
                    }
                }
            }

            // Each new event is stamped one second after the instance's last end time, so it sorts
            // after the event it closes. In the example above it starts and ends at 10:05:01 and
            // reads "completed running".
            foreach (InstanceConstruct ic in instanceIdToInstances.Values)
            {
                ExecutionEventConstruct evt = new ExecutionEventConstruct();
                evt.StartDateTime = ic.EndDateTime.AddSeconds(1);
                evt.EndDateTime = evt.StartDateTime;
                evt.NewID();
                evt.InstanceID = ic.InstanceID;
                evt.WorkflowInstanceID = ic.WorkflowInstanceID;
                evt.TransactionID = ic.TransactionID;
                evt.ConstructID = ic.ConstructID;
                evt.AgentID = ic.AgentID;
                // Every closing event carries ErrorCodeShutDown. Only its text varies with the
                // state the instance was left in.
                evt.ResultCode = (int)AutomationObjectRunResultType.ErrorCodeShutDown;

                switch ((AutomationObjectRunResultType)ic.ResultCode)
                {
                    case (AutomationObjectRunResultType.Paused):
                    case (AutomationObjectRunResultType.Resuming):
                        evt.ResultText = "The system was shut down before this object resumed running.";
                        m_DataManager.CreateRecord(evt);
                        break;

                    case (AutomationObjectRunResultType.Queued):
                        evt.ResultText = "The system was shut down before this object was run.";
                        m_DataManager.CreateRecord(evt);
                        break;

                    case (AutomationObjectRunResultType.Running):
                    case (AutomationObjectRunResultType.Queueing):
                    case (AutomationObjectRunResultType.Stopping):
                        evt.ResultText = "The system was shut down before this object completed running.";
                        m_DataManager.CreateRecord(evt);
                        break;

                    // Instances already in a finished or error state get no new event. This
                    // includes ErrorCodeShutDown, so running this again does not add a second
                    // closing event. Codes not listed in any case also fall through without a
                    // record.
                    case (AutomationObjectRunResultType.NotRun):
                    case (AutomationObjectRunResultType.ErrorCodeUnknown):
                    case (AutomationObjectRunResultType.ErrorCodeException):
                    case (AutomationObjectRunResultType.ErrorCodeNonProductionExpiredMessage):
                    case (AutomationObjectRunResultType.ErrorCodeTimeout):
                    case (AutomationObjectRunResultType.ErrorCodeStopped):
                    case (AutomationObjectRunResultType.ErrorCodeIdle):
                    case (AutomationObjectRunResultType.ErrorCodeShutDown):
                        break;
                }

            }
        }

        /// <summary>
        /// Performs the same grouping, folding and closing-event steps as CloseHangingInstances. It
        /// also reads every ConstructNewInstance construct up front, and likewise returns at once
        /// when MASTER_SWITCH is false.
        /// </summary>
        private void CloseHangingInstances_New()
        {
            if (InfoManagerConstants.MASTER_SWITCH == false)
                return;

            string where = string.Empty;

            int pageRecords = 1000000;
            int pageNum = 0;

            ConstructCollection tmpInstances = null;

            // A null where clause is passed here, unlike the empty string used for the paged event
            // query below.
            tmpInstances = m_DataManager.GetConstructsWithWhereClause(ConstructType.ConstructNewInstance, null);

            Dictionary<string, List<ExecutionEventConstruct>> instanceIdToExecutionEvents = new Dictionary<string, List<ExecutionEventConstruct>>();

            ConstructCollection tmpEvents = null;

            tmpEvents = m_DataManager.GetConstructsWithPagedWhereClause(ConstructType.ConstructExecutionEvent, where, pageRecords, pageNum);

            for (int i = 0; i < tmpEvents.Count; i++)
            {
                ExecutionEventConstruct eventConstruct = (ExecutionEventConstruct)tmpEvents[i];
                string instanceId = eventConstruct.InstanceID;

                List<ExecutionEventConstruct> evtList = null;
                if (!instanceIdToExecutionEvents.ContainsKey(instanceId))
                {
                    evtList = new List<ExecutionEventConstruct>();
                    instanceIdToExecutionEvents.Add(instanceId, evtList);
                }
                evtList = instanceIdToExecutionEvents[instanceId];

                evtList.Add(eventConstruct);
            }

            Dictionary<string, InstanceConstruct> instanceIdToInstances 
                 = new Dictionary<string, InstanceConstruct>();

            // Folds each instance's events into one summary: earliest start, and the latest end
            // with its result. On equal end times the first-seen event's result is kept.
            foreach (List<ExecutionEventConstruct> evts in instanceIdToExecutionEvents.Values)
            {
                foreach(ExecutionEventConstruct evt in evts)
                {
                    InstanceConstruct ic = null;

                    if (!instanceIdToInstances.ContainsKey(evt.InstanceID))
                    {
                        ic = new InstanceConstruct();
                        ic.InstanceID = evt.InstanceID;
                        ic.TransactionID = evt.TransactionID;
                        ic.WorkflowInstanceID = evt.WorkflowInstanceID;
                        ic.ConstructID = evt.ConstructID;
                        ic.AgentID = evt.AgentID;
                        ic.ResultCode = evt.ResultCode;
                        ic.ResultText = evt.ResultText;
                        ic.StartDateTime = evt.StartDateTime;
                        ic.EndDateTime = evt.EndDateTime;
                        instanceIdToInstances.Add(evt.InstanceID, ic);
                    }
                    ic = instanceIdToInstances[evt.InstanceID];
                    if (evt.StartDateTime < ic.StartDateTime )
                    {
                        ic.StartDateTime = evt.StartDateTime;
                    }
                    if (evt.EndDateTime > ic.EndDateTime)
                    {
                        ic.EndDateTime = evt.EndDateTime;
                        ic.ResultCode = evt.ResultCode;
                        ic.ResultText = evt.ResultText;
                    }
                }
            }

            // Each closing event is timed one second after the instance's latest end. Only
            // instances left paused, resuming, queued, running, queueing or stopping get a record
            // written.
            foreach (InstanceConstruct ic in instanceIdToInstances.Values)
            {
                ExecutionEventConstruct evt = new ExecutionEventConstruct();
                evt.StartDateTime = ic.EndDateTime.AddSeconds(1);
                evt.EndDateTime = evt.StartDateTime;
                evt.NewID();
                evt.InstanceID = ic.InstanceID;
                evt.WorkflowInstanceID = ic.WorkflowInstanceID;
                evt.TransactionID = ic.TransactionID;
                evt.ConstructID = ic.ConstructID;
                evt.AgentID = ic.AgentID;
                evt.ResultCode = (int)AutomationObjectRunResultType.ErrorCodeShutDown;

                switch ((AutomationObjectRunResultType)ic.ResultCode)
                {
                    case (AutomationObjectRunResultType.Paused):
                    case (AutomationObjectRunResultType.Resuming):
                        evt.ResultText = "The system was shut down before this object resumed running.";
                        m_DataManager.CreateRecord(evt);
                        break;

                    case (AutomationObjectRunResultType.Queued):
                        evt.ResultText = "The system was shut down before this object was run.";
                        m_DataManager.CreateRecord(evt);
                        break;

                    case (AutomationObjectRunResultType.Running):
                    case (AutomationObjectRunResultType.Queueing):
                    case (AutomationObjectRunResultType.Stopping):
                        evt.ResultText = "The system was shut down before this object completed running.";
                        m_DataManager.CreateRecord(evt);
                        break;

                    case (AutomationObjectRunResultType.NotRun):
                    case (AutomationObjectRunResultType.ErrorCodeUnknown):
                    case (AutomationObjectRunResultType.ErrorCodeException):
                    case (AutomationObjectRunResultType.ErrorCodeNonProductionExpiredMessage):
                    case (AutomationObjectRunResultType.ErrorCodeTimeout):
                    case (AutomationObjectRunResultType.ErrorCodeStopped):
                    case (AutomationObjectRunResultType.ErrorCodeIdle):
                    case (AutomationObjectRunResultType.ErrorCodeShutDown):
                        break;
                }
            }
        }

        /// <summary>
        /// Deletes every workflow whose ParentID equals the fixed ID that DetectMisplacedObjects
        /// skips, acting as a "Server" user.
        /// </summary>
        private void PurgeMetaWorkflows()
        {
            UserConstruct userConstruct = null;

            ConstructCollection metas = m_DataManager.GetAllConstructInfos(ConstructType.ConstructWorkFlow);
            for (int i = 0; i < metas.Count; i++)
            {
                AutomationObjectInfoConstruct construct = (AutomationObjectInfoConstruct)metas[i];

                if (construct.ParentID == "{7A6D4D66-90FF-404D-807B-97C403F6198A}")
                {
                    // The acting user is built only when the first matching workflow is found, and
                    // is then reused for every later deletion. When nothing matches, none is
                    // created.
                    if (userConstruct == null)
                    {
                        userConstruct = new UserConstruct();
                        userConstruct.Username = "Server";
                        userConstruct.ID = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
                    }
                    // DeleteConstruct receives the info construct, the synthetic server user and
                    // an empty string.
                    DeleteConstruct(construct, userConstruct, string.Empty);
                }
            }
        }

		/// <summary>
		/// Makes sure the user named "Administrator" is enabled. If that user was disabled, it is
		/// re-enabled, saved under the server user ID, and a warning is logged.
		/// </summary>
		private void DetectDisabledAdministrator()
		{
			UserConstruct userConstruct = m_DataManager.GetUserByUsername("Administrator");

			// The code reads Enabled straight away, so GetUserByUsername is expected to return a
			// user for "Administrator".
			if (!userConstruct.Enabled)
			{
				userConstruct.Enabled = true;
				m_DataManager.UpdateRecord(userConstruct, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");

				StringBuilder sb = new StringBuilder();
				sb.AppendLine("The Administrator user was disabled.");
				sb.AppendLine("This can lead to system instability, as well as confusion to users.");
				sb.AppendLine("To prevent issues, the Adminstrator user has ben enabled.");
				sb.AppendLine("Please contact support.belvenex@brarera.com with this issue.");
				sb.AppendLine();
				sb.AppendLine();

				BelveNex.Utilities.v11.StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sb.ToString(), EventLogEntryType.Warning);
			}
		}

		/// <summary>
		/// Compares two dotted version strings component by component. It returns -1 when
		/// VersionB's first differing component is larger, 1 when it is smaller, and 0 when the
		/// first four match.
		/// </summary>
		private int CompareVersions(string VersionA, string VersionB)
		{
			int Result = 0;

			string[] delimiter = new string[] { "." };
			// RemoveEmptyEntries drops empty parts, so "1..2.3.4" splits into four parts. Each
			// string needs at least four numeric components: fewer makes the array index throw,
			// and non-numeric text makes int.Parse throw.
			string[] VersionAData = VersionA.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
			string[] VersionBData = VersionB.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);

			bool VersionBIsOlder = false;
			bool VersionsAreEqual = true;
			for (int i = 0; i < 4; i++)
			{
				int a = int.Parse(VersionAData[i]);
				int b = int.Parse(VersionBData[i]);
				if (b > a)
				{
					VersionBIsOlder = true;
					VersionsAreEqual = false;
					break;
				}
				else if (b < a)
				{
					VersionBIsOlder = false;
					VersionsAreEqual = false;
					break;
				}
			}

			if (VersionBIsOlder)
				Result = -1;
			else if (VersionsAreEqual)
				Result = 0;

			else
				Result = 1;

			return Result;
		}

        /// <summary>
        /// Re-registers each schedule-type trigger of the given workflow in the shared schedule
        /// chain and refreshes it. TriggerIdToTrigger acts as a cache that callers can share across
        /// workflows.
        /// </summary>
        private void SetSystemTriggersForWorkFlow(WorkFlowConstruct ChangedWorkFlow, Dictionary<string, TriggerConstruct> TriggerIdToTrigger)
        {
            // A null cache is replaced with a local dictionary, so the caller does not see the
            // triggers loaded during this call.
            if (TriggerIdToTrigger == null)
                TriggerIdToTrigger = new Dictionary<string, TriggerConstruct>();

            for (int i = 0; i < ChangedWorkFlow.Triggers.Count; i++)
            {
                WorkFlowTriggerConstruct wftc = (WorkFlowTriggerConstruct)ChangedWorkFlow.Triggers[i];
                // Null entries and trigger types other than Schedule are skipped.
                if (wftc != null && wftc.TriggerType == TriggerType.Schedule)
                {
                    TriggerConstruct tc = null;
                    // Each trigger ID is loaded and given its exclusions only once per cache. A
                    // null result is cached too, so a missing trigger is not queried again. A
                    // trigger referenced twice therefore gets its exclusion periods appended only
                    // once.
                    if (!TriggerIdToTrigger.ContainsKey(wftc.ConstructID))
                    {
                        tc = (TriggerConstruct)m_DataManager.GetRecord(wftc.ConstructID, ConstructType.ConstructTrigger);
                        if (tc != null)
                        {
                            List<ExclusionPeriod> Exclusions = null;
                            // Exclusion periods from GetCompositeExclusions are appended to those
                            // the trigger already has, before it is cached.
                            Exclusions = GetCompositeExclusions(tc.ID, null, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}", true, ConstructType.ConstructTrigger);
                            tc.ExclusionSchedules.AddRange(Exclusions);
                        }
                        TriggerIdToTrigger.Add(wftc.ConstructID, tc);
                    }

                    tc = TriggerIdToTrigger[wftc.ConstructID];
                    if (tc != null)
                    {
                        // Removing any existing entry before adding keeps at most one entry per
                        // trigger ID in the chain, even when the same trigger is registered again.
                        if (ScheduleTriggers.theScheduleInstanceChain.Contains(tc.ID))
                            ScheduleTriggers.theScheduleInstanceChain.Remove(tc.ID);
                        // The chain is keyed by InstanceID, which is set to the trigger's own ID
                        // so that the Contains and Remove checks above find it next time.
                        tc.InstanceID = tc.ID;
                        ScheduleTriggers.theScheduleInstanceChain.AddConstruct(tc);
                        // The trigger is enabled only after it has been added, and
                        // TriggerRefreshing is then told about the updated construct.
                        ScheduleTriggers.theScheduleInstanceChain.Enable(tc.ID, true);
                        TriggerRefreshing.UpdateTrigger(tc);
                    }
                }
            }
        }

		#endregion
	}
}
