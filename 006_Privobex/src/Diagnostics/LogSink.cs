#nullable enable
using System;

namespace Privobex.Diagnostics;

/// <summary>
/// Helpers that write to an <see cref="ILogSink"/> or an <see cref="ILogger"/>; a source that is neither writes to <see cref="Logger"/> under its type name.
/// </summary>
public static class LogSink
{
    public static void Log(this ILogSink sink, MessageLevel level, string message, string? details = null) => sink.Log(new LogMessageEventArgs(level, message, null, details));
    /// <summary>
    /// Converts by numeric value, so both enums must keep matching numbers.
    /// </summary>
    public static void Log(this ILogSink sink, ExecutionEngine.LogLevel level, string message) => sink.Log((MessageLevel)(int)level, message);

    public static void LogDebug(this ILogSink sink, string message, string? details = null) => sink.Log(MessageLevel.Debug, message, details);
    public static void LogInformation(this ILogSink sink, string message, string? details = null) => sink.Log(MessageLevel.Information, message, details);
    public static void LogWarning(this ILogSink sink, string message, string? details = null) => sink.Log(MessageLevel.Warning, message, details);
    /// <summary>
    /// The full exception text, stack trace included, becomes the details.
    /// </summary>
    public static void LogError(this ILogSink sink, string message, Exception? exception = null) => sink.Log(MessageLevel.Error, message, exception?.ToString());
    public static void LogError(this ILogSink sink, Exception exception) => sink.LogError(exception.Message, exception);

    public static void LogDebug(this ILogger logger, string message) => logger.Log(MessageLevel.Debug, message);
    public static void LogInformation(this ILogger logger, string message) => logger.Log(MessageLevel.Information, message);
    public static void LogWarning(this ILogger logger, string message) => logger.Log(MessageLevel.Warning, message);
    public static void LogError(this ILogger logger, string message) => logger.Log(MessageLevel.Error, message);

    /// <summary>
    /// For a variable typed object, Write picks the target by runtime type. Statically typed sinks
    /// and loggers bind to the overloads above.
    /// </summary>
    public static void LogDebug(this object source, string message) => Write(source, MessageLevel.Debug, message, null);
    public static void LogWarning(this object source, string message) => Write(source, MessageLevel.Warning, message, null);
    public static void LogError(this object source, string message, Exception? exception = null) => Write(source, MessageLevel.Error, message, exception?.ToString());
    public static void LogError(this object source, Exception exception) => Write(source, MessageLevel.Error, exception.Message, exception.ToString());

    private static void Write(object source, MessageLevel level, string message, string? details)
    {
        // A source implementing both interfaces goes to its sink. The ILogger path passes no
        // details.
        if (source is ILogSink sink)
            sink.Log(level, message, details);
        else if (source is ILogger logger)
            logger.Log(level, message);
        else
            Logger.Log(level, message, source?.GetType().Name, details);
    }
}
