using System.Threading.Tasks;
using GalsaZa.FileSystem.License;
using Xunit;

namespace GalsaZa.FileSystem.Tests
{
    public class LicenseTests
    {
        [Fact]
        public async Task EmptyLicenseIsRefusedWithoutTrial()
        {
            // An empty key throws rather than starting a trial.
            await Assert.ThrowsAsync<InvalidLicenseException>(() => LicenseValidator.CheckLicenseIsValidAsync(string.Empty));
        }

        [Theory]
        [InlineData("made-up-licence-key")]
        [InlineData("<License><Data><Product>X</Product></Data><Signature>AAAA</Signature></License>")]
        public async Task MadeUpLicenseIsRefused(string license)
        {
            await Assert.ThrowsAsync<InvalidLicenseException>(() => LicenseValidator.CheckLicenseIsValidAsync(license));
        }
    }
}
