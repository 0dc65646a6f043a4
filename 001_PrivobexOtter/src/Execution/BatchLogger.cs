/*
 * Turns diagnostic messages into scoped execution log entry records and passes them to the data
 * context's execution log procedures, with one synchronous and one asynchronous path. Message text
 * is stored as UTF-8 bytes and the level as its integer value.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Diagnostics;
using static Privobex.Otter.Data.DB;
using static Privobex.Otter.Data.TableTypes;

namespace Privobex.Otter.Execution;

public static class BatchLogger
{
    /// <summary>
    /// Numbers messages by position (1, 2, 3, …) and forwards startSequence unchanged. Select is
    /// lazy, so each record's timestamp is the UTC time at which the data call enumerates it, not
    /// the time the message was logged.
    /// </summary>
    public static void WriteLogMessages(Context db, int executionId, int scopeSequence, IEnumerable<IMessage> messages, int? startSequence = null)
    {
        db.Executions_AddLogEntries(
            executionId,
            scopeSequence,
            messages.Select((m, i) => GetSqlDataRecord(i + 1, m)),
            startSequence
        );
    }

    /// <summary>
    /// Keeps each message's own sequence number and timestamp, and always passes 0 as the start
    /// sequence.
    /// </summary>
    public static Task WriteLogMessagesAsync(Context db, int executionId, int scopeSequence, IEnumerable<IExecutionLogMessage> messages)
    {
        return db.Executions_AddLogEntriesAsync(
            executionId,
            scopeSequence,
            messages.Select(GetSqlDataRecord),
            0
        );
    }

    private static ScopedExecutionLogEntry GetSqlDataRecord(int sequence, IMessage message)
    {
        return new ScopedExecutionLogEntry
        {
            LogEntry_Sequence = sequence,
            LogEntry_Level = (int)message.Level,
            LogEntry_Text = PrivobexLib.UTF8Encoding.GetBytes(message.Message),
            LogEntry_Date = DateTime.UtcNow
        };
    }

    private static ScopedExecutionLogEntry GetSqlDataRecord(IExecutionLogMessage message)
    {
        return new ScopedExecutionLogEntry
        {
            LogEntry_Sequence = message.Sequence,
            LogEntry_Level = (int)message.Level,
            LogEntry_Text = PrivobexLib.UTF8Encoding.GetBytes(message.Message),
            LogEntry_Date = message.DateTime
        };
    }
}
