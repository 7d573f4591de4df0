/*
 * Extension methods that walk a WorkFlowConstruct's graph of items and links through its lookup
 * tables, without changing the workflow. Ordinary items and triggers sit in separate maps, each
 * with its own inbound and outbound link maps. So the graph walkers first pick a map by
 * ConstructType, then follow each link's DestinationID or SourceID back to an item. The
 * answer-link helpers choose which branches follow an item that produced a string or boolean
 * result, and the parentless helpers find where execution can start. IsTriggerAParentlessTrigger
 * scans the flat Links list instead of the maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelveNex.BPAServer.Execution;
using BelveNex.Constructs.v11;

namespace BelveNex.BPAServer.Execution
{
    public static class WorkflowConstructExtensions
    {
        /// <summary>
        /// Returns every destination reached by an Answer link whose Value equals AnswerValue
        /// exactly, with case counting. For example, Value "Approved" matches "Approved" but not
        /// "approved". Non-Answer links and links with no DestinationID are skipped, so the list
        /// can be empty.
        /// </summary>
        public static List<WorkFlowItemConstruct> FindStringAnswerLink(this WorkFlowConstruct theWorkflow, string WorkFlowItemID, string AnswerValue)
        {
            List<WorkFlowItemConstruct> TheList = new List<WorkFlowItemConstruct>();
            List<WorkFlowLinkConstruct> TheLinks = theWorkflow.ItemIDToOutboundLinks[WorkFlowItemID];
            foreach (WorkFlowLinkConstruct theLink in TheLinks)
            {
                if (theLink.LinkType == LinkType.Answer)
                {
                    if (theLink.Value == AnswerValue)
                    {
                        string DestinationID = theLink.DestinationID;
                        if (!string.IsNullOrEmpty(DestinationID))
                        {
                            WorkFlowItemConstruct foundWorkFlowItem = theWorkflow.ItemIDToItem[DestinationID];
                            TheList.Add(foundWorkFlowItem);
                        }
                    }
                }
            }
            return TheList;
        }

        /// <summary>
        /// Sorts each outbound link into a true-like or false-like branch and keeps the
        /// destinations on the side that equals BooleanResult. Failure links count as false and
        /// Success links as true. Any other link type keeps the starting value of true.
        /// </summary>
        public static List<WorkFlowItemConstruct> FindBooleanAnswerLink(this WorkFlowConstruct theWorkflow, string WorkFlowItemID, bool BooleanResult)
        {
            List<WorkFlowItemConstruct> TheList = new List<WorkFlowItemConstruct>();
            List<WorkFlowLinkConstruct> TheLinks = theWorkflow.ItemIDToOutboundLinks[WorkFlowItemID];
            foreach (WorkFlowLinkConstruct theLink in TheLinks)
            {
                bool IsValueTrueLike = true;
                switch (theLink.LinkType)
                {
                    case LinkType.Failure:
                        IsValueTrueLike = false;
                        break;
                    case LinkType.Success:
                        IsValueTrueLike = true;
                        break;
                    case LinkType.Answer:
                        // Answer links are read case-insensitively through ToUpper, and for these
                        // links Value must not be null. For example, "yes" becomes "YES" and
                        // counts as true. "No" or "0" match none of the true forms, so they count
                        // as false and are followed only when BooleanResult is false.
                        string val = theLink.Value.ToUpper();
                        if (theLink.Value == bool.TrueString || val == "YES" || val == "1" || val == "Y" || val == "TRUE" || val == "T")
                            IsValueTrueLike = true;
                        else
                            IsValueTrueLike = false;
                        break;
                }

                if (IsValueTrueLike == BooleanResult)
                {
                    string DestinationID = theLink.DestinationID;
                    if (!string.IsNullOrEmpty(DestinationID))
                    {
                        WorkFlowItemConstruct foundWorkFlowItem = theWorkflow.ItemIDToItem[DestinationID];
                        TheList.Add(foundWorkFlowItem);
                    }
                }
            }
            return TheList;
        }

        public static List<WorkFlowItemConstruct> GetParentlessTriggers(this WorkFlowConstruct theWorkflow)
        {
            // An empty TriggerID switches off the ConstructID filter, so every trigger without
            // inbound links is returned.
            return GetParentlessTriggers(theWorkflow, string.Empty);
        }

        /// <summary>
        /// A trigger qualifies only when its inbound-link list is empty. When TriggerID is given,
        /// it is compared against the trigger's ConstructID, not its ID.
        /// </summary>
        public static List<WorkFlowItemConstruct> GetParentlessTriggers(this WorkFlowConstruct theWorkflow, string TriggerID)
        {
            List<WorkFlowItemConstruct> TheList = new List<WorkFlowItemConstruct>();
            foreach (WorkFlowItemConstruct t in theWorkflow.Triggers)
            {
                bool foundLink = false;
                // does this have any links to it from other places?
                List<WorkFlowLinkConstruct> theLinks = theWorkflow.TriggerItemIDToInboundLinks[t.ID];
                if (theLinks.Count > 0)
                    foundLink = true;

                if (!foundLink)
                {
                    if (string.IsNullOrEmpty(TriggerID) || (!string.IsNullOrEmpty(TriggerID) && TriggerID == t.ConstructID))
                    {
                        TheList.Add(t);
                    }
                }
            }

            return TheList;
        }

        /// <summary>
        /// returns a list of constructs that do not have inbound links
        /// </summary>
        /// <param name="theWorkflow"></param>
        /// <returns></returns>
        public static List<WorkFlowItemConstruct> GetParentlessConstructs(this WorkFlowConstruct theWorkflow)
        {
            List<WorkFlowItemConstruct> TheList = new List<WorkFlowItemConstruct>();
            foreach (WorkFlowItemConstruct t in theWorkflow.Items)
            {
                bool foundLink = false;
                // Triggers are skipped here even when they have no inbound links, so finding
                // starting triggers needs GetParentlessTriggers.
                if (t.ConstructType != ConstructType.TriggerConstruct)
                {
                    // does this have any links to it from other places?
                    List<WorkFlowLinkConstruct> theLinks = theWorkflow.ItemIDToInboundLinks[t.ID];
                    if (theLinks.Count > 0)
                        foundLink = true;

                    if (!foundLink)
                        TheList.Add(t);
                }
            }
            return TheList;
        }

        /// <summary>
        /// The outbound links come from the trigger map or the item map, depending on the parent's
        /// ConstructType. A destination ID found in both item and trigger maps is added twice, and
        /// one found in neither is silently dropped.
        /// </summary>
        public static List<WorkFlowItemConstruct> GetChildConstructs(this WorkFlowConstruct theWorkflow, WorkFlowItemConstruct ParentConstruct, bool OnlySuccessAndTrueLinks)
        {
            List<WorkFlowItemConstruct> TheList = new List<WorkFlowItemConstruct>();
            List<WorkFlowLinkConstruct> TheLinks = null;

            if (ParentConstruct.ConstructType == ConstructType.TriggerConstruct)
                TheLinks = theWorkflow.TriggerItemIDToOutboundLinks[ParentConstruct.ID];
            else
                TheLinks = theWorkflow.ItemIDToOutboundLinks[ParentConstruct.ID];

            foreach (WorkFlowLinkConstruct theLink in TheLinks)
            {
                // With the filter on, Success links pass, and so does every Answer link whose
                // ResultType is Boolean, whatever its Value holds. Failure links and non-boolean
                // Answer links are dropped.
                bool addLink = (theLink.LinkType == LinkType.Answer && theLink.ResultType == ResultType.Boolean);
                if (!OnlySuccessAndTrueLinks || (OnlySuccessAndTrueLinks && ((theLink.LinkType == LinkType.Success || addLink) == true)))
                {
                    string DestinationID = theLink.DestinationID;
                    WorkFlowItemConstruct foundWorkFlowItem = null;
                    if (!string.IsNullOrEmpty(DestinationID))
                    {
                        if (theWorkflow.ItemIDToItem.ContainsKey(DestinationID))
                        {
                            foundWorkFlowItem = theWorkflow.ItemIDToItem[DestinationID];
                            TheList.Add(foundWorkFlowItem);
                        }

                        if (theWorkflow.TriggerItemIDToTriggerItem.ContainsKey(DestinationID))
                        {
                            foundWorkFlowItem = theWorkflow.TriggerItemIDToTriggerItem[DestinationID];
                            TheList.Add(foundWorkFlowItem);
                        }
                    }
                }
            }
            return TheList;
        }

        /// <summary>
        /// Mirror of GetChildConstructs that follows inbound links to their SourceID. When the
        /// filter is on, only Success links count, and unlike the child version, Answer links are
        /// never let through.
        /// </summary>
        public static List<WorkFlowItemConstruct> GetParentConstructs(this WorkFlowConstruct theWorkflow, WorkFlowItemConstruct ChildConstruct, bool OnlySuccessLinks)
        {
            List<WorkFlowItemConstruct> TheList = new List<WorkFlowItemConstruct>();
            List<WorkFlowLinkConstruct> TheLinks = null;

            if (ChildConstruct.ConstructType == ConstructType.TriggerConstruct)
                TheLinks = theWorkflow.TriggerItemIDToInboundLinks[ChildConstruct.ID];
            else
                TheLinks = theWorkflow.ItemIDToInboundLinks[ChildConstruct.ID];

            foreach (WorkFlowLinkConstruct theLink in TheLinks)
            {
                if ((OnlySuccessLinks && theLink.LinkType == LinkType.Success) || !OnlySuccessLinks)
                {
                    string SourceID = theLink.SourceID;
                    WorkFlowItemConstruct foundWorkFlowItem = null;
                    if (theWorkflow.ItemIDToItem.ContainsKey(SourceID))
                    {
                        foundWorkFlowItem = theWorkflow.ItemIDToItem[SourceID];
                        TheList.Add(foundWorkFlowItem);
                    }
                    if (theWorkflow.TriggerItemIDToTriggerItem.ContainsKey(SourceID))
                    {
                        foundWorkFlowItem = theWorkflow.TriggerItemIDToTriggerItem[SourceID];
                        TheList.Add(foundWorkFlowItem);
                    }
                }
            }
            return TheList;
        }

        /// <summary>
        /// Keeps the WaitConstruct items in the order of theWorkflow.Items. Triggers are not in
        /// Items, so they are never returned.
        /// </summary>
        public static List<WorkFlowItemConstruct> GetWaitItems(this WorkFlowConstruct theWorkflow)
        {
            List<WorkFlowItemConstruct> TheList = new List<WorkFlowItemConstruct>();
            foreach (WorkFlowItemConstruct Item in theWorkflow.Items)
                if (Item.ConstructType == ConstructType.WaitConstruct)
                    TheList.Add(Item);
            return TheList;
        }

        // this function is used to determine whether the incoming item (from Belvenex) is a trigger that does not
        // have parents. the resolution timer will start executing workflows that have parentless triggers, so we need
        // to know if we are executing a trigger that was at the front of the workflow.
        public static bool IsTriggerAParentlessTrigger(this WorkFlowConstruct theWorkflow, string WorkflowTriggerItemID)
        {
            // A missing ID is treated as not parentless.
            if (string.IsNullOrEmpty(WorkflowTriggerItemID))
                return false;

            // Checks every link in the workflow rather than the inbound map, so an ID that appears
            // nowhere still returns true. For example, with links A→B and B→C, "A" returns true
            // and "C" returns false.
            foreach (WorkFlowLinkConstruct theLink in theWorkflow.Links)
                if (theLink.DestinationID == WorkflowTriggerItemID)
                    return false;

            return true;
        }
    }
}
