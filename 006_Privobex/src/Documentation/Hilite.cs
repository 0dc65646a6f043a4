#nullable enable
using System.Net;
using System.Text;

namespace Privobex.Documentation;

/// <summary>
/// A highlighted value in a <see cref="RichDescription"/>.
/// </summary>
public class Hilite(string? text) : IDescriptionContent
{
    public string Text { get; } = text ?? string.Empty;

    /// <summary>
    /// The text is HTML-encoded so markup characters in a value show as text; WriteText appends it
    /// unchanged.
    /// </summary>
    void IDescriptionContent.WriteHtml(StringBuilder buffer) => buffer.Append("<span class=\"hilite\">").Append(WebUtility.HtmlEncode(this.Text)).Append("</span>");
    void IDescriptionContent.WriteText(StringBuilder buffer) => buffer.Append(this.Text);

    public override string ToString() => this.Text;
}
