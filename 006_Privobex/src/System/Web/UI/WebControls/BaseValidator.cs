namespace System.Web.UI.WebControls;

/// <summary>
/// The message element of a validation rule for another control; the page's validation script
/// checks the rule in the browser and shows the message when it fails.
/// </summary>
public abstract class BaseValidator : WebControl
{
    public string Text { get; set; }
    public ValidatorDisplay Display { get; set; } = ValidatorDisplay.Static;
    public string ControlToValidate { get; set; }

    protected abstract string RuleName { get; }

    protected override void AddAttributesToRender(HtmlTextWriter writer)
    {
        var target = this.NamingContainer?.FindControl(this.ControlToValidate) ?? this.Parent;
        writer.AddAttribute("data-validator", this.RuleName);
        writer.AddAttribute("data-controltovalidate", target?.ClientID ?? this.ControlToValidate);
        writer.AddAttribute("style", this.Display == ValidatorDisplay.Static ? "visibility:hidden" : "display:none");
        base.AddAttributesToRender(writer);
    }
    protected override void RenderContents(HtmlTextWriter writer) => writer.WriteEncodedText(this.Text);
}
