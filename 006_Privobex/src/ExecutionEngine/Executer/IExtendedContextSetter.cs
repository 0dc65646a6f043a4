#nullable enable
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A host that may replace the external context on entering a block; null keeps the current one.
/// </summary>
public interface IExtendedContextSetter
{
    Task<object?> GetExternalContextAsync(ScopedStatementBlock block, IExecuterContext currentContext);
}
