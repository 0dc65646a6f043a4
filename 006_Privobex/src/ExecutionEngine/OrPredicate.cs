#nullable enable
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ExecutionEngine;

/// <summary>
/// True when any of the predicates are: a || b || c.
/// </summary>
public sealed class OrPredicate : Predicate
{
    public OrPredicate(IEnumerable<Predicate> values)
    {
        this.Values = values?.ToList().AsReadOnly() ?? throw new System.ArgumentNullException(nameof(values));
    }

    public IReadOnlyList<Predicate> Values { get; }

    public override string ToString() => string.Join(" || ", this.Values.Select(Group));
}
