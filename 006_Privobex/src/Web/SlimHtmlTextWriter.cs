using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Privobex.Web;

/// <summary>
/// Writes HTML to an inner writer. A start tag stays open for attributes until content, another
/// tag or its end tag is written.
/// </summary>
public class SlimHtmlTextWriter : TextWriter
{
    private static readonly HashSet<string> VoidElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr"
    };

    private readonly TextWriter inner;
    private readonly bool closeInner;
    private readonly Stack<string> openTags = new();
    /// <summary>
    /// True while the '&gt;' of the latest start tag is still unwritten, so attributes can still be
    /// appended.
    /// </summary>
    private bool startTagOpen;

    public SlimHtmlTextWriter(TextWriter writer)
        : this(writer, 0, false)
    {
    }
    public SlimHtmlTextWriter(TextWriter writer, int indent, bool closeWriter)
        : base(writer?.FormatProvider)
    {
        this.inner = writer ?? throw new ArgumentNullException(nameof(writer));
        this.Indent = indent;
        this.closeInner = closeWriter;
    }

    public bool DisableFormatting { get; set; }
    public int Indent { get; set; }
    public override Encoding Encoding => this.inner.Encoding;

    public void WriteStartTag(string tagName)
    {
        // Closes any pending start tag first, so a nested tag, as in "<div><span", is written
        // correctly.
        this.CloseStartTag();
        this.inner.Write('<');
        this.inner.Write(tagName);
        this.openTags.Push(tagName);
        this.startTagOpen = true;
    }
    public void WriteAttribute(string name, string value)
    {
        if (!this.startTagOpen)
            throw new InvalidOperationException("Attributes can only be written directly after a start tag.");
        if (value == null)
            return;

        this.inner.Write(' ');
        this.inner.Write(name);
        this.inner.Write("=\"");
        this.inner.Write(WebUtility.HtmlEncode(value));
        this.inner.Write('"');
    }
    public void WriteClassAttribute(string className)
    {
        if (!string.IsNullOrWhiteSpace(className))
            this.WriteAttribute("class", className);
    }
    public void WriteEndTag()
    {
        // Throws InvalidOperationException when no tag is open. End tags close in the reverse
        // order of their start tags.
        var tagName = this.openTags.Pop();
        if (this.startTagOpen)
        {
            this.startTagOpen = false;
            // An element with no content self-closes when it is void ("<br />"); otherwise it gets
            // an explicit end tag ("<div></div>").
            if (VoidElements.Contains(tagName))
            {
                this.inner.Write(" />");
                return;
            }

            this.inner.Write('>');
        }

        this.inner.Write("</");
        this.inner.Write(tagName);
        this.inner.Write('>');
    }
    public void WriteEncodedText(string text)
    {
        if (!string.IsNullOrEmpty(text))
            this.Write(WebUtility.HtmlEncode(text));
    }

    public override void Write(char value)
    {
        this.CloseStartTag();
        this.inner.Write(value);
    }
    public override void Write(string value)
    {
        this.CloseStartTag();
        this.inner.Write(value);
    }
    public override void Write(char[] buffer, int index, int count)
    {
        this.CloseStartTag();
        this.inner.Write(buffer, index, count);
    }
    public override void Flush()
    {
        this.CloseStartTag();
        this.inner.Flush();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Flushed first so a pending '>' reaches the inner writer before it is closed.
            this.Flush();
            if (this.closeInner)
                this.inner.Dispose();
        }

        base.Dispose(disposing);
    }

    private void CloseStartTag()
    {
        if (this.startTagOpen)
        {
            this.startTagOpen = false;
            this.inner.Write('>');
        }
    }
}
