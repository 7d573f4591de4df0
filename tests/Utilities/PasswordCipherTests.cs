using BelveNex.Utilities.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Utilities
{
    public class PasswordCipherTests
    {
        [Fact]
        public void EncryptedPasswordIsCurrentAndChecks()
        {
            string cipher = StringManager.EncryptPassword("s3cret");

            Assert.StartsWith(StringManager.GetEncryptionHeaderOfMostAdvanced().ToString(), cipher);
            Assert.DoesNotContain("s3cret", cipher);
            Assert.True(StringManager.ValidatePassword(cipher, "s3cret"));
            Assert.False(StringManager.ValidatePassword(cipher, "S3cret"));
        }
    }
}
