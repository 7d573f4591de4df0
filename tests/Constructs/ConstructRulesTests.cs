using BelveNex.Constructs.v11;
using BelveNex.Utilities.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Constructs
{
    public class ConstructRulesTests
    {
        [Fact]
        public void RunResultsAndItemStatusesTranslateBothWays()
        {
            Assert.Equal(WorkFlowItemExecutionStatus.Success, BelvenexConstants.TranslateEnums(AutomationObjectRunResultType.DONE));
            Assert.Equal(WorkFlowItemExecutionStatus.NotRun, BelvenexConstants.TranslateEnums(AutomationObjectRunResultType.FAILED_TO_START));
            Assert.Equal(AutomationObjectRunResultType.Success, BelvenexConstants.TranslateEnums(WorkFlowItemExecutionStatus.EndSuccess));
            Assert.Equal(AutomationObjectRunResultType.Failure, BelvenexConstants.TranslateEnums(BelvenexConstants.TranslateEnums(AutomationObjectRunResultType.FAILED)));
        }

        [Fact]
        public void PasswordIsStoredCipheredAndReCipheredFromOldText()
        {
            UserConstruct stored = new UserConstruct { CipherPassword = "s3cret" };
            stored.Password = stored.CipherPassword;
            Assert.StartsWith(StringManager.GetEncryptionHeaderOfMostAdvanced(), stored.CipherPassword);
            Assert.True(stored.ValidatePassword("s3cret"));
            Assert.False(stored.ValidatePassword("S3cret"));
        }
    }
}
