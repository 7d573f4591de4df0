/*
 * Checks the generated resource designer classes by reflection: every static non-public string
 * property must have text, and each listed formatted key must format with its argument count and
 * contain every placeholder from {0} up to one below that count. The designer is found by name
 * under the ResourceStrings namespace in the assembly that defines PendingMessageType. An empty
 * key list checks only that the texts exist.
 */
using System;
using System.Linq;
using System.Reflection;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests
{
    public class ResourceStringsTests
    {
        #region TESTS

        /// <summary>
        /// Every string a designer reads has a text, and each key that callers pass to
        /// string.Format (listed as Key:ArgumentCount, the fewest arguments any caller passes)
        /// holds {0} up to {ArgumentCount-1} and no placeholder beyond them.
        /// </summary>
        [Theory]
        [InlineData("ExecutionStrings",
            "EvaluationXFinished:1 TheWaitObjectXHasBegunWaiting:1 TheWaitObjectXIsStillWaiting:1 TheWaitObjectXHasFinishedButFailed:1 " +
            "TheWaitObjectXHasFinishedSuccessfully:1 WorkflowResumeFromFailure:1 ErrorReportForBelveNexBPAWorkflow:1 OnlineAndFullyOperational:1 " +
            "CONSTRUCT_ABORTED:2 CONSTRUCT_IDLE:2 CONSTRUCT_INITIALIZING:2 CONSTRUCT_PAUSED:2 CONSTRUCT_RUNNING:2 CONSTRUCT_STOPPED:2 " +
            "CONSTRUCT_END_SUCCESS:2 CONSTRUCT_TIMEDOUT:2 CONSTRUCT_HALTED:2 CONSTRUCT_UNKNOWN:2 " +
            "CONSTRUCT_ABORTED_WITHAGENT:3 CONSTRUCT_END_ERROR1:3 CONSTRUCT_END_ERROR:3 CONSTRUCT_NOTSUPPORTED:3 CONSTRUCT_QUEUED:3 " +
            "CONSTRUCT_RUNNING_WITHAGENT:3 CONSTRUCT_STOPPED_WITHAGENT:3 CONSTRUCT_END_SUCCESS_WITHAGENT:3 " +
            "CONSTRUCT_END_SUCCESS_IGNOREDERROR_NOTRUN:3 CONSTRUCT_END_SUCCESS_IGNOREDERROR_RUNINTERRUPTED:3 " +
            "CONSTRUCT_END_ERROR1_WITHAGENT:4 CONSTRUCT_END_ERROR_BECAUSE_WITHAGENT:4 " +
            "CONSTRUCT_END_SUCCESS_WITHAGENT_IGNOREDERROR_NOTRUN:4 CONSTRUCT_END_SUCCESS_WITHAGENT_IGNOREDERROR_RUNINTERRUPTED:4")]
        [InlineData("WorkflowManagerStrings",
            "TriggeringConditionXExclusion:1 WorkflowXCouldNotBeRunBecauseItIsDisabled:1 WorkflowXExclusion:1 " +
            "WorkflowXCouldNotBeRunBecauseOfInsufficientStaging:1 TriggeringConditionXFromAgentXExclusion:2 " +
            "TriggeringConditionXOnWorkflowXStaging:2 TriggeringConditionXFromAgentXOnWorkflowXStaging:3")]
        [InlineData("ProcessManagerStrings", "")]
        [InlineData("RunningWorkflowInstanceStrings", "")]
        [InlineData("TaskManagerStrings", "")]
        public void EveryKeyHasTextWithTheCallersPlaceholders(string Designer, string FormattedKeys)
        {
            // throwOnError is true, so a wrong designer name fails the test with an exception
            // instead of returning null.
            Type designerType = typeof(PendingMessageType).Assembly.GetType("BelveNex.BPAServer.Execution.ResourceStrings." + Designer, true);
            // Designer properties are internal static; reading each with a null target loads its
            // text. The ResourceManager and Culture properties are dropped by the string type
            // filter.
            var texts = designerType.GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(p => p.PropertyType == typeof(string))
                .ToDictionary(p => p.Name, p => (string)p.GetValue(null));

            Assert.NotEmpty(texts);
            Assert.All(texts, t => Assert.False(string.IsNullOrEmpty(t.Value), t.Key + " has no text"));
            // Entries are separated by spaces; RemoveEmptyEntries makes an empty list yield no
            // entries.
            foreach (string entry in FormattedKeys.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A key missing from the designer throws KeyNotFoundException here and fails the
                // test.
                string text = texts[entry.Split(':')[0]];
                // For "CONSTRUCT_QUEUED:3" the key is CONSTRUCT_QUEUED and the count is 3.
                int argumentCount = int.Parse(entry.Split(':')[1]);

                // The result is discarded: string.Format throws FormatException if the text has a
                // placeholder index at or beyond the count, or malformed braces, which is the
                // "nothing beyond" half of the check.
                string.Format(text, Enumerable.Repeat((object)"x", argumentCount).ToArray());
                for (int i = 0; i < argumentCount; i++)
                {
                    // For a count of 3 the text must hold {0}, {1} and {2} literally, so a
                    // placeholder with a format such as {0:N} does not count here.
                    Assert.True(text.Contains("{" + i + "}"), entry + " lacks {" + i + "}");
                }
            }
        }

        #endregion
    }
}
