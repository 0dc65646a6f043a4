namespace System.Web.UI.WebControls;

public class RequiredFieldValidator : BaseValidator
{
    protected override string RuleName => "required";
}
