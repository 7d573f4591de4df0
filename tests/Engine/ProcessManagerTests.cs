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
            theManager.OnSendPauseProcessRequest += Instance => Requests.Add("pause " + Instance.InstanceID);
            theManager.OnSendResumeProcessRequest += Instance => Requests.Add("resume " + Instance.InstanceID);
            theManager.StartProcess("P1", new ProcessConstruct(), new AgentConstruct(), new AgentPropertiesConstruct(), string.Empty, string.Empty, null, false);

            theManager.PauseProcess("P1");
            theManager.ResumeProcess("P1");
            theManager.PauseProcess("unknown");

            Assert.Equal(new[] { "pause P1", "resume P1" }, Requests);
        }
    }
}
