using Xunit;
namespace BelveNex.BPAServer.Execution.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Runs() { Assert.Equal(PendingMessageType.Stop, (PendingMessageType)2); }
    }
}
