#nullable enable
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Privobex.ExecutionEngine;

/// <summary>
/// A read-only list of script elements, counted by either Count or Length.
/// </summary>
public sealed class ScriptArray<T>(IEnumerable<T>? items) : ReadOnlyCollection<T>(items?.ToList() ?? [])
{
    public int Length => this.Count;
}
