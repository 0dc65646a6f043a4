using Privobex.Otter;
using Privobex.Otter.Data;
using Xunit;

namespace Otter.Tests.Core;

[Collection(DatabaseCollection.Name)]
public class OtterConfigTests
{
    [Fact]
    public void TypedSettingsAreStoredUnderTheirClassNameAndReadBack()
    {
        OtterConfig.Execution.LogRetentionPerServer = 7;
        var until = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        OtterConfig.Diagnostics.LoupeEnabledUntil = until;

        // The setting is stored under "ClassName.Property" as text, here "7".
        Assert.Equal("7", DB.Configuration_GetValue("Execution.LogRetentionPerServer").Value_Text);
        Assert.Equal(7, OtterConfig.Execution.LogRetentionPerServer);
        Assert.Equal(until, OtterConfig.Diagnostics.LoupeEnabledUntil);
        // Loupe counts as enabled while LoupeEnabledUntil lies ahead. Null turns it off.
        Assert.True(OtterConfig.Diagnostics.IsLoupeEnabled());

        OtterConfig.Diagnostics.LoupeEnabledUntil = null;
        Assert.False(OtterConfig.Diagnostics.IsLoupeEnabled());
    }
}
