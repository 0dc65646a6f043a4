// Placeholder until the owner's type lands on main.
namespace Privobex.Extensibility.UserDirectories;

public interface IUserDirectoryUser
{
    string Name { get; }
}
