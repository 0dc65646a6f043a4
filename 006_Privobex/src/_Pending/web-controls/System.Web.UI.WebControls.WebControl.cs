// Placeholder until the owner's type lands on main.
namespace System.Web.UI.WebControls;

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
        foreach (string key in this.Attributes.Keys)
            writer.AddAttribute(key, this.Attributes[key]);
    }
    protected override void Render(HtmlTextWriter writer)
    {
        this.AddAttributesToRender(writer);
        writer.RenderBeginTag(this.TagKey);
        this.RenderChildren(writer);
        writer.RenderEndTag();
    }
}
