using System.Threading;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A host that provides locks shared by all executions, for with lock = !name blocks.
/// </summary>
public interface IGlobalLockProvider
{
    Task AcquireLockAsync(string lockName, CancellationToken cancellationToken);
    void ReleaseLock(string lockName);
}
