using BelveNex.Constructs.v11.Licensing;
using BelveNex.Licensing;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Licensing
{
    public class LicensingManagerTests
    {
        [Fact]
        public void NoKeyIsValid()
        {
            LicensingManagerCOMWrapper theLicenseManager = new LicensingManagerCOMWrapper();
            LicenseKeyInfo theInstalled = null;
            theLicenseManager.GetLicenseKeyInfo(ref theInstalled);
            Assert.False(theInstalled.IsKeyValid);
            Assert.NotEmpty(theInstalled.HardwareID);

            LicenseKeyInfo theApplied = null;
            theLicenseManager.ApplyLicenseKey("ABCD-EFGH-IJKL-MNOP", ref theApplied);
            Assert.False(theApplied.IsKeyValid);
            Assert.Equal(theInstalled.LicenseKey, theApplied.LicenseKey);
            Assert.Empty(theLicenseManager.RequestTrialLicenseKey(theInstalled.HardwareID));
        }
    }
}
