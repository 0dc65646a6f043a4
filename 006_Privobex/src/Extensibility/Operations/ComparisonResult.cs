#nullable enable
using System.Collections.Generic;
using System.Linq;

namespace Privobex.Extensibility.Operations;

public sealed class ComparisonResult
{
    /// <summary>
    /// Null means no differences. ToList copies the input, so later changes to the source don't
    /// show.
    /// </summary>
    public ComparisonResult(IEnumerable<Difference>? differences) => this.Differences = differences?.ToList() ?? [];

    public static ComparisonResult Identical { get; } = new(null);

    public IReadOnlyList<Difference> Differences { get; }
    public bool AreEqual => this.Differences.Count == 0;
}
