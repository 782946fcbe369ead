using System;
using Xunit;

namespace pcdMagic.Tests
{
    public class LicenceTests
    {
        // A well-formed code: a base64 signature of the key's length followed by the four
        // characters that are signed. Nothing here signs it.
        private static readonly string unsignedCode = Convert.ToBase64String(new byte[48]) + "abcd";

        [Fact]
        public void RefusesCodesThatAreMissingShortMalformedOrUnsigned()
        {
            CryptoFactory cf = CryptoFactory.Instance;
            Assert.False(cf.isValidLicence(null));
            Assert.False(cf.isValidLicence("abcdef"));
            Assert.False(cf.isValidLicence("not base64 at all!abcd"));
            Assert.False(cf.isValidLicence(unsignedCode));
        }

        [Fact]
        public void SavedCodeIsReadTrimmedAndRefusedWhenUnsigned()
        {
            Properties.Settings.Default.licenseCode = "  " + unsignedCode + " \n";
            Assert.False(CryptoFactory.Instance.isValidLicence());
        }
    }
}
