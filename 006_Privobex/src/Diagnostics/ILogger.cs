#nullable enable
using System;

namespace Privobex.Diagnostics;

/// <summary>
/// Something that reports its own progress as log messages; <see cref="LogSink"/> provides the LogDebug, LogError, ... helpers.
/// </summary>
public interface ILogger
{
    event EventHandler<LogMessageEventArgs>? MessageLogged;

    void Log(MessageLevel level, string message);
}
