// Placeholder until the owner's type lands on main.
namespace Privobex.Documentation;

public sealed class Hilite
{
    public Hilite(object content)
    {
    }
}
