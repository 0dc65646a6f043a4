#nullable enable
using System;

namespace Privobex.Diagnostics;

public sealed class LogMessageEventArgs : EventArgs, IMessage
{
    /// <summary>
    /// Category, details and context data stay null when omitted.
    /// </summary>
    public LogMessageEventArgs(MessageLevel level, string message, string? category = null, string? details = null, object? contextData = null)
    {
        this.Level = level;
        // A null message becomes empty, so Message is never null.
        this.Message = message ?? string.Empty;
        this.Category = category;
        this.Details = details;
        this.ContextData = contextData;
    }

    public MessageLevel Level { get; }
    public string Message { get; }
    public string? Category { get; }
    public string? Details { get; }
    public object? ContextData { get; }
}
