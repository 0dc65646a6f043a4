/*
 * Shows a table of database index statistics, giving each named index its average fragmentation
 * and row count, under a tab bar shared with the Diagnostic Center.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.ErrorLogs
{
    [PageTitle("SQL Index Status")]
    [CanonicalUrl("/administration/index-status")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class IndexStatusPage : OtterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<IndexStatusPage>();

        protected override async Task CreateChildControlsAsync()
        {
            // Entries with a null or empty index name are dropped before the table is built.
            var indexStats = (await DB.System_GetIndexStatisticsAsync()).Where(s => !string.IsNullOrEmpty(s.Index_Name));

            var table = new StyledTable(new StyledTableHeaderRow("Index", "Average Fragmentation"));

            foreach (var state in indexStats)
            {
                // Each row reads, for example, "37.5% over 1200 rows", using the values exactly as
                // the query returned them.
                table.Rows.Add(
                    new StyledTableRow(
                        state.Index_Name,
                        $"{state.AverageFragmentation_Percent}% over {state.Record_Count} rows"
                    )
                );
            }

            this.MainContent.Add(
                new OtterAdminBanner(
                    "SQL Index Status"
                ),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Log Messages", DiagnosticCenterPage.BuildUrl()),
                        new Tab("SQL Index Status", BuildUrl(), true)
                    ),
                    table
                )
            );
        }
    }
}
