#nullable enable
using System.Reflection;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// Runs a static (or serializable instance) method on the agent's machine and returns its result.
/// </summary>
public interface IRemoteMethodExecuter
{
    Task<object?> InvokeMethodAsync(MethodBase method, object? instance, object?[] parameters);
}
