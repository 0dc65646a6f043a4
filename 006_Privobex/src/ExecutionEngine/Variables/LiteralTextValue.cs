#nullable enable
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// Fixed text. Null is kept as empty, and ToString escapes it so it reads back as the same literal.
/// </summary>
public sealed class LiteralTextValue : TextValueFragment
{
    public LiteralTextValue(string? text)
    {
        this.Text = text ?? string.Empty;
    }

    public string Text { get; }

    internal override ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context) => new(new RuntimeValue(this.Text));

    public override string ToString() => ProcessedString.EscapeText(this.Text);
}
