using System.Threading;
using System.Threading.Tasks;

namespace ConsoleMan;

/// <summary>
/// A command that runs; its result is the process exit code.
/// </summary>
public interface IConsoleCommand : IConsoleCommandBase
{
    static abstract Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken);
}
