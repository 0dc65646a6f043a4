// Placeholder until the owner's type lands on main.
namespace Privobex.Documentation;

public class ExtendedRichDescription
{
    public ExtendedRichDescription(RichDescription shortDescription, RichDescription longDescription = null)
    {
    }
}
