namespace System.Web.UI.WebControls;

/// <summary>
/// A control made of child controls, which it creates before they are needed.
/// </summary>
public abstract class CompositeControl : WebControl, INamingContainer
{
    public override ControlCollection Controls
    {
        get
        {
            this.EnsureChildControls();
            return base.Controls;
        }
    }

    protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Div;

    protected override void Render(HtmlTextWriter writer)
    {
        this.EnsureChildControls();
        base.Render(writer);
    }
}
