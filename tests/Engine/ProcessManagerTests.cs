/*
 * Drives ProcessManager without an agent: its pause, resume and completion events are caught by
 * lambdas that append to lists, and the tests assert on those lists. Each test starts process "P1"
 * with empty constructs, then calls the manager as the server would and checks which requests or
 * results came out.
 */
using System.Collections.Generic;
using BelveNex.Constructs.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Engine
{
    public class ProcessManagerTests
    {
        [Fact]
        public void PausingAndResumingARunningProcessAskTheServerToTellItsAgent()
        {
            ProcessManager theManager = new ProcessManager();
            List<string> Requests = new List<string>();
            // The instance ID equals the "P1" given to StartProcess, as the expected strings below
            // show.
            theManager.OnSendPauseProcessRequest += Instance => Requests.Add("pause " + Instance.InstanceID);
            theManager.OnSendResumeProcessRequest += Instance => Requests.Add("resume " + Instance.InstanceID);
            theManager.StartProcess("P1", new ProcessConstruct(), new AgentConstruct(), new AgentPropertiesConstruct(), string.Empty, string.Empty, null, false);

            theManager.PauseProcess("P1");
            theManager.ResumeProcess("P1");
            // A pause for an ID that was never started raises no request, so the list stays at two
            // entries.
            theManager.PauseProcess("unknown");

            Assert.Equal(new[] { "pause P1", "resume P1" }, Requests);
        }

        [Fact]
        public void AProcessStoppedBeforeItsAgentRepliedStillReportsItsEnd()
        {
            ProcessManager theManager = new ProcessManager();
            List<AutomationObjectRunResultType> Results = new List<AutomationObjectRunResultType>();
            theManager.OnRunningInstanceCompleted += (Instance, Result) => Results.Add(Result.Result);
            theManager.StartProcess("P1", new ProcessConstruct(), new AgentConstruct(), new AgentPropertiesConstruct(), string.Empty, string.Empty, null, false);

            // As the stop's failsafe does when the agent has not replied to the start.
            theManager.ProcessCompleted("P1", RunTaskResult_t.STOPPED, string.Empty, null, string.Empty);

            // Assert.Single also proves the completion is reported once only, and the failsafe's
            // STOPPED maps to Stopped.
            Assert.Equal(AutomationObjectRunResultType.Stopped, Assert.Single(Results));
        }
    }
}
