// Placeholder until the owner's type lands on main.
namespace Privobex.Web.PageFree;

public abstract partial class SimplePageBase
{
}
