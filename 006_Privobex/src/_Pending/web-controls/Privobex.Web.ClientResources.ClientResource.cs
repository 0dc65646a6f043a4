// Placeholder until the owner's type lands on main.
namespace Privobex.Web.ClientResources;

public abstract class ClientResource
{
}
