/*
 * Diagnostic Center page that lists logged messages in a table, filtered by count, category and
 * minimum severity taken from optional query-string arguments. The same three drop-downs drive a
 * SimpleFilter and appear in the banner. The table is built first because the filter, each row's
 * delete button and the "Delete All" button all name it as the element to refresh. Each message
 * text opens ViewErrorLogEntryPage in a modal. The two Ajax delete handlers require the configure
 * permission, not just the view permission the page needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.ErrorLogs
{
    [PageTitle("Diagnostic Center")]
    [CanonicalUrl("/administration/logs")]
    [AlternateUrl("/administration/error-log", CopyQueryString = true,RedirectType = RedirectType.PermanentRedirect301)]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ViewErrorLog)]
    internal sealed class ErrorLogPage : OtterSimplePageBase
    {
        /// <summary>
        /// Number of messages requested; 25 when the query string omits it.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? Count { get; set; } = 25;
        /// <summary>
        /// Defaults to whichever of the configured minimum log level and Warning has the larger
        /// numeric value. If the configured level is Debug, Warning is used; if it is Error, Error
        /// is used.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? MinimumSeverity { get; set; } = Math.Max((int)OtterConfig.Diagnostics.MinimumLogLevel, (int)MessageLevel.Warning);
        /// <summary>
        /// Category filter text. Empty means all categories, and "(none)" means messages without a
        /// category.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Category { get; set; }

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ErrorLogPage>();

        /// <summary>
        /// Queries the messages using the current filters and renders one row per message. Each row
        /// has a coloured message link, the category, the logged date and a delete button. If the
        /// query returns nothing, a single placeholder row is added instead.
        /// </summary>
        private Element CreateTable()
        {
            var table = new StyledTable(new StyledTableHeaderRow("Message", "Category", "Date", ""))
            {
                ID = "tblEvents"
            };

            // Maps each message level, as an int, to the block style used for that row's message
            // cell; the rows look up their style by their raw Message_Level.
            var types = new SortedList<int, InfoBlockType>
            {
                { (int)MessageLevel.Debug, InfoBlockType.General },
                { (int)MessageLevel.Information, InfoBlockType.Tip },
                { (int)MessageLevel.Warning, InfoBlockType.Warning },
                { (int)MessageLevel.Error, InfoBlockType.Error }
            };

            bool anyResults = false;
            // Translates Category for the query: null or empty becomes null, "(none)" becomes an
            // empty string, and any other text is passed as is. The "(none)" case matches the
            // label the category drop-down gives to categories with no name.
            var results = DB.Context.Default.LogMessages_GetMessages(Count, MinimumSeverity, string.IsNullOrEmpty(Category) ? null : Category == "(none)" ? "" : Category, null, null, null);
            // The results are only enumerated here, so a flag records whether any row was seen
            // instead of counting the sequence.
            foreach (var row in results)
            {
                anyResults = true;
                table.Rows.Add
                (
                    new StyledTableRow
                    (
                        new InfoBlock(new ModalHyperLink(ViewErrorLogEntryPage.BuildUrl(row.LogMessage_Id), row.Message_Text) { Style="color:inherit;"}) { Solid = false, BlockType = types[row.Message_Level], Style = "max-width: 500px; white-space: nowrap; overflow:hidden; text-overflow: ellipsis;" },
                        AH.CoalesceString(row.Category_Name, "-"),
                        WUtil.FormatUtcDateTime(row.Logged_Date),
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteLogMessage, row.LogMessage_Id)) { UpdateOnClose = table }
                    )
                );
            }
            // The placeholder cell spans all four header columns.
            if (!anyResults)
            {
                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no errors to display.") { ColumnSpan = 4 }
                    )
                );
            }

            return table;
        }

        protected override void CreateChildControls()
        {
            // The "25" option carries an empty value instead of "25"; 25 is also Count's default.
            // The others use their text. The preselected value is the current Count as text.
            var countSelect = new Select(
                new Option("25", ""),
                new Option("50"),
                new Option("100"),
                new Option("1000")
            )
            {
                SelectedValue = this.Count?.ToString()
            };
            // Starts with "all" (empty value, meaning no filter), then one option per stored
            // category. Unnamed categories are labelled "(none)", which CreateTable turns back
            // into an empty category name.
            var categorySelect = new Select(
                new[]
                {
                    new Option("all", "")
                }
                .Concat(
                    from c in DB.LogMessages_GetCategories()
                    select new Option(AH.CoalesceString(c.Category_Name, "(none)"))
                )
            )
            {
                SelectedValue = this.Category
            };
            // Each level option is shown only if the configured minimum log level is at or below
            // that level. With a configured minimum of Warning, only Warning and Error appear.
            var minimumSeveritySelect = new Select(
                new Option("Debug", ((int)MessageLevel.Debug).ToString()) { Visible = (int)OtterConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Debug},
                new Option("Information", ((int)MessageLevel.Information).ToString()) { Visible = (int)OtterConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Information},
                new Option("Warning", ((int)MessageLevel.Warning).ToString()) { Visible = (int)OtterConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Warning},
                new Option("Error", ((int)MessageLevel.Error).ToString()) { Visible = (int)OtterConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Error}
            )
            {
                SelectedValue = this.MinimumSeverity?.ToString()
            };

            // Built before the filter and buttons because they take this table as the element to
            // refresh.
            var table = this.CreateTable();

            // The filter keys are the names of the query-string properties above, so each
            // drop-down feeds the argument of the same name.
            this.HeadContent.Add(
                new SimpleFilter(table)
                {
                    { "Count", countSelect },
                    { "Category", categorySelect },
                    { "MinimumSeverity", minimumSeveritySelect }
                }
            );

            // After the delete runs, the table is refreshed through UpdateOnClose; the added
            // classes style the link as a solid red button.
            var deleteAllButton = new ActionButtonLink(ActionHandlerDirective.Create(DeleteAllMessages), "Delete All Messages") { UpdateOnClose = table };
            deleteAllButton.Classes.Add("button");
            deleteAllButton.Classes.Add("solid");
            deleteAllButton.Classes.Add("red");

            this.MainContent.Add(
                new OtterAdminBanner(
                    this.Title,
                    new BannerSection("Count:", countSelect),
                    new BannerSection("Category:", categorySelect),
                    new BannerSection("Minimum Severity:", minimumSeveritySelect)
                ),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Log Messages", BuildUrl(), true),
                        new Tab("Customer Experience & Improvement", CeipPage.BuildUrl()),
                        new Tab("SQL Index Status", IndexStatusPage.BuildUrl())
                    ),
                    table,
                    new ActionButtonContainer(
                        deleteAllButton
                    )
                )
            );
        }

        /// <summary>
        /// Deletes one message by id. It needs the configure permission, which is stricter than the
        /// view permission required by the page.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
        private static void DeleteLogMessage(int id)
        {
            DB.LogMessages_DeleteMessages(id);
        }
        /// <summary>
        /// Calls the same delete routine as the single-message handler but passes null instead of
        /// an id.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
        private static void DeleteAllMessages()
        {
            DB.LogMessages_DeleteMessages(null);
        }
    }
}
