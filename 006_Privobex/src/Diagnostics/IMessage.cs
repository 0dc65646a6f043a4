#nullable enable
namespace Privobex.Diagnostics;

public interface IMessage
{
    MessageLevel Level { get; }
    string Message { get; }
    string? Category { get; }
    string? Details { get; }
    /// <summary>
    /// What the message is about (e.g. a server or job), for messengers that record it.
    /// </summary>
    object? ContextData { get; }
}
