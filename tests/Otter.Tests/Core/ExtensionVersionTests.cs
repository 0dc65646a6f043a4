using Privobex.Otter.Den;
using Xunit;

namespace Otter.Tests.Core;

public class ExtensionVersionTests
{
    [Fact]
    public void UpdateIsAvailableOnlyForANewerRelease()
    {
        var installed = new Version(3, 1, 2, 0);
        Assert.True(ExtensionVersion.TryParse("3.1.3") > installed);
        Assert.False(ExtensionVersion.TryParse("3.1.2") > installed);
        // A prerelease of the installed version does not count as newer.
        Assert.False(ExtensionVersion.TryParse("3.1.2-rc1") > installed);
    }
}
