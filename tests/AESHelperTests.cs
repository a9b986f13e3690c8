/*
 * Checks AESHelper's round trip and its edge rules: encrypted text differs from the input, and
 * both DecryptString and DecryptConnectionString restore it. EncryptString throws on an empty
 * string, DecryptString returns null and "" unchanged, non-Base64 input throws FormatException,
 * and DecryptConnectionString returns a plain connection string as it is.
 */
using System;
using Xunit;

namespace VelreRa.Tests
{
    public class AESHelperTests
    {
        [Fact]
        public void EncryptThenDecryptGivesTheText()
        {
            string encrypted = AESHelper.AESHelper.EncryptString("velrera");
            Assert.NotEqual("velrera", encrypted);
            Assert.Equal("velrera", AESHelper.AESHelper.DecryptString(encrypted));
            Assert.Equal("velrera", AESHelper.AESHelper.DecryptConnectionString(encrypted));
        }

        [Fact]
        public void NullAndEmptyRules()
        {
            Assert.Throws<ArgumentNullException>(() => AESHelper.AESHelper.EncryptString(""));
            Assert.Null(AESHelper.AESHelper.DecryptString(null));
            Assert.Equal("", AESHelper.AESHelper.DecryptString(""));
            Assert.Throws<FormatException>(() => AESHelper.AESHelper.DecryptString("not base64!"));
            Assert.Equal("Data Source=x", AESHelper.AESHelper.DecryptConnectionString("Data Source=x"));
        }
    }
}
