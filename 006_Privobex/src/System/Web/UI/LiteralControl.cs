namespace System.Web.UI;

public class LiteralControl : Control
{
    public LiteralControl()
    {
    }
    public LiteralControl(string text)
    {
        this.Text = text;
    }

    public virtual string Text { get; set; }

    protected override void Render(HtmlTextWriter writer) => writer.Write(this.Text);
}
