using System.Threading.Tasks;

namespace Privobex.Extensibility.Operations;

public interface IExecutingOperation
{
    /// <summary>
    /// Does the operation's work against the server in context.
    /// </summary>
    Task ExecuteAsync(IOperationExecutionContext context);
}
