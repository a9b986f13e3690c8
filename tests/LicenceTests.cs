using VelreRa.DB;
using Xunit;

namespace VelreRa.Tests
{
    public class LicenceTests
    {
        /// <summary>L1: an empty key decrypts to no entries; text that is not base64 throws inside and is refused.</summary>
        [Theory]
        [InlineData("")]
        [InlineData("not base64!")]
        public void ProductKeyIsRefused(string key)
        {
            Assert.False(VelreRaLog.BeldevelCTIServiceLog.Productkey.isProducKeyValid(key));
        }

        /// <summary>L2 as it stands: the web check no longer calls out and accepts the request it builds.</summary>
        [Fact]
        public void LicenseInfoAcceptsTheRequestItBuilds()
        {
            Assert.True(BeldevelDB.LicenseInfo("", "session|127.0.0.1"));
        }
    }
}
