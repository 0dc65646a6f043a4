#nullable enable
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// A list literal: @(item1, item2).
/// </summary>
public sealed class ArrayTextValue : TextValueFragment
{
    public ArrayTextValue(IEnumerable<TextValueFragment> items)
    {
        // ToList copies the items, so later changes to the source sequence don't reach this
        // literal.
        this.Items = items?.ToList().AsReadOnly() ?? throw new System.ArgumentNullException(nameof(items));
    }

    public IReadOnlyList<TextValueFragment> Items { get; }

    internal override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
    {
        var values = new List<RuntimeValue>(this.Items.Count);
        // Items are evaluated one at a time in written order, so any function side effects happen
        // left to right.
        foreach (var item in this.Items)
            values.Add(await item.EvaluateAsync(context).ConfigureAwait(false));
        return new RuntimeValue(values);
    }

    public override string ToString() => "@(" + string.Join(", ", this.Items.Select(ProcessedString.FormatItem)) + ")";
}
