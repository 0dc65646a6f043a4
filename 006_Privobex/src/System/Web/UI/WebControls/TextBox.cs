using System.Collections.Specialized;

namespace System.Web.UI.WebControls;

/// <summary>
/// A text input, password input or text area whose posted value becomes its Text.
/// </summary>
public class TextBox : WebControl, ITextControl, IPostBackDataHandler
{
    public virtual string Text { get; set; } = string.Empty;
    public virtual TextBoxMode TextMode { get; set; }
    public virtual bool ReadOnly { get; set; }
    public virtual int MaxLength { get; set; }
    public virtual int Rows { get; set; }

    protected override HtmlTextWriterTag TagKey => this.TextMode == TextBoxMode.MultiLine ? HtmlTextWriterTag.Textarea : HtmlTextWriterTag.Input;

    protected override void AddAttributesToRender(HtmlTextWriter writer)
    {
        writer.AddAttribute("name", this.UniqueID);
        if (this.TextMode != TextBoxMode.MultiLine)
        {
            writer.AddAttribute("type", this.TextMode == TextBoxMode.Password ? "password" : "text");
            if (this.TextMode != TextBoxMode.Password && !string.IsNullOrEmpty(this.Text))
                writer.AddAttribute("value", this.Text);
            if (this.MaxLength > 0)
                writer.AddAttribute("maxlength", this.MaxLength.ToString());
        }
        else if (this.Rows > 0)
        {
            writer.AddAttribute("rows", this.Rows.ToString());
        }
        if (this.ReadOnly)
            writer.AddAttribute("readonly", "readonly");

        base.AddAttributesToRender(writer);
    }
    protected override void RenderContents(HtmlTextWriter writer)
    {
        if (this.TextMode == TextBoxMode.MultiLine)
            writer.WriteEncodedText(this.Text);
    }

    bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
    {
        var value = postCollection[postDataKey];
        if (value == null || this.ReadOnly || value == this.Text)
            return false;

        this.Text = value;
        return true;
    }
    void IPostBackDataHandler.RaisePostDataChangedEvent()
    {
    }
}
