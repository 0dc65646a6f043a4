/*
 * Renders an admin page listing recent log messages in a table, filtered by row count, category
 * and minimum severity taken from optional query-string properties. CreateChildControls builds the
 * filter selects, asks CreateTable for the table, and registers both with a SimpleFilter whose
 * keys match the property names. Each row links to ViewErrorLogEntryPage in a modal and has a
 * button that calls the DeleteLogMessage Ajax method. A separate button calls DeleteAllMessages.
 * Both delete buttons are pointed at the same table instance through UpdateOnClose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.Common.WebApplication.Pages.Administration.ErrorLogs
{
    [PageTitle("Recent Errors")]
    [CanonicalUrl("/administration/error-log")]
    [SecuredTaskRequired(SecuredTask.Admin_ConfigureOtter)]
    internal sealed class ErrorLogPage : SharedSimplePage
    {
        /// <summary>
        /// Ajax endpoint behind each row's delete button; the row passes its LogMessage_Id as the
        /// argument.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(SecuredTask.Admin_ConfigureOtter)]
        private static void DeleteLogMessage(int id)
        {
            DB.LogMessages_DeleteMessages(id);
        }

        /// <summary>
        /// Ajax endpoint behind the "Delete All Messages" button.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(SecuredTask.Admin_ConfigureOtter)]
        private static void DeleteAllMessages()
        {
            // Passes null where DeleteLogMessage passes a single id.
            DB.LogMessages_DeleteMessages(null);
        }

        [QueryStringArgument(IsOptional = true)]
        public string Category { get; set; }

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ErrorLogPage>();

        /// <summary>
        /// Defaults to 25, the same number shown by the empty-valued first option of the row-count
        /// select.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? Count { get; set; } = 25;

        /// <summary>
        /// Defaults to Warning, the level whose option in the severity select is given an empty
        /// value.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? MinimumSeverity { get; set; } = (int)MessageLevel.Warning;

        private Element CreateTable()
        {
            var table = new StyledTable(new StyledTableHeaderRow("Message", "Category", "Date", ""))
            {
                ID = "tblEvents"
            };

            // Maps each message level to the colour style of its InfoBlock; the row loop indexes
            // this by Message_Level, so it expects every returned level to be one of these four
            // keys.
            Dictionary<int, InfoBlockType> infoBlockTypes = new Dictionary<int, InfoBlockType>()
            {
                { (int)MessageLevel.Debug, InfoBlockType.Debug },
                { (int)MessageLevel.Information, InfoBlockType.Information },
                { (int)MessageLevel.Warning, InfoBlockType.Warning },
                { (int)MessageLevel.Error, InfoBlockType.Error }
            };

            bool hasAny = false;
            // An empty Category is turned into null by AH.NullIf before it reaches the query,
            // matching the "all" option whose value is empty.
            foreach (var message in new DB.Context(false).LogMessages_GetMessages(this.Count, this.MinimumSeverity, AH.NullIf(this.Category, string.Empty), null, null, null))
            {
                hasAny = true;
                // The four cells line up with the four header columns; the message cell is clipped
                // to one 500px line with an ellipsis, and its link opens the full entry in a
                // modal.
                table.Rows.Add(new StyledTableRow(
                    new InfoBlock(new ModalHyperLink(ViewErrorLogEntryPage.BuildUrl(message.LogMessage_Id), message.Message_Text) { Style = "color:inherit;" }) { Solid = false, BlockType = infoBlockTypes[message.Message_Level], Style = "max-width: 500px; white-space: nowrap; overflow:hidden; text-overflow: ellipsis;" },
                    AH.CoalesceString(message.Category_Name, "-"),
                    FormatUtcDateTime(message.Logged_Date),
                    new SharedSimplePage.SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteLogMessage, message.LogMessage_Id))
                    {
                        UpdateOnClose = table
                    }
                ));
            }

            // The placeholder spans all four columns so that an empty result still fills the
            // table.
            if (!hasAny)
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no errors to display.") { ColumnSpan = 4 }));

            return table;
        }

        protected override void CreateChildControls()
        {
            // The Select instances are shared by the filter and the banner below, so one control
            // is both shown and read.
            var rowCount = new Select(
                new Option("25", string.Empty),
                new Option("50"),
                new Option("100"),
                new Option("1000")
            );
            // Warning uses an empty value, while the other levels post their numeric level.
            var minSeverity = new Select(
                new Option("Debug", ((int)MessageLevel.Debug).ToString()),
                new Option("Information", ((int)MessageLevel.Information).ToString()),
                new Option("Warning", string.Empty),
                new Option("Error", ((int)MessageLevel.Error).ToString())
            );
            // Only the "all" option is defined here.
            var category = new Select(
                new Option("all", string.Empty)
            );

            var results = this.CreateTable();

            // The keys must match the property names Count, Category and MinimumSeverity so the
            // chosen values bind back to them.
            this.HeadContent.Add(
                new SimpleFilter(results)
                {
                    { "Count", rowCount },
                    { "Category", category },
                    { "MinimumSeverity", minSeverity }
                }
            );

            // Pointing UpdateOnClose at the results table ties this button to the same element the
            // per-row delete buttons target.
            var deleteAllLink = new ActionButtonLink(ActionHandlerDirective.Create(DeleteAllMessages), "Delete All Messages")
            {
                UpdateOnClose = results
            };
            deleteAllLink.Classes.Add("button");
            deleteAllLink.Classes.Add("solid");
            deleteAllLink.Classes.Add("red");

            this.MainContent.Add(
                new Banner(
                    new BannerSection(new Breadcrumb { { "Administration", AdminOverviewBuildUrl() } }, new H1(this.Title)),
                    new BannerSection("Count:", rowCount),
                    new BannerSection("Category:", category),
                    new BannerSection("Minimum Severity:", minSeverity)
                ),
                new ContentContainer(
                    results,
                    new ActionButtonContainer(
                        deleteAllLink
                    )
                )
            );
        }
    }
}
