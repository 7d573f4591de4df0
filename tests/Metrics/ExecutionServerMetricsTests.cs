using System;
using System.Diagnostics;
using BelveNex.Messages.WCF;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Metrics
{
    public class ExecutionServerMetricsTests
    {
        [Fact]
        public void GatherMetricsGivesTheProcessWorkingSet()
        {
            ExecutionServerMetrics theMetrics = new ExecutionServerMetrics();
            theMetrics.TotalCPUCounter = MachineMetrics.InitTotalCPUCounter();
            theMetrics.FreeRAMCounter = MachineMetrics.InitFreeRAMCounter();
            theMetrics.GatherMetrics();

            long theWorkingSet = Process.GetCurrentProcess().WorkingSet64;
            Assert.InRange(theMetrics.WorkingSet, theWorkingSet / 2, theWorkingSet * 2);
            Assert.True(theMetrics.FreeRAM > 0);
            theMetrics.CleanUp();
        }
    }
}
