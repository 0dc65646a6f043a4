/*
 * Builds the home page by loading servers, server roles and environments from the database. When
 * any role exists it shows them as status pie charts, and it lists recent and completed jobs. It
 * also adds help links, a dark-mode prompt that can be dismissed, and a news panel. The news panel
 * downloads an RSS feed, renders it to grouped HTML and stores that HTML in the request context's
 * cache for an hour, so later requests within that hour reuse it. Each pie chart groups rows by
 * the status built from each row and colors every slice from that status's flags.
 */
using System.Runtime.Caching;
using System.Web;
using System.Xml.Linq;
using Privobex.Licensing;
using Privobex.Otter.Data;
using Privobex.Otter.Users;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Pages.Environments;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Otter.WebApplication.Pages.ServerRoles;
using Privobex.Otter.WebApplication.Pages.Users;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages;

[LicenseNotRequired]
[PageTitle("Otter")]
[CanonicalUrl("/")]
internal sealed class HomePage : OtterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<HomePage>();

    /// <summary>
    /// The prompt is always built but is visible only when onboarding is disabled, the user isn't
    /// anonymous, dark mode is off and the prompt hasn't been dismissed. All four conditions must
    /// hold.
    /// </summary>
    private static InfoBox CreateDarkModeMessage()
    {
        var btn = new ActionButtonLink(ActionHandlerDirective.Create(HideDarkModeMessage), "No Thanks");
        var infoBox = new InfoBox(
            InfoBoxType.Emphasis,
            [
                new H2("Otter now has a dark mode!"),
                new P("You can enable or disable dark mode anytime by checking ", new I("Dark Mode"), " in your ", new ModalHyperLink(UserPreferencesPage.BuildUrl(), "user preferences") { RefreshOnClose = true }, "."),
                new ActionButtonContainer(
                    btn,
                    new OpenModalButtonLink(UserPreferencesPage.BuildUrl(), "Preferences") { RefreshOnClose = true }
                )
            ]
        )
        {
            Visible = OtterConfig.Onboarding.OnboardingDisabled && !UserConfig.DarkMode && !UserConfig.HideDarkModePrompt && !WebUserContext.IsAnonymous
        };
        infoBox.Classes.Add("dark-mode-prompt");

        // Links the dismiss button to this box, which is why the button is created before the box.
        // After the AJAX call the box is updated in place.
        btn.UpdateOnClose = infoBox;

        return infoBox;
    }

    /// <summary>
    /// Sets the flag that the Visible test in CreateDarkModeMessage checks, so the prompt stays
    /// hidden on later visits.
    /// </summary>
    [Privobex.Web.Handlers.AjaxMethod]
    private static void HideDarkModeMessage() => UserConfig.HideDarkModePrompt = true;

    /// <summary>
    /// Performs no check, so this page adds no privilege requirement of its own.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }

    protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/homepage.cs.css"));

    protected override async Task CreateChildControlsAsync()
    {
        IList<Tables.Servers_Extended> servers;
        IList<Tables.ServerRoles_Extended> serverRoles;
        IList<Tables.Environments_Extended> environments;

        // The three queries run one after another on a single context, which is disposed before
        // any control is built. The lists are used afterwards from memory.
        using (var db = new DB.Context())
        {
            servers = await db.Servers_GetServersAsync();
            serverRoles = await db.ServerRoles_GetServerRolesAsync();
            environments = await db.Environments_GetEnvironmentsAsync();
        }

        var grid = new SimplePageControl();

        // Only the role count decides this. With zero roles, the placeholder replaces all three
        // charts even when servers or environments exist.
        if (serverRoles.Count > 0)
        {
            grid.Controls.Add(
                StatusPieChartTable.Create(environments, e => new(e), "Environments Overview", ListEnvironmentsPage.BuildUrl()),
                StatusPieChartTable.Create(serverRoles, r => new(r), "Roles Overview", ListServerRolesPage.BuildUrl()),
                StatusPieChartTable.Create(servers, s => new(s), "Servers Overview", ListServersPage.BuildUrl())
            );
        }
        else
        {
            grid.Controls.Add(new TitledContainer("Configuration Drift Status", "No server roles have been configured yet."));
        }

        var footer = new TitledContainer(
            new TitledContainerHeading("Otter Help & Support"),
            new Ul(
                new Li(new A("Support Portal") { Href = "https://vendor.example/support?utm_source=otter&utm_medium=product&utm_content=home&utm_campaign=otter1", Target = "_blank" }),
                new Li(new A("Documentation") { Href = "https://vendor.example/support/documentation/otter?utm_source=otter&utm_medium=product&utm_content=home&utm_campaign=otter1", Target = "_blank" }),
                new Li(new A("Q & A Site") { Href = "https://vendor.example/support/questions?utm_source=otter&utm_medium=product&utm_content=home&utm_campaign=otter1", Target = "_blank" }),
                new Li(new A("Tutorials") { Href = "https://vendor.example/support/tutorials?utm_source=otter&utm_medium=product&utm_content=home&utm_campaign=otter1", Target = "_blank" }),
                new Li(new A("Create Support Ticket") { Href = "https://vendor.example/support/ticket?utm_source=otter&utm_medium=product&utm_content=home&utm_campaign=otter1", Target = "_blank" })
            )
        );

        // Collects every job state code except "C" into a comma-joined filter. The first query
        // gets up to 10 jobs in those states and the second gets up to 5 jobs in state "C".
        var nonSuccess = Privobex.Otter.Data.Domains.JobStateCode
                .GetValues()
                .Where(v => v != "C")
                .ToList();
        var recentJobs = DB.Jobs_GetJobs(null, 10, string.Join(",", nonSuccess));
        var latestCompleted = DB.Jobs_GetJobs("C", 5, null);
        // Both lists render through the same helper, the non-"C" jobs first. The empty message
        // appears only when both queries return nothing.
        var jobs = new TitledContainer(
            "Recent & Scheduled Jobs ",
            recentJobs.Select(RenderRecentJobItem),
            latestCompleted.Select(RenderRecentJobItem),
            new P("No jobs have run yet.")
            {
                Visible = recentJobs.Count == 0 && latestCompleted.Count == 0,
            }
        );

        static Div RenderRecentJobItem(Tables.Jobs_Extended e)
        {
            // Arm order matters. A job with no execution gets the information icon, and run state
            // "X" wins over any status code. Status codes "S", "E" and "W" then map to success,
            // error and warning, and anything else, including a null status, shows as running.
            var icon = e.Latest_Execution_Id switch
            {
                null => InfoBlockType.Information,
                _ when e.Latest_ExecutionRunState_Code == "X" => InfoBlockType.Failed,
                _ when e.Latest_ExecutionStatus_Code == "S" => InfoBlockType.Success,
                _ when e.Latest_ExecutionStatus_Code == "E" => InfoBlockType.Error,
                _ when e.Latest_ExecutionStatus_Code == "W" => InfoBlockType.Warning,
                _ => InfoBlockType.Running
            };

            // An execution in run state "C" links to its details page, an execution in any other
            // run state links to the in-progress page, and no execution links to the job list. The
            // text falls back to "not yet run" when the date formatter returns null.
            var jobLink = new A
            {
                Href = e.Latest_Execution_Id is not null
                    ? e.Latest_ExecutionRunState_Code == "C"
                        ? ExecutionDetailsPage.BuildUrl(e.Latest_Execution_Id.GetValueOrDefault(), true)
                        : ExecutionInProgressPage.BuildUrl(e.Latest_Execution_Id.GetValueOrDefault())
                    : ListJobsPage.BuildUrl(),
                InnerText = e.Job_Name + " (" + (WUtil.FormatUtcDateTime(e.Latest_Execution_Start_Date, DateTimeFormat.Full) ?? "not yet run") + ")"
            };

            return new Div(
                new InfoBlock(jobLink) { BlockType = icon, Solid = false }
            );
        }

        // Onboarding controls and the dark-mode prompt sit above two columns: jobs and charts on
        // the left, help links and news on the right.
        this.MainContent.Add(
            new Banner("Otter Home"),
            new ContentContainer(
                new OnboardingUtil(this).CreateOnboardingControls(),
                CreateDarkModeMessage(),
                new TwoColumnContainer(
                    new Div(jobs, grid),
                    new Div(footer, new LatestNews())
                )
            )
        );
    }

    private sealed class LatestNews : SimplePageControl
    {
        protected override async Task InitializeAsync()
        {
            // With no feed URL configured the panel adds nothing and no request is made.
            if (string.IsNullOrEmpty(OtterConfig.ServiceUrls.PrivobexNewsRss))
                return;

            this.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Latest News from Privobex"),
                    new Div(new LiteralHtml(await this.GetNewsFromCacheIfPossibleAsync(), false)) { ID = "latest-news-container" }
                )
            );
        }

        private async Task<string> GetNewsFromCacheIfPossibleAsync()
        {
            // A cache miss, or a cached value that isn't a string, triggers a fetch. Any exception
            // from downloading or parsing is swallowed and replaced by a fixed message. That
            // message is cached like real news, so a failing feed isn't retried until the hour
            // expires.
            if (this.Page.Context.Cache["PrivobexNews"] is not string news)
            {
                try
                {
                    news = await GetNewsFromPrivobexAsync();
                }
                catch
                {
                    news = "Unable to connect to vendor.example";
                }

                this.Page.Context.Cache.Add(
                    key: "PrivobexNews",
                    value: news,
                    absoluteExpiration: DateTime.UtcNow.AddMinutes(60)
                );
            }

            return news;
        }

        private static async Task<string> GetNewsFromPrivobexAsync()
        {
            XDocument rss;
            // The whole feed is loaded into an XDocument before the stream is disposed.
            using (var stream = await SDK.CreateHttpClient().GetStreamAsync(OtterConfig.ServiceUrls.PrivobexNewsRss))
            {
                rss = XDocument.Load(stream);
            }

            // Takes the first 10 item elements in document order, appends a tracking query to each
            // link and groups items by the age bucket of pubDate. GroupBy keeps buckets in the
            // order they first appear in the feed. An item without pubDate makes the DateTime cast
            // throw, and the caller turns that into the fallback message.
            var items = rss.Descendants("item")
                .Take(10)
                .Select(i => new { i, title = (string)i.Element("title") })
                .Select(a => new { a, link = (string)a.i.Element("link") + "?utm_source=otter&utm_medium=latestnews&utm_campaign=otinternal1" })
                .Select(a => new { a, date = GetDateKey((DateTime)a.a.i.Element("pubDate")) })
                .GroupBy(a => a.date, a => new { a.a.a.title, a.a.link });

            // Produces an outer list with one entry per bucket, each holding an h4 heading and an
            // inner list of links. Bucket names are fixed literals, while titles and links come
            // from the feed and are HTML-encoded before output.
            var sw = new StringWriter();
            sw.Write("<ul>");
            foreach (var item in items)
            {
                sw.Write("<li>");
                sw.Write("<h4>" + item.Key + "</h4>");
                sw.Write("<ul>");
                foreach (var e in item)
                {
                    sw.Write("<li>");

                    sw.Write("<a href=\"{0}\" target=\"_blank\">{1}</a>", HttpUtility.HtmlAttributeEncode(e.link), HttpUtility.HtmlEncode(e.title));

                    sw.Write("</li>");
                }

                sw.Write("</ul>");
                sw.Write("</li>");
            }

            sw.Write("</ul>");

            sw.Flush();

            return sw.ToString();
        }

        /// <summary>
        /// Compares local calendar dates, and the first matching bucket wins. For example, an item
        /// dated 3 days before today fails the "Today" and "Yesterday" tests, then passes the 7-day
        /// test and becomes "A Week Ago". Future dates count as "Today".
        /// </summary>
        private static string GetDateKey(DateTime date)
        {
            var today = DateTime.Today;
            var other = date.Date;

            if (other >= today)
                return "Today";

            if (other >= today.AddDays(-1))
                return "Yesterday";

            if (other >= today.AddDays(-7))
                return "A Week Ago";

            if (other >= today.AddMonths(-1))
                return "A Month Ago";

            return "Older";
        }
    }

    private sealed class StatusPieChartTable : Div
    {
        private StatusPieChartTable(TitledContainer table)
        {
            this.Class = "status-pie-chart-table";
            this.Controls.Add(table);
        }

        /// <summary>
        /// ToLookup groups rows by the equality of the status each one maps to, and each distinct
        /// status becomes one slice whose size is its row count. For example, 3 servers sharing one
        /// status and 1 with another give slices of 3 and 1. The status string serves as both the
        /// slice name and the last PieChartItem argument. An empty source yields no slices.
        /// </summary>
        public static StatusPieChartTable Create<T>(IList<T> source, Func<T, ConflatedStatus> getStatus, string title, string baseClickUrl)
        {
            var items = source
                .ToLookup(getStatus)
                .Select(g => new { g, statusCode = g.Key })
                .Select(a => new { a, statusName = a.statusCode.Status })
                .Select(a => new { a, count = a.a.g.Count() })
                .Select(a => new 
                { 
                    Code = a.a.a.statusCode,
                    Name = a.a.statusName,
                    Count = a.count,
                    Color = "#" + GetColor(a.a.a.statusCode)
                });

            return new StatusPieChartTable(
                new TitledContainer(
                    new TitledContainerHeading(title),
                    new PieChart(items.Select(a => new PieChartItem(a.Name, a.Count, a.Color, null, a.Code.Status)), baseClickUrl)
                )
            );
        }

        /// <summary>
        /// Flags are tested in order current, drifted, error, and the first true one picks the
        /// color. A status with none of them gets the fallback, and the caller adds the "#" prefix.
        /// </summary>
        private static string GetColor(ConflatedStatus statusCode)
        {
            if (statusCode.IsCurrent)
                return "499e8d";

            if (statusCode.IsDrifted)
                return "ee9d66";

            if (statusCode.HasError)
                return "de5948";

            return "666d76";
        }
    }
}
