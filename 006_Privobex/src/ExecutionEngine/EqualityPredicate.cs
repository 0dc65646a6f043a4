#nullable enable
namespace Privobex.ExecutionEngine;

/// <summary>
/// value1 == value2, comparing the evaluated values ignoring case.
/// </summary>
public sealed class EqualityPredicate : Predicate
{
    public EqualityPredicate(string? value1, string? value2)
    {
        this.Value1 = value1 ?? string.Empty;
        this.Value2 = value2 ?? string.Empty;
    }

    public string Value1 { get; }
    public string Value2 { get; }

    public override string ToString() => FormatOperand(this.Value1) + " == " + FormatOperand(this.Value2);
}
