/*
 * Two scheduled background jobs. The first runs every 24 hours, starting an hour after startup. It
 * reads stored executions, groups them by server and deletes all but the newest configured number
 * per server. The second runs hourly and sets the process-wide default web proxy from the proxy
 * settings: the system proxy, an explicit host/port proxy with credentials, or no proxy at all.
 */
using Privobex.Otter.Data.DB;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Otter.Service
{
    [DisplayName("Log Retention")]
    [Description("Purges old log messages based on the configuration settings.")]
    internal sealed class LogRetentionTaskRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => new TimeSpan(24, 0, 0);
        public override TimeSpan StartupDelay => new TimeSpan(1, 0, 0);

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            // A limit of zero or below turns retention off, so nothing is deleted.
            var executionsPerServer = OtterConfig.Execution.LogRetentionPerServer;
            if (executionsPerServer <= 0)
                return;

            // The key is the server id. Executions with a null Server_Id are never added here, so
            // retention never deletes them.
            var servers = new SortedList<int, List<TinyExecutionInfo>>();

            using (var db = new Context())
            {
                foreach (var e in db.Executions_GetExecutions(null, null, null, null))
                {
                    if (e.Server_Id != null)
                    {
                        if (!servers.TryGetValue(e.Server_Id.Value, out var list))
                        {
                            // 1000 is only the list's starting capacity, not a cap on how many
                            // executions it holds.
                            list = new List<TinyExecutionInfo>(1000);
                            servers.Add(e.Server_Id.Value, list);
                        }

                        list.Add(new TinyExecutionInfo(e.Execution_Id, e.Start_Date));
                    }
                }

                foreach (var exec in servers)
                {
                    var list = exec.Value;
                    // The comparison is negated, so the list is sorted newest first and Skip below
                    // passes over the newest entries. For example, with a limit of 3 and
                    // executions dated day1 to day5, day5, day4 and day3 are kept and day2 and
                    // day1 are deleted.
                    list.Sort((a, b) => -a.Date.CompareTo(b.Date));

                    foreach (var doomed in list.Skip(executionsPerServer))
                    {
                        Privobex.Diagnostics.LogSink.LogInformation(this, $"Deleting execution #{doomed.Id} for server #{exec.Key}...");
                        // Deletions run one at a time and each is awaited before the next, all
                        // through the same context that produced the list.
                        await db.Executions_DeleteExecutionAsync(doomed.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Holds only the id and start date, which are all that sorting and deleting need.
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

    [DisplayName("Proxy Configuration")]
    [Description("Verifies that HTTP proxy settings are correct.")]
    internal sealed class ProxyConfigurationRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => new TimeSpan(1, 0, 0);
        protected override Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            // The setting is applied again on every hourly run, so configuration changes take
            // effect within the hour.
            if (OtterConfig.Proxy.Enabled)
            {
                if (OtterConfig.Proxy.UseDefault)
                {
                    WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                }
                else
                {
                    WebRequest.DefaultWebProxy = new WebProxy
                    {
                        BypassProxyOnLocal = OtterConfig.Proxy.BypassOnLocal,
                        BypassList = OtterConfig.Proxy.BypassUrls ?? new string[0],
                        Address = new UriBuilder("http", OtterConfig.Proxy.Host, OtterConfig.Proxy.Port).Uri,
                        Credentials = new NetworkCredential(OtterConfig.Proxy.UserName, OtterConfig.Proxy.Password)
                    };
                }
            }
            else
            {
                // Null makes requests that use the default proxy go direct.
                WebRequest.DefaultWebProxy = null;
            }

            return PrivobexLib.NullTask;
        }
    }
}
