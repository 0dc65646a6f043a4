using System.Security.Cryptography;
using Privobex.Licensing;
using Xunit;

namespace Otter.Tests.Licensing;

public sealed class LicenseValidatorTests
{
    [Fact]
    public void KeyThatCannotBeVerifiedIsInvalid()
    {
        // a well-formed Enterprise key, but its signature bytes are random
        var data = new byte[9 + 64];
        data[0] = 1;
        data[1] = (byte)OtterLicenseType.Enterprise;
        // Only the 64 bytes after the 9-byte header are random, so the key fails on its signature
        // rather than its form.
        RandomNumberGenerator.Fill(data.AsSpan(9));
        // The key is unpadded base64url.
        var key = Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        var status = LicenseValidator.GetOtterKeyStatus(key, "code");

        Assert.Null(status.LicenseKey);
        Assert.False(status.IsLicenseKeyValid);
        Assert.False(status.IsValid);
        Assert.False(status.IsActivationCodeValid);
        Assert.Equal("The license key could not be verified.", status.LicenseKeyStatusDescription);
        // A null key and a null code give an invalid status without throwing.
        Assert.False(LicenseValidator.GetOtterKeyStatus(null, null).IsValid);
    }
}
