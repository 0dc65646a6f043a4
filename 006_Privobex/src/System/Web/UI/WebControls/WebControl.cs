namespace System.Web.UI.WebControls;

/// <summary>
/// A control rendered as one element (TagKey) with its ID, class, width and attributes.
/// </summary>
public class WebControl : Control, IAttributeAccessor
{
    public AttributeCollection Attributes { get; } = new();
    public virtual string CssClass { get; set; }
    public virtual Unit Width { get; set; }
    protected virtual HtmlTextWriterTag TagKey => HtmlTextWriterTag.Span;

    string IAttributeAccessor.GetAttribute(string key) => this.Attributes[key];
    void IAttributeAccessor.SetAttribute(string key, string value) => this.Attributes[key] = value;

    protected virtual void AddAttributesToRender(HtmlTextWriter writer)
    {
        if (this.ID != null)
            writer.AddAttribute("id", this.ClientID);
        if (!string.IsNullOrEmpty(this.CssClass))
            writer.AddAttribute("class", this.CssClass);
        if (!this.Width.IsEmpty)
            writer.AddAttribute("style", "width:" + this.Width);
        foreach (string key in this.Attributes.Keys)
            writer.AddAttribute(key, this.Attributes[key]);
    }
    protected override void Render(HtmlTextWriter writer)
    {
        this.AddAttributesToRender(writer);
        writer.RenderBeginTag(this.TagKey);
        this.RenderContents(writer);
        writer.RenderEndTag();
    }
    protected virtual void RenderContents(HtmlTextWriter writer) => this.RenderChildren(writer);
}
