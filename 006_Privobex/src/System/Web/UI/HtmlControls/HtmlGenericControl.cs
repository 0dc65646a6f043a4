namespace System.Web.UI.HtmlControls;

/// <summary>
/// An element of any tag whose content is its children, or the given HTML or text.
/// </summary>
public class HtmlGenericControl : Control
{
    private string innerHtml;

    public HtmlGenericControl()
        : this("span")
    {
    }
    public HtmlGenericControl(string tagName) => this.TagName = tagName;

    public string TagName { get; set; }
    public AttributeCollection Attributes { get; } = new();
    public string InnerHtml
    {
        get => this.innerHtml;
        set
        {
            this.Controls.Clear();
            this.innerHtml = value;
        }
    }
    public string InnerText
    {
        get => HttpUtility.HtmlDecode(this.innerHtml);
        set => this.InnerHtml = HttpUtility.HtmlEncode(value);
    }

    protected override void Render(HtmlTextWriter writer)
    {
        if (this.ID != null)
            writer.AddAttribute("id", this.ClientID);
        foreach (string key in this.Attributes.Keys)
            writer.AddAttribute(key, this.Attributes[key]);

        writer.RenderBeginTag(this.TagName);
        if (this.innerHtml != null)
            writer.Write(this.innerHtml);
        else
            this.RenderChildren(writer);
        writer.RenderEndTag();
    }
}
