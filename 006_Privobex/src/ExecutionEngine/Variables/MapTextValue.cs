#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// A map literal: %(key1: value1, key2: value2).
/// </summary>
public sealed class MapTextValue : TextValueFragment
{
    public MapTextValue(IEnumerable<KeyValuePair<string, TextValueFragment>> map)
    {
        ArgumentNullException.ThrowIfNull(map);
        // Keys compare ignoring case, so a later key that differs only in case replaces the
        // earlier one: "a" then "A" keeps the last value.
        var values = new Dictionary<string, TextValueFragment>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in map)
            values[pair.Key] = pair.Value;
        this.Map = values;
    }

    public IReadOnlyDictionary<string, TextValueFragment> Map { get; }

    internal override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
    {
        // The evaluated map keeps the same case-insensitive key lookup.
        var values = new Dictionary<string, RuntimeValue>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in this.Map)
            values[pair.Key] = await pair.Value.EvaluateAsync(context).ConfigureAwait(false);
        return new RuntimeValue(values);
    }

    public override string ToString() => "%(" + string.Join(", ", this.Map.Select(p => p.Key + ": " + ProcessedString.FormatItem(p.Value))) + ")";
}
