// Placeholder until the owner's type lands on main.
namespace Privobex.Diagnostics;

public enum MessageLevel
{
    Debug = 0,
    Information = 10,
    Warning = 20,
    Error = 30
}
