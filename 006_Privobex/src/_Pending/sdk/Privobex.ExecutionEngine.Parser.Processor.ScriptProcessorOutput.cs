// Placeholder until the owner's type lands on main.
namespace Privobex.ExecutionEngine.Parser.Processor;

public sealed class ScriptProcessorOutput
{
}
