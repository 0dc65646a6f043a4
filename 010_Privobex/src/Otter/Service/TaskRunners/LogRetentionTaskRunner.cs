/*
 * Trims execution history once a day, starting an hour after startup, by keeping only the
 * configured number of most recent executions per server. All executions are loaded and grouped by
 * server. Each group is sorted newest first, and everything past the limit is deleted through the
 * same database context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Service.TaskRunners
{
    [DisplayName("Log Retention")]
    [Description("Purges old log messages based on the configuration settings.")]
    internal sealed class LogRetentionTaskRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromDays(1);
        public override TimeSpan StartupDelay => TimeSpan.FromHours(1);

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            var countPerServer = OtterConfig.Execution.LogRetentionPerServer;
            // A limit of zero or less turns retention off entirely.
            if (countPerServer <= 0)
                return;

            // Groups are keyed by server id, and SortedList visits servers in ascending id order.
            // Executions with no server id are never collected, so they are never deleted here.
            var execInfos = new SortedList<int, List<TinyExecutionInfo>>();

            using (var db = new DB.Context())
            {
                foreach (var execution in db.Executions_GetExecutions())
                {
                    if (execution.Server_Id != null)
                    {
                        if (!execInfos.TryGetValue((int)execution.Server_Id, out var list))
                        {
                            list = new List<TinyExecutionInfo>(1000);
                            execInfos.Add((int)execution.Server_Id, list);
                        }

                        list.Add(new TinyExecutionInfo(execution.Execution_Id, execution.Start_Date));
                    }
                }

                foreach (var exec in execInfos)
                {
                    var execs = exec.Value;

                    // Negating the date comparison sorts newest first, so Skip keeps the newest
                    // entries.
                    execs.Sort((a, b) => -a.Date.CompareTo(b.Date));

                    // With a limit of 3 and five executions on a server, the two oldest by start
                    // date are deleted one at a time.
                    foreach (var info in execs.Skip(countPerServer))
                    {
                        this.LogInformation($"Deleting execution #{info.Id} for server #{exec.Key}...");

                        await db.Executions_DeleteExecutionAsync(info.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Only the id and start date are kept per execution, so full rows are not held in memory
        /// while all executions are grouped.
        /// </summary>
        private readonly struct TinyExecutionInfo
        {
            public TinyExecutionInfo(int id, DateTime date)
            {
                this.Id = id;
                this.Date = date;
            }

            public int Id { get; }
            public DateTime Date { get; }
        }
    }
}
