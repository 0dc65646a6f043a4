#nullable enable
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Privobex.Documentation;

/// <summary>
/// A short description made of text and highlighted parts (<see cref="Hilite"/>, <see cref="ListHilite"/>, ...), rendered as HTML or plain text.
/// </summary>
public sealed class RichDescription : IDescriptionContent
{
    /// <summary>
    /// Holds items in the order they were appended; it never holds null.
    /// </summary>
    private readonly List<object> content = [];

    public RichDescription(params object?[] content)
    {
        this.AppendContent(content);
    }

    public void AppendContent(params object?[] content)
    {
        // Null items are skipped, so rendering never has to call ToString on null.
        foreach (var item in content)
        {
            if (item != null)
                this.content.Add(item);
        }
    }

    public string ToHtml()
    {
        var buffer = new StringBuilder();
        this.WriteHtml(buffer);
        return buffer.ToString();
    }
    public override string ToString()
    {
        var buffer = new StringBuilder();
        this.WriteText(buffer);
        return buffer.ToString();
    }

    /// <summary>
    /// These forward to the private writers, so a RichDescription nested in another one or in a
    /// ListHilite keeps its own formatting.
    /// </summary>
    void IDescriptionContent.WriteHtml(StringBuilder buffer) => this.WriteHtml(buffer);
    void IDescriptionContent.WriteText(StringBuilder buffer) => this.WriteText(buffer);

    private void WriteHtml(StringBuilder buffer)
    {
        foreach (var item in this.content)
            DescriptionContent.WriteHtml(buffer, item);
    }
    private void WriteText(StringBuilder buffer)
    {
        foreach (var item in this.content)
            DescriptionContent.WriteText(buffer, item);
    }
}

internal interface IDescriptionContent
{
    void WriteHtml(StringBuilder buffer);
    void WriteText(StringBuilder buffer);
}

internal static class DescriptionContent
{
    /// <summary>
    /// Plain items are HTML-encoded here. Description content writes its own markup and so must
    /// encode its own values. UnprocessedText is a plain item and is encoded too.
    /// </summary>
    public static void WriteHtml(StringBuilder buffer, object item)
    {
        if (item is IDescriptionContent c)
            c.WriteHtml(buffer);
        else
            buffer.Append(WebUtility.HtmlEncode(item.ToString()));
    }
    /// <summary>
    /// In plain text output every item is appended through its ToString, with no encoding.
    /// </summary>
    public static void WriteText(StringBuilder buffer, object item)
    {
        if (item is IDescriptionContent c)
            c.WriteText(buffer);
        else
            buffer.Append(item);
    }
}
