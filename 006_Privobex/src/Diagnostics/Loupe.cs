#nullable enable
using System;
using Gibraltar.Agent;

namespace Privobex.Diagnostics;

/// <summary>
/// Passes log messages to the Loupe agent while it is enabled.
/// </summary>
public static class Loupe
{
    private static Func<bool>? isEnabled;

    /// <summary>
    /// True after <see cref="Enable"/> while the condition given to it still holds.
    /// </summary>
    public static bool Enabled
    {
        get
        {
            // Read once into a local so a Shutdown that clears the field after the null check
            // cannot make the call below run on null.
            var check = isEnabled;
            if (check == null)
                return false;

            try
            {
                return check();
            }
            catch
            {
                // A condition that throws counts as disabled, so a faulty check never breaks the
                // code that is logging.
                return false;
            }
        }
    }

    public static void Enable(string productName, string applicationName, Version? applicationVersion, Func<bool>? isEnabled = null)
    {
        Log.StartSession(new SessionCriteria(productName, applicationName, applicationVersion ?? new Version(0, 0)));
        // Without a condition the agent counts as enabled until Shutdown.
        Loupe.isEnabled = isEnabled ?? (static () => true);
    }
    public static void Shutdown()
    {
        if (isEnabled == null)
            return;

        // Cleared before EndSession so Write stops passing messages before the session ends.
        isEnabled = null;
        Log.EndSession();
    }

    internal static void Write(IMessage message)
    {
        if (isEnabled == null)
            return;

        // Every level above Warning maps to Error, and so does any value outside the enum.
        var severity = message.Level switch
        {
            MessageLevel.Debug => LogMessageSeverity.Verbose,
            MessageLevel.Information => LogMessageSeverity.Information,
            MessageLevel.Warning => LogMessageSeverity.Warning,
            _ => LogMessageSeverity.Error
        };

        Log.Write(severity, message.Category ?? PrivobexLib.ApplicationName, message.Message, message.Details);
    }
}
