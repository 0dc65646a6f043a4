// Placeholder until the owner's type lands on main.
namespace Privobex.ExecutionEngine.Executer;

public interface IRuntimeVariable
{
}
