#nullable enable
namespace Privobex.ExecutionEngine;

/// <summary>
/// A single value as a condition: true unless it evaluates to empty, "false" or "0".
/// </summary>
public sealed class TruePredicate : Predicate
{
    public TruePredicate(string? value)
    {
        this.Value = value ?? string.Empty;
    }

    public string Value { get; }

    public override string ToString() => FormatOperand(this.Value);
}
