using Privobex;
using Privobex.Serialization;
using Xunit;

namespace Otter.Tests.Serialization;

public sealed class SlimBinaryFormatterTests
{
    [Fact]
    public void MarkedTypesRoundTripAndOthersAreRefused()
    {
        var start = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(2));
        // The null NextRunTime and the nested subtask array check nulls and nested marked types.
        var statuses = new[] { new TaskRunnerStatus("Server Checker", start, null, [new TaskRunnerSubtaskStatus("7", start, "Scanning web01...")]) };

        var copy = Assert.IsType<TaskRunnerStatus[]>(SlimBinaryFormatter.DeserializeFromByteArray(SlimBinaryFormatter.SerializeToByteArray(statuses)));

        Assert.Equal("Server Checker", copy[0].TaskRunnerName);
        Assert.Equal(start, copy[0].LastRunTime);
        Assert.Null(copy[0].NextRunTime);
        Assert.Equal("Scanning web01...", copy[0].Subtasks[0].Description);
        // Uri is not a marked type, so serialising it is refused.
        Assert.Throws<InvalidOperationException>(() => SlimBinaryFormatter.SerializeToByteArray(new Uri("http://example")));
    }
}
