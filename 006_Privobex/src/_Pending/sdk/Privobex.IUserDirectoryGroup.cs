// Placeholder until the owner's type lands on main.
namespace Privobex;

public interface IUserDirectoryGroup : IUserDirectoryPrincipal
{
}
