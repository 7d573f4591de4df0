/*
 * Seeds the server's default configuration records and runs startup repairs on stored data.
 * SetupServerDefaults looks up each global settings construct, and a default administrator group,
 * under fixed parent IDs through m_DataManager, and creates any that are missing. Because of these
 * lookups, repeated runs do not add duplicates. Execution server settings are read from and
 * written to ExecutionServer.config.xml in the server database folder. CheckDataIntegrity keeps a
 * five-minute watchdog timer running while it calls a fixed sequence of repair and detection
 * steps, then stops it; FixSelfReferences, one of those steps, re-parents every item whose parent
 * ID equals its own ID and logs one warning listing what moved.
 */
using BelveNex.BPAServer.Migration.v11;
using BelveNex.Communications.Server;
using BelveNex.Constructs.v11;
using BelveNex.Utilities.v11;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Xml.Serialization;

namespace BelveNex.BPAServer.Execution
{
    public partial class ExecutionServer : ServerBase, IBPAExecutionServer, IExecutionServer
    {
        /// <summary>
        /// Each block follows the same pattern: query by construct type and a fixed parent ID, and
        /// create a record with its settings groups flagged as specified when nothing is found.
        /// Only the workflow properties block also repairs an existing record.
        /// </summary>
        private void SetupServerDefaults()
        {
            ConstructCollection constructs = null;

            //Create the workflow properties configuration if it hasn't been created yet.
            //This construct holds the global settings for a workflow.
            constructs = m_DataManager.GetConstructsByParentID(ConstructType.WorkflowPropertiesConstruct, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
            // A null collection and an empty one are both treated as "not yet created".
            if ((constructs == null) ||
                (constructs.Count == 0))
            {
                WorkflowPropertiesConstruct WPC = new WorkflowPropertiesConstruct();

                // The same fixed ID is used as both parent and creator for all the global settings
                // records created in this method.
                WPC.ParentID = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
                WPC.CreatedBy = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";

                WPC.DefaultAgentPropertiesSpecified = true;
                WPC.ErrorNotificationPropertiesSpecified = true;
                WPC.PriorityPropertiesSpecified = true;
                WPC.TimeoutPropertiesSpecified = true;

                m_DataManager.CreateRecord(WPC);
            }
            else
            {
                // Only the first returned record is examined; the cast relies on the lookup by
                // WorkflowPropertiesConstruct type returning that class.
                WorkflowPropertiesConstruct WPC = (WorkflowPropertiesConstruct)constructs[0];

                // The default agent is filled in only when the stored value is empty and
                // GetDefaultAgentID returns a non-empty ID. Otherwise the record is left
                // untouched, and the same check runs again on the next call.
                if ((String.IsNullOrEmpty(WPC.DefaultAgentID)))
                {
                    string defaultAgentID = GetDefaultAgentID();
                    if (!String.IsNullOrEmpty(defaultAgentID))
                    {
                        WPC.DefaultAgentID = defaultAgentID;
                        m_DataManager.UpdateRecord(WPC, "{D861132E-8459-4201-A487-7349CA0AAA80}");
                    }
                }
            }

            //Create the agent properties configuration if it hasn't been created yet.
            //This construct holds the global settings for an agent.
            constructs = m_DataManager.GetConstructsByParentID(ConstructType.AgentPropertiesConstruct, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
            // Unlike the workflow block above, an existing agent properties record is never
            // inspected or updated here.
            if ((constructs == null) ||
                (constructs.Count == 0))
            {
                AgentPropertiesConstruct APC = new AgentPropertiesConstruct();

                APC.ParentID = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
                APC.CreatedBy = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";

                APC.DefaultUserPropertiesSpecified = true;
                APC.IndicatorsPropertiesSpecified = true;
                APC.SNMPPropertiesSpecified = true;
                APC.SystemPropertiesSpecified = true;
                APC.SMTPPropertiesSpecified = true;
                APC.ProxyPropertiesSpecified = true;
                APC.StagingPropertiesSpecified = true;

                m_DataManager.CreateRecord(APC);
            }

            //Create the task properties configuration if it hasn't been created yet.
            //This construct holds the global settings for a task.
            constructs = m_DataManager.GetConstructsByParentID(ConstructType.TaskPropertiesConstruct, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
            if ((constructs == null) ||
                (constructs.Count == 0))
            {
                TaskPropertiesConstruct TPC = new TaskPropertiesConstruct();

                TPC.ParentID = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
                TPC.CreatedBy = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";

                TPC.LogonPropertiesSpecified = true;
                TPC.PriorityPropertiesSpecified = true;
                TPC.ErrorNotificationPropertiesSpecified = true;
                TPC.ExecutionPropertiesSpecified = true;

                m_DataManager.CreateRecord(TPC);
            }

            //Create the default process properties.
            constructs = m_DataManager.GetConstructsByParentID(ConstructType.WorkflowItemPropertiesConstruct, "{F910794D-0969-409d-9096-BB9A5BF3D5FE}");
            // The process and sub-process defaults share the WorkflowItemPropertiesConstruct type
            // and are told apart only by their parent IDs.
            if ((constructs == null) ||
                (constructs.Count == 0))
            {
                WorkflowItemPropertiesConstruct PIPC = new WorkflowItemPropertiesConstruct();

                PIPC.ParentID = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";
                PIPC.CreatedBy = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";

                PIPC.OnErrorPropertiesSpecified = true;
                PIPC.ErrorCausesPropertiesSpecified = true;
                PIPC.DistributionPropertiesSpecified = true;

                m_DataManager.CreateRecord(PIPC);
            }

            //Create the default sub-process properties.
            constructs = m_DataManager.GetConstructsByParentID(ConstructType.WorkflowItemPropertiesConstruct, "{7A6D4D66-90FF-404D-807B-97C403F6198A}");
            // This record differs from the process default above in its parent ID and in setting
            // FailWorkflow to true.
            if ((constructs == null) ||
                (constructs.Count == 0))
            {
                WorkflowItemPropertiesConstruct PIPC = new WorkflowItemPropertiesConstruct();

                PIPC.ParentID = "{7A6D4D66-90FF-404D-807B-97C403F6198A}";
                PIPC.CreatedBy = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";

                PIPC.ErrorCausesPropertiesSpecified = true;
                PIPC.FailWorkflow = true;
                PIPC.OnErrorPropertiesSpecified = true;
                PIPC.DistributionPropertiesSpecified = true;

                m_DataManager.CreateRecord(PIPC);
            }

            //look for user groups for admins,  do we already have a default group, if not create one
            bool userGroupMissing = false;
            // The parent ID queried here is the same ID that FixSelfReferences pairs with the
            // "User Groups:" category.
            ConstructCollection userGroups = m_DataManager.GetConstructsByParentID(ConstructType.UserGroup, "{E6B6C664-3B87-43a1-AD19-4B60191B8F3C}");

            if (userGroups == null || userGroups.Count == 0)
                userGroupMissing = true;
            else
            {
                // The flag starts true and is cleared only by a group whose Notes begin with the
                // exact text written when the group is created below. The group's name is not
                // checked, so a renamed group with intact notes still counts as present.
                userGroupMissing = true;
                for (int i = 0; i < userGroups.Count; i++)
                {
                    UserGroupConstruct ugc = (UserGroupConstruct)userGroups[i];
                    if (ugc.Notes.StartsWith("Default user group that has all permissions granted"))
                    {
                        userGroupMissing = false;
                        break;
                    }
                }
            }

            if (userGroupMissing == true)
            {
                // The group is created with Enabled set to false and receives the fixed notes text
                // that the search loop above matches on.
                UserGroupConstruct newUserGroup = new UserGroupConstruct();
                newUserGroup.Name = "Administrators";
                newUserGroup.ParentID = "{E6B6C664-3B87-43a1-AD19-4B60191B8F3C}";
                newUserGroup.Enabled = false;
                newUserGroup.Notes = "Default user group that has all permissions granted";
                newUserGroup.CreatedBy = "{F910794D-0969-409d-9096-BB9A5BF3D5FE}";

                // newUserGroup.ID is read after CreateRecord and used as GroupID for every
                // permission record that follows.
                m_DataManager.CreateRecord(newUserGroup);

                ItemPermissionsConstruct itemPermissionsConstruct = new ItemPermissionsConstruct();

                itemPermissionsConstruct.GroupID = newUserGroup.ID;

                // Reflection sets every public property whose name ends in "Permission" to true,
                // so a newly added permission property is granted automatically. Each such
                // property must accept a bool, because PropertyInfo.SetValue throws on a type
                // mismatch.
                Type myType = new ItemPermissionsConstruct().GetType();
                PropertyInfo[] myProps = myType.GetProperties();
                foreach (PropertyInfo info in myProps)
                    if (info.Name.EndsWith("Permission"))
                        info.SetValue(itemPermissionsConstruct, true, null);

                // Each of the nine blocks calls NewID and sets a different ConstructID before
                // CreateRecord. The nine ConstructIDs are the same nine IDs that FixSelfReferences
                // pairs with its nine categories.
                ItemPermissionsConstruct clone1 = itemPermissionsConstruct;
                clone1.NewID();
                clone1.ConstructID = "{589D12C2-1282-4466-B7E3-FE547509AF31}";
                m_DataManager.CreateRecord(clone1);

                ItemPermissionsConstruct clone2 = itemPermissionsConstruct;
                clone2.NewID();
                clone2.ConstructID = "{E893A7FD-2758-4315-9181-93F8728332E5}";
                m_DataManager.CreateRecord(clone2);

                ItemPermissionsConstruct clone3 = itemPermissionsConstruct;
                clone3.NewID();
                clone3.ConstructID = "{5B00CA35-3EFB-41ea-95C0-D8B50B9BFA9F}";
                m_DataManager.CreateRecord(clone3);

                ItemPermissionsConstruct clone4 = itemPermissionsConstruct;
                clone4.NewID();
                clone4.ConstructID = "{8E19BEB0-9625-4810-AF6E-5EAD7069E83C}";
                m_DataManager.CreateRecord(clone4);

                ItemPermissionsConstruct clone5 = itemPermissionsConstruct;
                clone5.NewID();
                clone5.ConstructID = "{A5B6AF52-5DAC-45a0-8B26-602E3E3BBC59}";
                m_DataManager.CreateRecord(clone5);

                ItemPermissionsConstruct clone6 = itemPermissionsConstruct;
                clone6.NewID();
                clone6.ConstructID = "{84334DCF-3643-4988-83CA-79019097AA7D}";
                m_DataManager.CreateRecord(clone6);

                ItemPermissionsConstruct clone7 = itemPermissionsConstruct;
                clone7.NewID();
                clone7.ConstructID = "{65B26C46-C286-45d8-88AE-2E16774F0DAB}";
                m_DataManager.CreateRecord(clone7);

                ItemPermissionsConstruct clone8 = itemPermissionsConstruct;
                clone8.NewID();
                clone8.ConstructID = "{CF0A8EFD-08A7-47b1-9A2A-335B743D284A}";
                m_DataManager.CreateRecord(clone8);

                ItemPermissionsConstruct clone9 = itemPermissionsConstruct;
                clone9.NewID();
                clone9.ConstructID = "{E6B6C664-3B87-43a1-AD19-4B60191B8F3C}";
                m_DataManager.CreateRecord(clone9);

                // One system-wide permissions record is created for the group, using the same
                // all-"Permission"-properties-true rule as the item permissions.
                SystemPermissionsConstruct systemPermissionsConstruct = new SystemPermissionsConstruct();

                systemPermissionsConstruct.GroupID = newUserGroup.ID;

                Type myType1 = new SystemPermissionsConstruct().GetType();
                PropertyInfo[] myProps1 = myType1.GetProperties();
                foreach (PropertyInfo info in myProps1)
                    if (info.Name.EndsWith("Permission"))
                        info.SetValue(systemPermissionsConstruct, true, null);

                m_DataManager.CreateRecord(systemPermissionsConstruct);
            }
        }

        /// <summary>
        /// Reads the execution server's settings into m_ExecutionServerProperties from the same
        /// file that SaveServerProperties writes.
        /// </summary>
        protected void LoadExecutionServerProperties()
        {
            string serverpath = Path.Combine(InfoManager.ServerDatabaseFolder, "ExecutionServer.config.xml");

            m_ExecutionServerProperties.LoadFromXml(serverpath);
        }

        /// <summary>
        /// Only delegates to the base class; the execution server's own XML file is read by
        /// LoadExecutionServerProperties instead.
        /// </summary>
        protected override void LoadServerProperties()
        {
            base.LoadServerProperties();
        }

        protected override void SaveServerProperties()
        {
            // The path is built with an explicit backslash, while the load path uses Path.Combine;
            // the two name the same file when the folder string has no trailing separator.
            m_ExecutionServerProperties.SaveToXml(InfoManager.ServerDatabaseFolder + "\\" + "ExecutionServer.config.xml");
        }

        /// <summary>
        /// Runs the startup repair and detection steps in a fixed order while a watchdog timer is
        /// active, then tears the timer down.
        /// </summary>
        private void CheckDataIntegrity()
        {
            //Start timer to periodically check for data integrity
            //delegate is assigned here
            System.Timers.Timer DataWatchDogTimer = new System.Timers.Timer();
            // DataIntegrityWatchDog_Elapsed fires only if the checks below take longer than the
            // interval, and again every further five minutes, until the timer is stopped.
            DataWatchDogTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.DataIntegrityWatchDog_Elapsed);
            //5 minute interval
            DataWatchDogTimer.Interval = 300000;
            DataWatchDogTimer.Start();

            // Hanging instances are closed and meta workflows purged before the structural checks
            // run.
            CloseHangingInstances();
            PurgeMetaWorkflows();

            EncryptUserPasswords();

            FixSelfReferences();

            DetectMisplacedObjects();

            DetectUnconnectedLinks();

            DetectDisabledAdministrator();

            // Stop, detach and Dispose run in that order once every check has returned, so the
            // handler cannot fire after this method ends. If a check throws, this block is
            // skipped.
            if (DataWatchDogTimer != null)
            {
                DataWatchDogTimer.Stop();
                DataWatchDogTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.DataIntegrityWatchDog_Elapsed);
                DataWatchDogTimer.Dispose();
            }
        }

        /// <summary>
        /// Works in two passes. Self-parented folders move to the root of whichever item category
        /// they contain most of, and self-parented items of each other category move to that
        /// category's root. Every move is recorded in sb, and the text is written to the event log
        /// once, at the end.
        /// </summary>
        private void FixSelfReferences()
        {
            bool bHappened = false;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Items have been detected that are self-referential.");
            sb.AppendLine("Please contact support@vendor.example with this issue.");
            sb.AppendLine();
            sb.AppendLine();

            // Maps IDs to display paths and is used only to print each destination; every chosen
            // destination ID is looked up in it.
            Dictionary<string, string> sIdToPath = m_DataManager.IDToRootPathsV2();

            bool hasHeader = false;
            ConstructCollection folders = m_DataManager.GetAllConstructs(ConstructType.FolderConstruct);
            for (int i = 0; i < folders.Count; ++i)
            {
                FolderConstruct folder = (FolderConstruct)folders[i];
                // Folder IDs are compared case-insensitively, so IDs that differ only in letter
                // case are treated as a self-reference.
                if (folder.ID.ToLower() == folder.ParentID.ToLower())
                {
                    // At this point folder.ParentID equals folder.ID, so these counts are the
                    // folder's own direct children of each type.
                    int workflowCount = m_DataManager.GetConstructInfosByParentID(ConstructType.WorkflowConstruct, folder.ParentID).Count;
                    int taskCount = m_DataManager.GetConstructInfosByParentID(ConstructType.TaskConstruct, folder.ParentID).Count;
                    int conditionCount = m_DataManager.GetConstructInfosByParentID(ConstructType.TriggerConstruct, folder.ParentID).Count;
                    int processCount = m_DataManager.GetConstructInfosByParentID(ConstructType.ProcessConstruct, folder.ParentID).Count;
                    int userGroupCount = m_DataManager.GetConstructInfosByParentID(ConstructType.UserGroup, folder.ParentID).Count;
                    int userCount = m_DataManager.GetConstructInfosByParentID(ConstructType.User, folder.ParentID).Count;
                    int agentCount = m_DataManager.GetConstructInfosByParentID(ConstructType.AgentGroup, folder.ParentID).Count;
                    int taskAgentCount = 0;
                    int processAgentCount = 0;

                    // Agents are counted by AgentType from the full records; agents of any other
                    // type add to neither count.
                    ConstructCollection agents = m_DataManager.GetConstructsByParentID(ConstructType.AgentConstruct, folder.ParentID);
                    for (int j = 0; j < agents.Count; ++j)
                    {
                        AgentConstruct agent = (AgentConstruct)agents[j];
                        if (agent.AgentType == AgentType.TaskAgent)
                            ++taskAgentCount;
                        if (agent.AgentType == AgentType.ProcessAgent)
                            ++processAgentCount;
                    }

                    //figure out which is the biggest and use the apporpriate folder ID.
                    int max = 0;
                    string maxId = string.Empty;
                    // Strict greater-than means ties go to the category checked first. For
                    // example, with workflowCount 3, taskCount 3 and userCount 5, maxId is first
                    // the workflow ID, stays there on the task tie, and ends as the user ID.
                    if (workflowCount > max) { maxId = "{589D12C2-1282-4466-B7E3-FE547509AF31}"; max = workflowCount; }
                    if (taskCount > max) { maxId = "{E893A7FD-2758-4315-9181-93F8728332E5}"; max = taskCount; }
                    if (conditionCount > max) { maxId = "{5B00CA35-3EFB-41ea-95C0-D8B50B9BFA9F}"; max = conditionCount; }
                    if (processCount > max) { maxId = "{8E19BEB0-9625-4810-AF6E-5EAD7069E83C}"; max = processCount; }
                    if (userCount > max) { maxId = "{CF0A8EFD-08A7-47b1-9A2A-335B743D284A}"; max = userCount; }
                    if (userGroupCount > max) { maxId = "{E6B6C664-3B87-43a1-AD19-4B60191B8F3C}"; max = userGroupCount; }
                    if (taskAgentCount > max) { maxId = "{A5B6AF52-5DAC-45a0-8B26-602E3E3BBC59}"; max = taskAgentCount; }
                    if (processAgentCount > max) { maxId = "{84334DCF-3643-4988-83CA-79019097AA7D}"; max = processAgentCount; }
                    if (agentCount > max) { maxId = "{65B26C46-C286-45d8-88AE-2E16774F0DAB}"; max = agentCount; }
                    // A folder with no children of any counted type falls back to the same ID that
                    // a folder with mostly workflows would get.
                    if (maxId == string.Empty)
                    {
                        maxId = "{589D12C2-1282-4466-B7E3-FE547509AF31}";
                    }

                    if (!hasHeader)
                    {
                        sb.AppendLine("Folders:");
                        hasHeader = true;
                    }
                    // The message is built from sIdToPath before the folder is moved. The folder
                    // is then saved with its new parent through UpdateRecord.
                    sb.AppendFormat("'{0}' moved to folder: {1}\n", folder.Name, sIdToPath[maxId]);
                    folder.ParentID = maxId;
                    m_DataManager.UpdateRecord(folder, "{D861132E-8459-4201-A487-7349CA0AAA80}");

                    bHappened = true;
                }
            }

            // These four lists are parallel: index i in each describes one category. Adding a
            // category means appending to all four in the same order.
            var rootFolderIDs = new List<string>();
            var sErrorMessages = new List<string>();
            var types = new List<ConstructType>();
            var collections = new List<ConstructCollection>();

            types.Add(ConstructType.WorkflowConstruct);
            collections.Add(m_DataManager.GetAllConstructInfos(ConstructType.WorkflowConstruct));
            rootFolderIDs.Add("{589D12C2-1282-4466-B7E3-FE547509AF31}");
            sErrorMessages.Add("Workflows:");

            types.Add(ConstructType.TaskConstruct);
            collections.Add(m_DataManager.GetAllConstructInfos(ConstructType.TaskConstruct));
            rootFolderIDs.Add("{E893A7FD-2758-4315-9181-93F8728332E5}");
            sErrorMessages.Add("Tasks:");

            types.Add(ConstructType.TriggerConstruct);
            collections.Add(m_DataManager.GetAllConstructInfos(ConstructType.TriggerConstruct));
            rootFolderIDs.Add("{5B00CA35-3EFB-41ea-95C0-D8B50B9BFA9F}");
            sErrorMessages.Add("Conditions:");

            types.Add(ConstructType.ProcessConstruct);
            collections.Add(m_DataManager.GetAllConstructInfos(ConstructType.ProcessConstruct));
            rootFolderIDs.Add("{8E19BEB0-9625-4810-AF6E-5EAD7069E83C}");
            sErrorMessages.Add("Processes:");

            types.Add(ConstructType.User);
            collections.Add(m_DataManager.GetAllConstructInfos(ConstructType.User));
            rootFolderIDs.Add("{CF0A8EFD-08A7-47b1-9A2A-335B743D284A}");
            sErrorMessages.Add("Users:");

            types.Add(ConstructType.UserGroup);
            collections.Add(m_DataManager.GetAllConstructInfos(ConstructType.UserGroup));
            rootFolderIDs.Add("{E6B6C664-3B87-43a1-AD19-4B60191B8F3C}");
            sErrorMessages.Add("User Groups:");

            types.Add(ConstructType.AgentGroup);
            collections.Add(m_DataManager.GetAllConstructInfos(ConstructType.AgentGroup));
            rootFolderIDs.Add("{65B26C46-C286-45d8-88AE-2E16774F0DAB}");
            sErrorMessages.Add("Agent Groups:");

            // Task and process agents share one construct type, so they are split here into two
            // info collections, each with its own root ID and heading. Agents of any other type
            // are left out of both.
            ConstructCollection allAgents = m_DataManager.GetAllConstructs(ConstructType.AgentConstruct);
            ConstructCollection taskAgents = new ConstructCollection();
            ConstructCollection processAgents = new ConstructCollection();
            for (int j = 0; j < allAgents.Count; ++j)
            {
                AgentConstruct agent = (AgentConstruct)allAgents[j];
                var info = new AutomationObjectInfoConstruct(agent);
                if (agent.AgentType == AgentType.TaskAgent)
                    taskAgents.Add(info);
                else if (agent.AgentType == AgentType.ProcessAgent)
                    processAgents.Add(info);
            }
            // Both agent categories register the same ConstructType. They differ only in their
            // collections, root IDs and headings; the record to update is fetched using each
            // entry's own Type.
            types.Add(ConstructType.AgentConstruct);
            collections.Add(taskAgents);
            rootFolderIDs.Add("{A5B6AF52-5DAC-45a0-8B26-602E3E3BBC59}");
            sErrorMessages.Add("Task Agents:");

            types.Add(ConstructType.AgentConstruct);
            collections.Add(processAgents);
            rootFolderIDs.Add("{84334DCF-3643-4988-83CA-79019097AA7D}");
            sErrorMessages.Add("Process Agents:");

            for (int i = 0; i < types.Count; ++i)
            {
                // Resetting the flag for each category writes each heading at most once, and only
                // for categories where something moved.
                hasHeader = false;
                ConstructCollection constructs = collections[i];
                for (int j = 0; j < constructs.Count; ++j)
                {
                    // This is an exact, case-sensitive string comparison. The entries are info
                    // constructs, so the full record is loaded with GetRecord before its ParentID
                    // is changed and saved.
                    if (constructs[j].ID == constructs[j].ParentID)
                    {
                        ObjectConstruct objToUpdate = m_DataManager.GetRecord(constructs[j].ID, constructs[j].Type);
                        string parentID = rootFolderIDs[i];

                        if (!hasHeader)
                        {
                            sb.AppendLine(sErrorMessages[i]);
                            hasHeader = true;
                        }
                        sb.AppendFormat("'{0}' moved to folder: {1}\n", objToUpdate.Name, sIdToPath[parentID]);
                        objToUpdate.ParentID = parentID;
                        m_DataManager.UpdateRecord(objToUpdate, "{D861132E-8459-4201-A487-7349CA0AAA80}");

                        bHappened = true;
                    }
                }
            }

            // Nothing is logged when no item moved. Otherwise all moves from both passes are
            // written as a single warning entry.
            if (bHappened)
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, sb.ToString(), EventLogEntryType.Warning);
        }
    }
}
