// Placeholder until the owner's type lands on main.
namespace Privobex.ExecutionEngine.Executer;

public readonly struct StatementProgress(int? percent, string message)
{
}
