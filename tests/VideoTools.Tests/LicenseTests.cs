using ActivationMarkup;

namespace VideoTools.Tests;

public class LicenseTests
{
    [Fact]
    public void ExpiredLicenseIsToldThatItHasExpired()
    {
        // The Expired status alone decides the message shown.
        Assert.Equal("授权已到期，请联系发行方续期。", new CloudLicense(ActivationStatus.Expired).Message);
    }
}
