using Privobex.Diagnostics;

namespace Privobex.Messaging;

/// <summary>
/// A log message of the service, as the service configuration page shows it.
/// </summary>
public sealed class ServiceLogMessage
{
    public ServiceLogMessage(MessageLevel level, string message)
    {
        this.Level = level;
        this.Message = message;
    }

    public MessageLevel Level { get; }
    public string Message { get; }
}
