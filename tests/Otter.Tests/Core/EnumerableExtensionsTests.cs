using Privobex.Otter;
using Xunit;

namespace Otter.Tests.Core;

public class EnumerableExtensionsTests
{
    [Fact]
    public void OnlyOneCountsMatchesNotItems()
    {
        Assert.True(new[] { 1, 2, 3 }.OnlyOne(i => i == 2));
        // Two matches give false even though both items are equal. An empty sequence also gives
        // false.
        Assert.False(new[] { 2, 2 }.OnlyOne(i => i == 2));
        Assert.False(new int[0].OnlyOne(i => i == 2));
    }

    [Fact]
    public void TopologicalSortPutsDependenciesFirstAndRejectsCycles()
    {
        var edges = new Dictionary<string, string[]> { ["a"] = ["b"], ["b"] = ["c"], ["c"] = [] };
        Assert.Equal(["c", "b", "a"], new[] { "a" }.TopologicalSort(n => edges[n]));
        edges["c"] = ["a"];
        // ToList enumerates the result. The cycle a → b → c → a is expected to throw once it is
        // enumerated.
        Assert.Throws<InvalidOperationException>(() => new[] { "a" }.TopologicalSort(n => edges[n]).ToList());
    }
}
