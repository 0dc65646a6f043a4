// Placeholder until the owner's type lands on main.
namespace System.Web.UI.WebControls;

public struct Unit
{
    public static implicit operator Unit(int value) => default;
}
