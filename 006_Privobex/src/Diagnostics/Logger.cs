#nullable enable
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;

namespace Privobex.Diagnostics;

/// <summary>
/// The application log: every message is passed to each registered <see cref="IMessenger"/> and, when enabled, to Loupe.
/// </summary>
public static class Logger
{
    private static ImmutableArray<IMessenger> messengers = [];
    private static readonly Lock syncLock = new();

    public static void AddMessenger(IMessenger messenger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        lock (syncLock)
        {
            messenger.Initialize();
            messengers = messengers.Add(messenger);
        }
    }
    /// <summary>
    /// Adds a new <typeparamref name="TMessenger"/> unless one is registered already.
    /// </summary>
    public static bool TryAddMessenger<TMessenger>() where TMessenger : IMessenger, new()
    {
        lock (syncLock)
        {
            if (messengers.Any(m => m is TMessenger))
                return false;

            var messenger = new TMessenger();
            messenger.Initialize();
            messengers = messengers.Add(messenger);
            return true;
        }
    }
    public static void ClearMessengers()
    {
        lock (syncLock)
        {
            foreach (var m in messengers)
            {
                try
                {
                    m.Terminate();
                }
                catch
                {
                }
            }

            messengers = [];
        }
    }

    /// <summary>
    /// Returns a message that carries only a category (and context data), to be passed with each message to <see cref="Log(IMessage, IMessage)"/>.
    /// </summary>
    public static IMessage CreateTemplate(string category, object? contextData = null) => new LogMessageEventArgs(MessageLevel.Debug, string.Empty, category, null, contextData);

    public static void Log(IMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        foreach (var m in messengers)
        {
            // a messenger that fails must not stop the others or the caller
            try
            {
                m.Message(message);
            }
            catch
            {
            }
        }

        Loupe.Write(message);
    }
    /// <summary>
    /// Logs <paramref name="message"/>, taking its category and context data from <paramref name="template"/> where it has none.
    /// </summary>
    public static void Log(IMessage message, IMessage template)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(template);
        Log(new LogMessageEventArgs(message.Level, message.Message, message.Category ?? template.Category, message.Details, message.ContextData ?? template.ContextData));
    }
    public static void Log(MessageLevel level, string message, string? category = null, string? details = null, Exception? exception = null)
    {
        Log(new LogMessageEventArgs(level, message, category, details ?? exception?.ToString()));
    }

    public static void Debug(string message) => Log(MessageLevel.Debug, message);
    public static void Warning(string message) => Log(MessageLevel.Warning, message);
    public static void Error(string message) => Log(MessageLevel.Error, message);
}
