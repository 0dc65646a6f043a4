/*
 * Lists stored log messages in a table filtered by Count, MinimumSeverity and Category, all taken
 * from the query string. The same three Select controls feed both the SimpleFilter in the head and
 * the banner. The table is built once and handed to the filter and the delete links as the element
 * to refresh. Each row opens ViewLogMessagePage in a modal and has its own delete action. A nested
 * page throws on purpose so that a sample server error can be produced and logged.
 */
using System;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.Otter.WebApplication.Pages.Administration.ErrorLogs
{
    /// <summary>
    /// Requests to the old /administration/error-log path are redirected here with a permanent 301,
    /// keeping their query string.
    /// </summary>
    [PageTitle("Diagnostic Center")]
    [CanonicalUrl("/administration/logs")]
    [AlternateUrl("/administration/error-log", CopyQueryString = true, RedirectType = RedirectType.HTTP301)]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ViewErrorLog)]
    internal sealed class DiagnosticCenterPage : OtterSimplePage
    {
        /// <summary>
        /// Only Category can be set through this method. Count and MinimumSeverity fall back to
        /// their defaults. A null category means every category, because CreateTable maps null or
        /// empty to no filter.
        /// </summary>
        public static string BuildUrl(string category = null)
        {
            return HttpArgumentProvider.BuildUrl<DiagnosticCenterPage>(
                Arg("Category", category)
            );
        }

        /// <summary>
        /// When the query string has no Count, 25 rows are shown, which matches the first option of
        /// the count select.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? Count { get; set; } = 25;
        /// <summary>
        /// The default severity is the larger of the configured minimum log level and Warning. With
        /// a configured Debug minimum it is Warning. With a configured Error minimum it is Error.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? MinimumSeverity { get; set; } = Math.Max(OtterConfig.Diagnostics.MinimumLogLevel, (int)MessageLevel.Warning);
        /// <summary>
        /// An empty value means all categories. The literal "(none)" selects messages that have no
        /// category.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Category { get; set; }

        protected override void CreateChildControls()
        {
            var count = new Select(
                new Option("25", ""),
                new Option("50"),
                new Option("100"),
                new Option("1000")
            ) { SelectedValue = this.Count?.ToString() };

            // The "all" option has an empty value. Each category from the database follows it, and
            // a category without a name is listed as "(none)".
            var category = new Select(
                new[] { new Option("all", "") }.Concat(
                    from c in DB.LogMessages_GetCategories()
                    select new Option(AH.CoalesceString(c.Category_Name, "(none)"))
                )
            )
            {
                SelectedValue = this.Category
            };

            // Levels below the configured minimum log level are hidden. For example, with a
            // configured minimum of Warning, only Warning and Error are offered.
            var level = new Select(
                new Option(MessageLevel.Debug.ToString(), ((int)MessageLevel.Debug).ToString()) { Visible = OtterConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Debug },
                new Option(MessageLevel.Information.ToString(), ((int)MessageLevel.Information).ToString()) { Visible = OtterConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Information },
                new Option(MessageLevel.Warning.ToString(), ((int)MessageLevel.Warning).ToString()) { Visible = OtterConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Warning },
                new Option(MessageLevel.Error.ToString(), ((int)MessageLevel.Error).ToString()) { Visible = OtterConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Error }
            )
            { SelectedValue = this.MinimumSeverity?.ToString() };

            // The table is created before the filter and the links because both take it as the
            // element to update.
            var content = this.CreateTable();

            // The keys match the query-string property names, so a changed select reloads the
            // table with that argument.
            this.HeadContent.Add(
                new SimpleFilter(content)
                {
                    { "Count", count },
                    { "Category", category },
                    { "MinimumSeverity", level },
                }
            );

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb
                        {
                            { "Administration", AdministrationOverviewPage.BuildUrl() }
                        },
                        new H1(this.Title)
                    ),
                    new BannerSection(
                        "Count:", count
                    ),
                    new BannerSection(
                        "Category:", category
                    ),
                    new BannerSection(
                        "Minimum Severity:", level
                    )
                ),
                new ContentContainer(
                    new TabsAndButtonContainer(
                        new HollowTabs(
                            new Tab("Log Messages", DiagnosticCenterPage.BuildUrl(), true),
                            new Tab("SQL Index Status", IndexStatusPage.BuildUrl())
                        ),
                        new MultiButtonLink(
                            new ActionHyperLink(ActionHandlerDirective.Create(DeleteAllMessages), "Delete All Logged Messages") { ConfirmationMessage = "Are you sure you want to delete all messages?\n\nThis will also delete messages that you may filtered from view.", UpdateOnClose = content },
                            new A(FakeErrorPage.BuildUrl(), "Generate an Error (Demo)")
                            {
                                Attributes =
                                {
                                    ["onclick"] = "alert('This will navigate you to a page that generates a \"500 (Server Error)\" message; once you return and refresh this page, the error should show in the logs below with a stack trace.');"
                                }
                            },
                            new A(ConfigureLogCollectionPage.BuildUrl(), "Configure Log Collection").ToModalLink()
                        )
                    ),
                    new CuteInfoBox(
                        "What is the Diagnostic Center?",
                        new SimplePageControl(
                            new P("The messages below are intended to help you troubleshoot a recent problem you encountered. They also contain \n" +
                            "diagnostic information that may be useful for our support engineers. This page is not intended for proactive health monitoring. If you see \"error\" or \"warning\" messages \n" +
                            "below, it doesn't necessarily mean there's a problem or anything to worry about.")
                        ),
                        "issues-hold.svg"
                    ),
                    content
                )
            );
        }

        /// <summary>
        /// Deleting one message needs Admin_ConfigureOtter, which is stronger than the
        /// Admin_ViewErrorLog right needed to see the page. Each row's delete button calls this
        /// with that row's id.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
        private static void DeleteLogMessage(int id)
        {
            // Passing an id with a null category deletes only that message.
            DB.LogMessages_DeleteMessages(LogMessage_Id: id, Category_Name: null);
        }
        [AjaxMethod]
        [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
        private static void DeleteAllMessages()
        {
            // With both arguments null, every message is removed, including those hidden by the
            // current filter, as the confirmation text warns.
            DB.LogMessages_DeleteMessages(LogMessage_Id: null, Category_Name: null);
        }

        /// <summary>
        /// Queries the messages with the current filters, adds one row per message, and adds a
        /// single placeholder row if there are none.
        /// </summary>
        private Element CreateTable()
        {
            var table = new AhTable(
                new AhTableHeaderRow("Message", "Category", "Date", "")
            );
            // The category is mapped before the query. Null or empty becomes null, meaning no
            // filter. "(none)" becomes an empty string, selecting uncategorised messages. Any
            // other name is passed unchanged.
            var messages = DB.Context.Default.LogMessages_GetMessages(
                this.Count,
                this.MinimumSeverity,
                string.IsNullOrEmpty(this.Category) ? null : this.Category == "(none)" ? string.Empty : this.Category
            );
            foreach (var message in messages)
            {
                // The message text links to the modal view and is coloured by level. Its delete
                // button refreshes this table when it closes.
                table.AddRow(
                    new AhTableRow(
                        new InfoBlock(new ModalHyperLink(ViewLogMessagePage.BuildUrl(message.LogMessage_Id), message.Message_Text) { Style = "color:inherit;" })
                        {
                            // The style keeps each message on one line, clipped at 500px with an
                            // ellipsis.
                            Solid = false,
                            BlockType = GetBlockType(message.Message_Level),
                            Style = "max-width: 500px; white-space: nowrap; overflow:hidden; text-overflow: ellipsis;"
                        },
                        AH.CoalesceString(message.Category_Name, "-"),
                        WUtil.FormatUtcDateTime(message.Logged_Date),
                        new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteLogMessage, message.LogMessage_Id)) { UpdateOnClose = table }
                    )
                );
            }
            // This is checked after the loop, so the placeholder row appears only when the query
            // returned nothing.
            if (table.Body.Rows.Count == 0)
            {
                table.AddRow(new AhTableRow(new AhTableCell("There are no errors to display.") { ColumnSpan = 4 }));
            }
            return table;
        }

        /// <summary>
        /// Information, Warning and Error get their own colours. Debug and any value outside the
        /// enum fall through to Default.
        /// </summary>
        internal static InfoBlockType GetBlockType(int messageLevel) => (MessageLevel)messageLevel switch
        {
            MessageLevel.Information => InfoBlockType.Info,
            MessageLevel.Warning => InfoBlockType.Warning,
            MessageLevel.Error => InfoBlockType.Error,
            _ => InfoBlockType.Default,
        };

        /// <summary>
        /// This page is reached from the "Generate an Error (Demo)" link on the listing.
        /// </summary>
        [CanonicalUrl("/administration/fake-error")]
        [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)] // avoid any sort of DDOS by anonymous users
        [PageTitle("Fake Error Page")]
        internal sealed class FakeErrorPage : OtterSimplePage
        {
            public static string BuildUrl() => HttpArgumentProvider.BuildUrl<FakeErrorPage>();

            protected override void CreateChildControls()
            {
                // The exception is thrown while the page renders, so the request ends in a server
                // error. The link's alert tells the user to expect this error, with its stack
                // trace, in the log list.
                throw new InvalidOperationException("A fake exception for demo purposes");
            }
        }
    }
}
