namespace System.Web.UI.WebControls;

public class RegularExpressionValidator : BaseValidator
{
    public string ValidationExpression { get; set; }

    protected override string RuleName => "regex";

    protected override void AddAttributesToRender(HtmlTextWriter writer)
    {
        writer.AddAttribute("data-pattern", this.ValidationExpression);
        base.AddAttributesToRender(writer);
    }
}
