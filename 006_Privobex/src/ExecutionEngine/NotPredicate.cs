#nullable enable
namespace Privobex.ExecutionEngine;

/// <summary>
/// !predicate
/// </summary>
public sealed class NotPredicate : Predicate
{
    public NotPredicate(Predicate value)
    {
        this.Value = value ?? throw new System.ArgumentNullException(nameof(value));
    }

    public Predicate Value { get; }

    /// <summary>
    /// The parentheses keep a compound operand whole when the text is read back.
    /// </summary>
    public override string ToString() => "!(" + this.Value + ")";
}
