// Placeholder until the owner's type lands on main.
namespace Privobex.Web;

[System.AttributeUsage(System.AttributeTargets.Property)]
public sealed class DisplayIndexAttribute(int displayIndex) : System.Attribute
{
    public int DisplayIndex { get; } = displayIndex;
}
