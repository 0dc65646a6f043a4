#nullable enable
using System;

namespace Privobex.Diagnostics;

/// <summary>
/// Helpers that write to an <see cref="ILogSink"/>; a source that is not an <see cref="ILogSink"/> writes to <see cref="Logger"/> under its type name.
/// </summary>
public static class LogSink
{
    public static void Log(this ILogSink sink, MessageLevel level, string message, string? details = null) => sink.Log(new LogMessageEventArgs(level, message, null, details));

    public static void LogDebug(this ILogSink sink, string message, string? details = null) => sink.Log(MessageLevel.Debug, message, details);
    public static void LogInformation(this ILogSink sink, string message, string? details = null) => sink.Log(MessageLevel.Information, message, details);
    public static void LogWarning(this ILogSink sink, string message, string? details = null) => sink.Log(MessageLevel.Warning, message, details);
    public static void LogError(this ILogSink sink, string message, Exception? exception = null) => sink.Log(MessageLevel.Error, message, exception?.ToString());
    public static void LogError(this ILogSink sink, Exception exception) => sink.LogError(exception.Message, exception);

    public static void LogDebug(object source, string message) => Write(source, MessageLevel.Debug, message, null);
    public static void LogWarning(object source, string message) => Write(source, MessageLevel.Warning, message, null);
    public static void LogError(object source, string message, Exception? exception = null) => Write(source, MessageLevel.Error, message, exception?.ToString());
    public static void LogError(object source, Exception exception) => Write(source, MessageLevel.Error, exception.Message, exception.ToString());

    private static void Write(object source, MessageLevel level, string message, string? details)
    {
        if (source is ILogSink sink)
            sink.Log(level, message, details);
        else
            Logger.Log(level, message, source?.GetType().Name, details);
    }
}
