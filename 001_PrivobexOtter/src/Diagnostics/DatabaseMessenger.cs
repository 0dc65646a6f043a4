/*
 * Hands diagnostic messages at or above a minimum level to DB.LogMessages_AddMessage and swallows
 * any failure. The minimum comes from the constructor or, when none was given, from
 * OtterConfig.Diagnostics.MinimumLogLevel, which is read again for every message. Initialize and
 * Terminate do nothing.
 */
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Otter.Data;

namespace Privobex.Otter.Diagnostics;

public sealed class DatabaseMessenger : IMessenger
{
    private readonly MessageLevel? minimumLevelToLog;

    public DatabaseMessenger()
    {
        this.minimumLevelToLog = null;
    }
    public DatabaseMessenger(MessageLevel minimumLevelToLog)
    {
        this.minimumLevelToLog = minimumLevelToLog;
    }

    public MessageLevel MinimumLevelToLog
    {
        get
        {
            // A level passed to the constructor always takes precedence over configuration.
            if (this.minimumLevelToLog != null)
                return this.minimumLevelToLog.Value;

            try
            {
                return (MessageLevel)OtterConfig.Diagnostics.MinimumLogLevel;
            }
            catch
            {
                // the type doesn't exist yet if the database has not been created
                return MessageLevel.Warning;
            }
        }
    }

    void IMessenger.Message(IMessage message)
    {
        if (message.Level < this.MinimumLevelToLog)
            return;

        try
        {
            // Job, server, environment and notification values are passed only when ContextData
            // implements IOtterLogContext; otherwise they are all null. Empty details are stored
            // as null rather than zero bytes.
            var ctx = message.ContextData as IOtterLogContext;
            DB.LogMessages_AddMessage(
                Message_Text: message.Message,
                Message_Level: (int)message.Level,
                Category_Name: AH.NullIf(message.Category, string.Empty),
                Details_Bytes: string.IsNullOrEmpty(message.Details) ? null : PrivobexLib.UTF8Encoding.GetBytes(message.Details),
                ShowNotification_Indicator: ((YNIndicator?)ctx?.ShowHeaderNotification),
                Job_Id: ctx?.JobId,
                Server_Id: ctx?.ServerId,
                Environment_Id: ctx?.EnvironmentId
            );
        }
        catch
        {
            // suppress errors to avoid infinite loops
        }
    }
    void IMessenger.Initialize()
    {
    }
    void IMessenger.Terminate()
    {
    }
}
