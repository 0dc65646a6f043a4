// Placeholder until the owner's type lands on main.
namespace Privobex.Documentation;

public class RichDescription
{
    public RichDescription(params object[] content)
    {
    }
}
