using BelveNex.Utilities.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Utilities
{
    public class InfoManagerTests
    {
        private const string DEBUG_FILE = "<BPAS_EXEC><MetricsThreadPriority> Lowest </MetricsThreadPriority></BPAS_EXEC>";

        [Fact]
        public void GetXmlElementValueReadsThePresentElement()
        {
            Assert.Equal("Lowest", InfoManager.GetXmlElementValue(DEBUG_FILE, "MetricsThreadPriority"));
        }

        [Fact]
        public void GetXmlElementValueIsEmptyForAMissingElement()
        {
            Assert.Equal(string.Empty, InfoManager.GetXmlElementValue(DEBUG_FILE, "DisableMetricsThread"));
        }
    }
}
