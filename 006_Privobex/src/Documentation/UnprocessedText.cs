#nullable enable
namespace Privobex.Documentation;

/// <summary>
/// Text in a <see cref="RichDescription"/> that is shown as it is, without highlighting.
/// </summary>
public sealed class UnprocessedText(string? text)
{
    public string Text { get; } = text ?? string.Empty;

    public override string ToString() => this.Text;
}
