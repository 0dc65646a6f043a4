// Placeholder until the owner's type lands on main.
namespace Privobex.Security;

public readonly struct ScopedTask
{
}
