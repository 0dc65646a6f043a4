// Placeholder until the owner's type lands on main.
namespace System.Web.UI.WebControls;

public class CompareValidator : BaseValidator
{
    public ValidationDataType Type { get; set; }
    public ValidationCompareOperator Operator { get; set; }
}
