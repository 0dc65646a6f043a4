// Placeholder until the owner's type lands on main.
namespace System.Web.UI.WebControls;

public enum ValidationDataType
{
    String,
    Integer,
    Double,
    Date,
    Currency
}
