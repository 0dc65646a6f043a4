namespace Privobex.Diagnostics;

/// <summary>
/// Something that log messages can be written to; <see cref="LogSink"/> provides the LogDebug, LogError, ... helpers.
/// </summary>
public interface ILogSink
{
    void Log(IMessage message);
}
