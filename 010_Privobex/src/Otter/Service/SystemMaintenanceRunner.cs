/*
 * Once a day, when Loupe is enabled, reads SQL index statistics from the database and records each
 * index as a Loupe event metric, then sends the active Loupe session. Rows without an index name
 * are dropped, and every remaining row is wrapped in IndexStatusEventMetric with one shared
 * collection time. When Loupe is disabled, the run does nothing, not even the database query.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gibraltar.Agent;
using Gibraltar.Agent.Metrics;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Otter.Data.DB;
using Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Service
{
    [DisplayName("System Maintenance")]
    [Description("Gathers and automatically corrects configuration and performance issues with Otter.")]
    internal sealed class SystemMaintenanceRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromDays(1);

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            if (Loupe.Enabled)
            {
                using (var db = new Context { Timeout = 1000 })
                {
					this.LogDebug("Gathering SQL index status...");
					// Taken once before the query so all rows from one run carry the same
					// CollectedTime and can be grouped as a single collection.
					var collectedTime = DateTimeOffset.Now;
					// Rows with a null or empty Index_Name are excluded, so every metric written
					// has a non-empty IndexName.
					var rows = (await db.System_GetIndexStatisticsAsync()).Where(s => !string.IsNullOrEmpty(s.Index_Name)).ToList();
					this.LogDebug($"Acquired data for {rows.Count} indexes.");
					foreach (var row in rows)
					{
						EventMetric.Write(new IndexStatusEventMetric(row, collectedTime));
					}
                }

				this.LogDebug("Sending session...");
                // Called after the loop so the index metrics written above are already recorded
                // when the session goes out.
                Log.SendSessions(SessionCriteria.ActiveSession);
				this.LogDebug("Session sent.");
            }
        }

        /// <summary>
        /// Adapter that exposes one IndexStatistics row as Loupe event metric values, with average
        /// fragmentation as the default value.
        /// </summary>
        [EventMetric("Privobex", "Database", "Index Status")]
        private sealed class IndexStatusEventMetric
        {
            private readonly IndexStatistics s;

            public IndexStatusEventMetric(IndexStatistics s, DateTimeOffset collectedTime)
            {
                this.s = s;
                this.CollectedTime = collectedTime;
			}

            [EventMetricValue("IndexName", SummaryFunction.Count, null, Caption = "Index Name")]
            public string IndexName => s.Index_Name;

            [EventMetricValue("AverageFragmentation", SummaryFunction.Average, "%", Caption = "Average Fragmentation", IsDefaultValue = true)]
            public int AverageFragmentation => s.AverageFragmentation_Percent ?? 0;

            [EventMetricValue("AveragePageSpaceUsed", SummaryFunction.Average, "%", Caption = "Average Page Space Used")]
            public int AveragePageSpaceUsed => s.AveragePageSpaceUsed_Percent ?? 0;

            [EventMetricValue("PageCount", SummaryFunction.Average, null, Caption = "Page Count")]
            public long PageCount => s.Page_Count ?? 0;

            [EventMetricValue("RecordCount", SummaryFunction.Average, null, Caption = "Record Count")]
            public long RecordCount => s.Record_Count ?? 0;

            [EventMetricValue("CollectedTime", SummaryFunction.Count, null, Caption = "Collected Time")]
            public DateTimeOffset CollectedTime { get; }
        }
    }
}
