// Placeholder until the owner's type lands on main.
namespace System.Web.UI.WebControls;

public abstract class BaseValidator : WebControl
{
    public string Text { get; set; }
    public ValidatorDisplay Display { get; set; }
    public string ControlToValidate { get; set; }
}
