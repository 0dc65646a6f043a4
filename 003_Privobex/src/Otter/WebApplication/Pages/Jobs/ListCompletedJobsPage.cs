/*
 * Renders a table of finished job executions, filtered by the Count, ServerId and Status
 * query-string values and trimmed to what the current user may see. A server-to-environments
 * lookup, built once, decides each row's visibility and also which servers appear in the server
 * filter. Each row links to its execution and, where the job came from a template or has a
 * persisted script configuration, to a modal that reruns it. The same three select controls feed
 * both the table filter in the head content and the banner. ValidatePrivileges lets the page open
 * only for users who can view executions in some environment or view job history globally.
 */
using Privobex.Data;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs;

[CanonicalUrl("/jobs/history")]
[PageTitle("Jobs History")]
internal sealed class ListCompletedJobsPage : OtterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Builds a link to this page using the same argument names as the query-string properties
    /// below, so other pages can preset the filters.
    /// </summary>
    public static string BuildUrl(int? count = default, int? serverId = default, string? status = default)
    {
        return HttpArgumentProvider.BuildUrl<ListCompletedJobsPage>([
            Arg("Count", count),
            Arg("ServerId", serverId),
            Arg("Status", status)
        ]);
    }

    [QueryStringArgument(IsOptional = true)]
    public int Count { get; set; } = 25;
    [QueryStringArgument(IsOptional = true)]
    public int? ServerId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Status { get; set; }

    protected override void CreateChildControls()
    {
        // Keyed by environment id so the lookup below can turn each environment-server pairing
        // into its environment record.
        var environments = DB.Environments_GetEnvironments().ToSortedList(e => e.Environment_Id);
        // A server in several environments yields several entries. A server with no pairing yields
        // an empty sequence rather than a missing key, so the permission checks receive no
        // environments for it.
        var environmentServers = DB.EnvironmentServers_GetEnvironmentServers().ToLookup(s => s.Server_Id, s => environments[s.Environment_Id]);

        var table = new StyledTable(
            new StyledTableHeaderRow(
                "Date",
                "Duration",
                "Job Name",
                "Status",
                ""
            )
        );

        // A null ServerId or Status is passed through unchanged; Count caps how many executions
        // are returned before the permission filtering below, so fewer rows than Count may appear.
        foreach (var e in DB.Jobs_GetJobHistory(Count, this.ServerId, this.Status))
        {
            // check whether the user can view jobs at all, or whether the job execution is on a specified server and the user cannot view jobs in any of the
            // job's environment
            if (!WebUserContext.CanPerformTask(OtterSecuredTask.Jobs_ViewHistory, null) 
                && (e.Server_Id == null || !WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Executions_View, environmentServers[e.Server_Id.Value])))
            {
                continue;
            }

            // Five cells in header order: a start-date link to the execution, duration, job name,
            // status block, and a rerun link.
            table.Rows.Add(
                new StyledTableRow(
                    new A(ExecutionDetailsPage.BuildUrl(e.Execution_Id), WUtil.FormatUtcDateTime(e.Start_Date, DateTimeFormat.Long)),
                    formatDuration(e.Start_Date, e.End_Date),
                    e.Job_Name,
                    getInfoBlock(e),
                    e.TriggeredBy_Template_Name != null
                        ? new ModalHyperLink(CreateJobFromTemplatePage.BuildUrl(RaftItemId.Parse(RaftItemType.JobTemplate, e.TriggeredBy_Template_Name), e.Job_Id), "")
                        {
                            // The rerun target is chosen in order: a triggering template name
                            // opens the template page; otherwise a persisted configuration with a
                            // script id opens the ad-hoc page, titled as recurring when a cron
                            // schedule is present. Anything else gets a hidden placeholder link so
                            // the row keeps five cells.
                            Class = "icon run",
                            Title = "Rerun job template..."
                        }
                        : Persistence.TryDeserializeFromPersistedObjectXml<JobConfiguration>(e.Job_Configuration, out var configuration)  && configuration?.ScriptId != null
                            ? new ModalHyperLink(CreateAdHocJobPage.BuildUrl(configuration.ScriptId, false, e.Job_Id), "")
                            {
                            Class = "icon run",
                                Title = string.IsNullOrWhiteSpace(configuration.CronSchedule) ? "Rerun ad-hoc job..." : "Rerun recurring job..."
                            }
                            : new ModalHyperLink("#", "")
                            {
                                Visible = false
                            }
                    )
                   
                );
        }

        // Only the header row remains, either because no history matched or because every
        // execution was filtered out by permissions.
        if (table.Rows.Count == 1)
        {
            table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no job executions that match the specified criteria.")
            {
                ColumnSpan = 5
            }));
        }

        var count = new Select(
            new Option("25", ""),
            from i in new[] { 100, 250, 500, 1000 } select new Option(i.ToString())
        );

        // Lists only servers in whose environments the user can view executions, using the same
        // lookup as the row filter.
        var servers = new Select(
            new Option("any server", ""),
            from s in DB.Servers_GetServers(null) where WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Executions_View, environmentServers[s.Server_Id]) select new Option(s.Server_Name, s.Server_Id.ToString())
        );

        var statuses = new Select(
            new Option("any state", ""),
            new Option("Normal", "S"),
            new Option("Warning", "W"),
            new Option("Error", "E")
        );

        // The filter keys match the query-string property names, which ties each select to the
        // property it sets.
        this.HeadContent.Add(
            new SimpleFilter(table)
            {
                { "Count", count },
                { "ServerId", servers },
                { "Status", statuses }
            }
        );

        // The same select instances placed into the banner sections.
        this.MainContent.Add(
            new OtterBanner("History", new BannerSection("Count:", count), new BannerSection("Server:", servers), new BannerSection("Status:", statuses))
            {
                { "Jobs", ListJobTemplatesPage.BuildUrl() }
            },
           
            new ContentContainer(
                new JobTabs(this),
                new OnboardingUtil(this).CreateOnboardingControls(),
                new BorderBox(table)
            )
        );

        // Unrecognised status codes fall through to a neutral "Unknown" block rather than failing.
        InfoBlock getInfoBlock(Executions_Extended e)
        {
            if (e.ExecutionStatus_Code == "S")
                return InfoBlock.Success("Normal");
            else if (e.ExecutionStatus_Code == "W")
                return InfoBlock.Warning("Warning");
            else if (e.ExecutionStatus_Code == "E")
                return InfoBlock.Error("Error");
            else
                return InfoBlock.Info("Unknown");
        }

        // A null end date, an execution with no end yet, shows "-".
        string formatDuration(DateTime start, DateTime? end)
        {
            if (end == null)
                return "-";

            var duration = end.Value.Subtract(start);

            var seconds = duration.TotalSeconds;
            // "G2" keeps two significant digits: 8.5s gives "8.5s" and 59.7s gives "60s".
            if (seconds < 60)
                return seconds.ToString("G2") + "s";

            var minutes = duration.TotalMinutes;
            // Example: 125 seconds is 2.08 minutes, giving "2min 5s".
            if (minutes < 60)
                return $"{(int)minutes}min {duration.Seconds}s";

            // Example: 3 hours 7 minutes 40 seconds gives "3h 7min"; the seconds are dropped.
            return $"{(int)duration.TotalHours}h {duration.Minutes}min";
        }
    }

    /// <summary>
    /// Environment-scoped execution viewing is checked across every environment first, then the
    /// global history task. Failing both throws with the user's name.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
        var environmentIds = from e in DB.Environments_GetEnvironments() select e.Environment_Id;
        if (WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Executions_View, environmentIds))
            return;

        if (WebUserContext.CanPerformTask(OtterSecuredTask.Jobs_ViewHistory, null))
            return;

        throw new SecuredTaskDeniedException(OtterSecuredTask.Jobs_ViewHistory, WebUserContext.UserInfo.Name);
    }
}
