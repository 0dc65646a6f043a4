/*
 * Renders a filterable list of past job executions. CreateChildControlsAsync always builds the
 * results table first. On a full request it also adds Count, Server and Status drop-downs, wired
 * to the table through a SimpleFilter; a partial request writes only the table through
 * PartialRender. Which rows appear depends on privileges: holding Jobs_ViewHistory outright reads
 * all history, and otherwise only the environments where the user holds that task are queried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Otter.Data.DB;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls.Tabs;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    [CanonicalUrl("/jobs/history")]
    [PageTitle("Jobs History")]
    internal sealed class JobsHistoryPage : OtterSimplePageBase, IPrivilegesValidator
    {
        /// <summary>
        /// Builds this page's URL with the three filter values as query arguments, under the same
        /// names used by the SimpleFilter keys and the query-string properties.
        /// </summary>
        public static string BuildUrl(int? count = null, int? serverId = null, string status = null) => HttpArgumentProvider.BuildUrl<JobsHistoryPage>(Arg("Count", count), Arg("ServerId", serverId), Arg("Status", status));

        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }

        public void ValidatePrivileges()
        {
        }

        /// <summary>
        /// Set by CreateChildControlsAsync and read by PartialRender, so it must be built before
        /// any rendering happens.
        /// </summary>
        private Element Table { get; set; }

        private async Task<Element> BuildTableAsync()
        {
            // The context is disposed once the table is built, so every query result is consumed
            // inside this block.
            using (var db = new Context())
            {
                IList<Privobex.Otter.Data.Tables.Executions_Extended> events;
                // Holding the task without naming an environment grants all history; the else
                // branch narrows the query to permitted environments.
                if (WebUserContext.CanPerformTask(Privobex.Security.OtterSecuredTask.Jobs_ViewHistory))
                {
                    events = await db.Jobs_GetJobHistoryAsync(this.Count, this.ServerId, this.Status);
                }
                else
                {
                    var envs = await db.Environments_GetEnvironmentsAsync();
                    // Builds a comma-separated id list of the environments the user may view, e.g.
                    // environments 1 and 4 give "1,4".
                    var allowed = string.Join(",", from e in envs
                                                   where WebUserContext.CanPerformTask(Privobex.Security.OtterSecuredTask.Jobs_ViewHistory, e.Environment_Id)
                                                   select e.Environment_Id);

                    events = await db.Jobs_GetJobHistoryForEnvironmentsAsync(allowed, this.Count, this.ServerId, this.Status);
                }

                // Each row links its start time to that execution's details page; the trailing
                // empty string fills the blank fifth header column.
                var rows = events.Select(e => new StyledTableRow(
                    new StyledTableCell(new A(ExecutionDetailsPage.BuildUrl(e.Execution_Id, null), WUtil.FormatUtcDateTime(e.Start_Date, DateTimeFormat.LongDateAndTime))),
                    FormatDuration(e.Start_Date, e.End_Date),
                    e.Job_Name,
                    GetInfoBlock(e),
                    ""
                )).ToList();

                // The message row is always added but is visible only when the query returned no
                // rows.
                return new StyledTable(
                    new StyledTableHeaderRow("Date", "Duration", "Job Name", "Status", ""),
                    rows,
                    new StyledTableRow("There are no job executions that match the specified criteria.") { Visible = !rows.Any() }
                )
                {
                    ID = "jobs-history"
                };
            }
        }
        /// <summary>
        /// Any status code other than Normal, Warning or Error is shown as an Unknown info block.
        /// </summary>
        private static InfoBlock GetInfoBlock(Privobex.Otter.Data.Tables.Executions_Extended e)
        {
            if (e.ExecutionStatus_Code == ExecutionStatus.Normal)
                return InfoBlock.Success("Normal");
            else if (e.ExecutionStatus_Code == ExecutionStatus.Warning)
                return InfoBlock.Warning("Warning");
            else if (e.ExecutionStatus_Code == ExecutionStatus.Error)
                return InfoBlock.Error("Error");
            else
                return InfoBlock.Info("Unknown");
        }

        /// <summary>
        /// Used for partial requests, which write only the table HTML and none of the banner or
        /// filter controls.
        /// </summary>
        protected override void PartialRender(SlimHtmlTextWriter writer, string data)
        {
            this.Table.WriteHtml(writer);
        }
        protected override async Task CreateChildControlsAsync()
        {
            // Built before the partial-render check because both render paths need the table.
            this.Table = await this.BuildTableAsync();

            if (!this.IsPartialRender())
            {
                // The first option shows 25 but has an empty value, matching the default of 25 on
                // Count.
                var ctlCount = new Select(
                    new Option("25", ""),
                    from i in new[] { 100, 250, 500, 1000 } select new Option(i.ToString())
                );

                Select ctlServer, ctlStatus;
                // Server ids become the option values, so a selection is passed as ServerId.
                ctlServer = new Select(
                    new Option("any server", ""),
                    from s in await new Context(false).Servers_GetServersAsync()
                    select new Option(s.Server_Name, s.Server_Id.ToString())
               );

                ctlStatus = new Select(
                    new Option("any state", ""),
                    new Option("Normal", ExecutionStatus.Normal),
                    new Option("Warning", ExecutionStatus.Warning),
                    new Option("Error", ExecutionStatus.Error)
               );

                // Each key matches a query-string property name, tying each drop-down to its
                // argument for the filtered table.
                this.HeadContent.Add(new SimpleFilter(this.Table)
                {
                    { "Count", ctlCount },
                    { "ServerId", ctlServer },
                    { "Status", ctlStatus }
                });

                this.MainContent.Add(
                    new Banner(
                        "Jobs",
                        new BannerSection("Count:", ctlCount),
                        new BannerSection("Server:", ctlServer),
                        new BannerSection("Status:", ctlStatus)
                    ),
                    new ContentContainer(
                        new JobTabs(JobTabs.SelectedTab.History),
                        this.Table
                    )
                );
            }
        }

        /// <summary>
        /// Returns a dash for executions with no end time yet; otherwise it picks a unit from the
        /// span's size.
        /// </summary>
        private static string FormatDuration(DateTime start, DateTime? end)
        {
            if (!end.HasValue)
                return "-";

            var span = end.Value.Subtract(start);
            double time = span.TotalSeconds;
            // Under a minute, two significant digits are shown, e.g. 42.7 s gives "43s" and 5.23 s
            // gives "5.2s".
            if (time < 60)
                return time.ToString("G2") + "s";

            time = span.TotalMinutes;
            // Under an hour, whole minutes are shown plus the seconds component, e.g. 125 s gives
            // "2min 5s".
            if (time < 60)
                return $"{(int)time}min {span.Seconds}s";

            // Longer spans drop the seconds, e.g. 3 h 15 min 30 s gives "3h 15min"; the hour count
            // is not capped at 24.
            return $"{(int)span.TotalHours}h {span.Minutes}min";
        }

        /// <summary>
        /// Defaults to 25 rows when the query string carries no Count.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int Count { get; set; } = 25;
    }
}
