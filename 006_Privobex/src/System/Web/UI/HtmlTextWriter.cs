using System.Collections.Generic;
using System.IO;
using Privobex.Web;

namespace System.Web.UI;

/// <summary>
/// The Web Forms writer API over SlimHtmlTextWriter: attributes are queued with AddAttribute and
/// written by the next RenderBeginTag.
/// </summary>
public class HtmlTextWriter : SlimHtmlTextWriter
{
    private readonly List<KeyValuePair<string, string>> pendingAttributes = new();

    public HtmlTextWriter(TextWriter writer)
        : base(writer)
    {
    }

    public void AddAttribute(string name, string value) => this.pendingAttributes.Add(new KeyValuePair<string, string>(name, value));
    public void AddAttribute(HtmlTextWriterAttribute key, string value) => this.AddAttribute(key.ToString().ToLowerInvariant(), value);

    public void RenderBeginTag(HtmlTextWriterTag tag) => this.RenderBeginTag(tag.ToString().ToLowerInvariant());
    public void RenderBeginTag(string tagName)
    {
        this.WriteStartTag(tagName);
        foreach (var attribute in this.pendingAttributes)
            this.WriteAttribute(attribute.Key, attribute.Value);
        this.pendingAttributes.Clear();
    }
    public void RenderEndTag() => this.WriteEndTag();
}
