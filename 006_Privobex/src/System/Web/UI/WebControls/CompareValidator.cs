namespace System.Web.UI.WebControls;

public class CompareValidator : BaseValidator
{
    public ValidationDataType Type { get; set; }
    public ValidationCompareOperator Operator { get; set; }

    protected override string RuleName => "compare";

    protected override void AddAttributesToRender(HtmlTextWriter writer)
    {
        writer.AddAttribute("data-type", this.Type.ToString().ToLowerInvariant());
        writer.AddAttribute("data-operator", this.Operator.ToString().ToLowerInvariant());
        base.AddAttributesToRender(writer);
    }
}
