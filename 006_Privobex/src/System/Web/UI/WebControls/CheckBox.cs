using System.Collections.Specialized;

namespace System.Web.UI.WebControls;

/// <summary>
/// A check box input with an optional label on either side.
/// </summary>
public class CheckBox : WebControl, IPostBackDataHandler
{
    public virtual bool Checked { get; set; }
    public virtual string Text { get; set; }
    public virtual TextAlign TextAlign { get; set; } = TextAlign.Right;
    public AttributeCollection InputAttributes { get; } = new();
    public AttributeCollection LabelAttributes { get; } = new();

    protected override void Render(HtmlTextWriter writer)
    {
        var hasLabel = !string.IsNullOrEmpty(this.Text);
        if (hasLabel)
        {
            foreach (string key in this.LabelAttributes.Keys)
                writer.AddAttribute(key, this.LabelAttributes[key]);
            writer.RenderBeginTag("label");
            if (this.TextAlign == TextAlign.Left)
                writer.WriteEncodedText(this.Text + " ");
        }

        if (this.ID != null)
            writer.AddAttribute("id", this.ClientID);
        foreach (string key in this.InputAttributes.Keys)
            writer.AddAttribute(key, this.InputAttributes[key]);
        writer.AddAttribute("type", "checkbox");
        writer.AddAttribute("name", this.UniqueID);
        if (this.Checked)
            writer.AddAttribute("checked", "checked");
        writer.RenderBeginTag("input");
        writer.RenderEndTag();

        if (hasLabel)
        {
            if (this.TextAlign == TextAlign.Right)
                writer.WriteEncodedText(" " + this.Text);
            writer.RenderEndTag();
        }
    }

    bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
    {
        var isChecked = !string.IsNullOrEmpty(postCollection[postDataKey]);
        var changed = isChecked != this.Checked;
        this.Checked = isChecked;
        return changed;
    }
    void IPostBackDataHandler.RaisePostDataChangedEvent()
    {
    }
}
