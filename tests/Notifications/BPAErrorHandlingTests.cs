using System.Threading.Tasks;
using BelveNex.Constructs.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Notifications
{
    public class BPAErrorHandlingTests
    {
        [Fact]
        public async Task WorkflowErrorIsMailedThroughTheConfiguredServer()
        {
            using (SmtpSink theSink = new SmtpSink())
            {
                BPAErrorHandling theErrorHandling = new BPAErrorHandling();
                theErrorHandling.EmailFromAddress = "server@example.com";
                theErrorHandling.EmailToAddress = "operator@example.com";
                theErrorHandling.Configuration = new ConfigurationConstruct { EmailServer = "127.0.0.1", EmailPort = theSink.Port };

                theErrorHandling.SendNotificationAboutWorkflowError("Nightly export", "Agent 7 refused the task");

                Assert.Same(theSink.Message, await Task.WhenAny(theSink.Message, Task.Delay(20000)));
                string theMail = await theSink.Message;
                Assert.Contains("Subject: Error report for BelveNex BPA workflow 'Nightly export'", theMail);
                Assert.Contains("Workflow name: Nightly export", theMail);
                Assert.Contains("Agent 7 refused the task", theMail);
            }
        }
    }
}
