/*
 * Holds one immutable pair of message level and text, both set once by the constructor.
 */
using Privobex.Diagnostics;

namespace Privobex.Otter.WebApplication.Pages.Executions;

internal sealed class ExecutionLogEntry
{
    public ExecutionLogEntry(MessageLevel level, string message)
    {
        this.Level = level;
        this.Message = message;
    }

    public MessageLevel Level { get; }
    public string Message { get; }
}
