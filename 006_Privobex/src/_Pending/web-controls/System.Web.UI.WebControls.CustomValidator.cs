// Placeholder until the owner's type lands on main.
namespace System.Web.UI.WebControls;

public class CustomValidator : BaseValidator
{
    public event ServerValidateEventHandler ServerValidate;
}
