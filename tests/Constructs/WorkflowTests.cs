/*
 * Checks how WorkFlowConstruct.ParseWorkflow indexes a small workflow and how its queries walk it.
 * The base graph is trigger T to task A to task B over success links. The first test reads the ID
 * maps, link maps, parentless queries and parent and child queries. The second adds an answer
 * branch and a failure branch from A, and checks which children each boolean or string answer
 * selects.
 */
using System.Collections.Generic;
using System.Linq;
using BelveNex.Constructs.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Constructs
{
    public class WorkflowTests
    {
        /// <summary>
        /// Trigger T starts task A; A goes on to task B on success and to nothing else.
        /// </summary>
        private static WorkFlowConstruct TriggerAndTwoTasks()
        {
            WorkFlowConstruct workflow = new WorkFlowConstruct { ID = "W" };
            workflow.Triggers.Add(new WorkFlowTriggerConstruct { ID = "T", ConstructID = "TRIGGER1" });
            workflow.Items.Add(new WorkFlowItemConstruct { ID = "A", ConstructType = ConstructType.Task });
            workflow.Items.Add(new WorkFlowItemConstruct { ID = "B", ConstructType = ConstructType.Task });
            workflow.Links.Add(new WorkFlowLinkConstruct { SourceID = "T", DestinationID = "A", LinkType = LinkType.Success });
            workflow.Links.Add(new WorkFlowLinkConstruct { SourceID = "A", DestinationID = "B", LinkType = LinkType.Success });
            // The maps asserted below are filled by ParseWorkflow. The second test calls it again
            // after adding items and links.
            workflow.ParseWorkflow();
            return workflow;
        }

        private static string[] IDs(List<WorkFlowItemConstruct> Items)
        {
            return Items.Select(i => i.ID).ToArray();
        }

        [Fact]
        public void ParseWorkflowMapsItemsLinksAndEntryPoints()
        {
            WorkFlowConstruct workflow = TriggerAndTwoTasks();

            // Only items are keyed here; trigger T sits in its own map. The keys are sorted
            // because dictionary order is not fixed.
            Assert.Equal(new[] { "A", "B" }, workflow.ItemIDToItem.Keys.OrderBy(k => k));
            Assert.IsType<WorkFlowTriggerConstruct>(workflow.TriggerItemIDToTriggerItem["T"]);
            Assert.Equal("W", workflow.ItemIDToItem["A"].WorkflowID);
            Assert.Equal("A", workflow.TriggerItemIDToOutboundLinks["T"].Single().DestinationID);
            Assert.Equal("T", workflow.ItemIDToInboundLinks["A"].Single().SourceID);
            // B has no outbound links, yet the indexer finds an entry for it, an empty one, as the
            // test expects.
            Assert.Empty(workflow.ItemIDToOutboundLinks["B"]);
            Assert.Empty(workflow.TriggerItemIDToInboundLinks["T"]);

            Assert.Equal(new[] { "T" }, IDs(workflow.GetParentlessTriggers()));
            // No item is parentless: A is reached from T, and B from A.
            Assert.Empty(workflow.GetParentlessConstructs());
            Assert.Equal(new[] { "A" }, IDs(workflow.GetChildConstructs(workflow.TriggerItemIDToTriggerItem["T"], true)));
            Assert.Equal(new[] { "A" }, IDs(workflow.GetParentConstructs(workflow.ItemIDToItem["B"], true)));
            Assert.True(workflow.IsTriggerAParentlessTrigger("T"));
            // A is an item, not a trigger, so it does not count as a parentless trigger.
            Assert.False(workflow.IsTriggerAParentlessTrigger("A"));
        }

        [Fact]
        public void AnswerLinksChooseTheBranch()
        {
            WorkFlowConstruct workflow = TriggerAndTwoTasks();
            workflow.Items.Add(new WorkFlowItemConstruct { ID = "C" });
            workflow.Items.Add(new WorkFlowItemConstruct { ID = "D" });
            workflow.Links.Add(new WorkFlowLinkConstruct { SourceID = "A", DestinationID = "C", LinkType = LinkType.Answer, Value = "yes" });
            workflow.Links.Add(new WorkFlowLinkConstruct { SourceID = "A", DestinationID = "D", LinkType = LinkType.Failure });
            workflow.ParseWorkflow();

            // A true answer follows both the success link to B and the answer link to C; false
            // follows the failure link to D.
            Assert.Equal(new[] { "B", "C" }, IDs(workflow.FindBooleanAnswerLink("A", true)));
            Assert.Equal(new[] { "D" }, IDs(workflow.FindBooleanAnswerLink("A", false)));
            Assert.Equal(new[] { "C" }, IDs(workflow.FindStringAnswerLink("A", "yes")));
            // Matching is case-sensitive: "Yes" does not select the link valued "yes".
            Assert.Empty(workflow.FindStringAnswerLink("A", "Yes"));
            // With true, the children are those on the success and answer links; D, behind the
            // failure link, is left out.
            Assert.Equal(new[] { "B", "C" }, IDs(workflow.GetChildConstructs(workflow.ItemIDToItem["A"], true)));
        }
    }
}
