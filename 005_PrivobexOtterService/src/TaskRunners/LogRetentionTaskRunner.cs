/*
 * Once a day, first running an hour after startup, purges old global log messages and then trims
 * executions per server to a configured count, keeping the newest by start date. Executions with
 * no server are kept in the trim only when they are job ("J") executions, and they are grouped
 * under key 0.
 */
using Privobex.Diagnostics;
using Privobex.Otter.Data;

namespace Privobex.Otter.Service.TaskRunners;

[DisplayName("Log Retention")]
[Description("Purges old log messages based on the configuration settings.")]
internal sealed class LogRetentionTaskRunner : TaskRunner
{
    public override TimeSpan TimedInterval => new(24, 0, 0);
    public override TimeSpan StartupDelay => new(1, 0, 0);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        this.LogDebug("Purging entries from the global log messages table...");

        await DB.LogMessages_PurgeOldMessagesAsync(1000);

        var countPerServer = OtterConfig.Execution.LogRetentionPerServer;
        // A count of zero or less turns off execution pruning; the log purge above has already
        // run.
        if (countPerServer <= 0)
            return;

        var execInfo = new SortedList<int, List<TinyExecutionInfo>>();
        using (var db = new DB.Context())
        {
            foreach (var exec in db.Executions_GetExecutions())
            {
                if (exec.Server_Id == null && exec.ExecutionType_Code != "J")
                    continue;

                if (!execInfo.TryGetValue(exec.Server_Id ?? 0, out var list))
                {
                    list = new List<TinyExecutionInfo>(1000);
                    execInfo.Add(exec.Server_Id ?? 0, list);
                }

                list.Add(new TinyExecutionInfo(exec.Execution_Id, exec.Start_Date));
            }

            foreach (var exec in execInfo)
            {
                var executions = exec.Value;
                // Sorts newest first, so Skip(countPerServer) yields everything older than the
                // newest N. For example, with N = 2 and five executions on a server, the three
                // oldest are deleted.
                executions.Sort((a, b) => -a.Date.CompareTo(b.Date));

                foreach (var exec2 in executions.Skip(countPerServer))
                {
                    this.LogInformation($"Deleting execution #{exec2.Id} for server #{exec.Key}...");
                    await db.Executions_DeleteExecutionAsync(exec2.Id);
                }
            }
        }
    }

    private readonly struct TinyExecutionInfo(int id, DateTime date)
    {

        public int Id => id;
        public DateTime Date => date;
    }
}
