// Placeholder until the owner's type lands on main.
namespace Privobex;

public interface IUserDirectoryPrincipal
{
    string Name { get; }
    string DisplayName { get; }
}
