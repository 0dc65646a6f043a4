// Placeholder until the owner's type lands on main.
namespace Privobex.ExecutionEngine;

public enum ExecutionStatus
{
    Normal,
    Warning,
    Error,
    Fault
}
