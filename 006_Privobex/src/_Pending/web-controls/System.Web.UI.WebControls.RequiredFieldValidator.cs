// Placeholder until the owner's type lands on main.
namespace System.Web.UI.WebControls;

public class RequiredFieldValidator : BaseValidator
{
}
