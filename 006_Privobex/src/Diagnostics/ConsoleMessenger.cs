#nullable enable
using System;

namespace Privobex.Diagnostics;

/// <summary>
/// Writes log messages to standard output (errors to standard error).
/// </summary>
public sealed class ConsoleMessenger : IMessenger
{
    private static readonly object consoleLock = new();

    void IMessenger.Initialize()
    {
    }
    void IMessenger.Message(IMessage message)
    {
        // Local time to the second. The category prefix is omitted when empty.
        var text = $"{DateTime.Now:HH:mm:ss} [{message.Level}] {(string.IsNullOrEmpty(message.Category) ? string.Empty : message.Category + ": ")}{message.Message}";
        // One lock across both streams keeps each line whole between concurrent callers.
        lock (consoleLock)
        {
            if (message.Level >= MessageLevel.Error)
                Console.Error.WriteLine(text);
            else
                Console.Out.WriteLine(text);
        }
    }
    void IMessenger.Terminate()
    {
    }
}
