/*
 * Builds a status snapshot of one execution by combining live progress from the service messenger
 * with part of the execution's stored log. The log query starts first and runs while the service
 * is asked for status. A failed service call becomes a flag rather than an error. The returned
 * sequence is the highest one read, or the given seq when no entries came back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Execution;

namespace Privobex.Otter.WebApplication.Pages.Executions;

internal sealed class ExecutionStatus
{
    public static async Task<ExecutionStatus> GetStatusAsync(int executionId, int seq, bool includeDebug, int? clusterNodeId = null)
    {
        ActiveExecutionStatus status = null;
        bool serviceError = false;

        // Started before the service call so the database read overlaps it; an exception from the
        // log query is not caught here and surfaces at the await below.
        var logsTask = GetLogsAsync(executionId, seq, includeDebug);

        try
        {
            status = await OtterServiceMessenger.GetExecutionStatusAsync(executionId, clusterNodeId);
        }
        catch
        {
            // Any failure leaves status null, so CurrentOperation and PercentComplete come out
            // null.
            serviceError = true;
        }

        var (log, newSeq) = await logsTask.ConfigureAwait(false);

        return new ExecutionStatus(status, log, newSeq, serviceError);
    }

    private static async Task<Tuple<List<ExecutionLogEntry>, int>> GetLogsAsync(int executionId, int seq, bool includeDebug)
    {
        using var db = new DB.Context();

        var logs = await db.Executions_GetPartialExecutionLogAsync(executionId, seq, (YNIndicator)includeDebug).ConfigureAwait(false);

        var list = new List<ExecutionLogEntry>(logs.Count);
        var newSeq = seq;
        // Sorting makes newSeq end at the highest sequence read: for entries 12 and 11, newSeq
        // becomes 12.
        foreach (var item in logs.OrderBy(e => e.LogEntry_Sequence))
        {
            newSeq = item.LogEntry_Sequence;
            list.Add(new ExecutionLogEntry((MessageLevel)item.LogEntry_Level, PrivobexLib.UTF8Encoding.GetString(item.LogEntry_Text)));
        }

        return Tuple.Create(list, newSeq);
    }

    private ExecutionStatus(ActiveExecutionStatus status, List<ExecutionLogEntry> log, int seq, bool serviceError)
    {
        this.CurrentOperation = status?.CurrentOperation;
        this.PercentComplete = status?.OverallPercentComplete;
        this.Log = log.AsReadOnly();
        this.NextMinimumEntrySeq = seq;
        this.ServiceError = serviceError;
    }

    public OperationStatus CurrentOperation { get; }
    public int? PercentComplete { get; }
    public int NextMinimumEntrySeq { get; }
    public IReadOnlyList<ExecutionLogEntry> Log { get; }
    public bool ServiceError { get; }
}
