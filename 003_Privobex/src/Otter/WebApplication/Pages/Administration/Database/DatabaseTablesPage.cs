/*
 * Builds the admin page that lists every database table with its row count and size. Table
 * information is fetched once per request through DbCleanupMan, before the controls are built. A
 * local async iterator then supplies the rows to an AhTable: it sorts the captured list by the
 * filter's column and direction, and formats each entry. Legacy tables, and a PackageDownloads
 * table at or above a size limit, are wrapped in warning blocks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using HtmlTable = Privobex.Web.Controls.SimpleHtml.Table;

#nullable enable

namespace Privobex.Otter.WebApplication.Pages.Administration.Database;

[CanonicalUrl("/administration/database/tables")]
[PageTitle("Database Tables Page")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class DatabaseTablesPage : OtterSimplePage
{
    /// <summary>
    /// Compared with &gt;= against TableInfo.Size for the PackageDownloads row only, so a table
    /// exactly at this value is already flagged.
    /// </summary>
    private const long ExcessiveDownloadSize = 800000000;
    private const long OldDownloadRowCount = 100000;
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<DatabaseTablesPage>();
    protected override async Task CreateChildControlsAsync()
    {
        using var rubbishMan = DbCleanupMan.Create();
        // The request's cancellation token is passed so that an aborted request can stop the
        // query.
        var allTables = await rubbishMan.GetAllTableRowsAsync(this.Context.CancellationToken);
        var oldTables = allTables.Where(t => t.Legacy).ToList();

        var tabs = new ContentContainer(
            new SolidTabs(
                new Tab("Overview", DatabaseOverviewPage.BuildUrl()),
                new Tab("Tables & Data Storage", DatabaseTablesPage.BuildUrl(), isActive: true)
            )
        );

        // The header cells' OrderByKey values must match the cases in the switch inside
        // GetTableRowsAsync. The rows argument is empty because rows come only from GetRowsAsync.
        this.MainContent.Add(
            new OtterAdminBanner(this.Title)
            {
                { "Overview", DatabaseOverviewPage.BuildUrl() }
            },
            new ContentContainer(
                new SolidTabs(
                    new Tab("Overview", DatabaseOverviewPage.BuildUrl()),
                    new Tab("Tables & Data Storage", DatabaseTablesPage.BuildUrl(), isActive: true)
                ),
                new AhTable(
                    new AhTableHeaderRow(
                        new AhTableHeaderCell("Name") { OrderByKey = "Name" },
                        new AhTableHeaderCell("Rows") { OrderByKey = "Rows" },
                        new AhTableHeaderCell("Size") { OrderByKey = "Size" }
                    ),
                    [])
                {
                    // Ordering lets a click on a header set filter.OrderBy to that cell's
                    // OrderByKey and toggle filter.Descending.
                    AllowOrdering = true,
                    GetRowsAsync = GetTableRowsAsync,
                })
        );

        // Does no database work: it only sorts and formats the allTables list captured from the
        // enclosing method, each time the table asks for rows.
        async IAsyncEnumerable<AhTableRow> GetTableRowsAsync(AhTableFilter filter, [EnumeratorCancellation] CancellationToken token)
        {
            IEnumerable<DbCleanupMan.TableInfo> all = allTables.AsEnumerable();

            // Any OrderBy other than "Rows" or "Size", including "Name" or null, sorts by name.
            // For example, OrderBy "Size" with Descending true lists the largest table first.
            var ordered = filter.OrderBy switch
            {
                "Rows" => filter.Descending ? all.OrderByDescending(t => t.Rows) : all.OrderBy(t => t.Rows),
                "Size" => filter.Descending ? all.OrderByDescending(t => t.Size) : all.OrderBy(t => t.Size),
                _ => filter.Descending ? all.OrderByDescending(t => t.Name) : all.OrderBy(t => t.Name)
            };

            foreach (var table in ordered)
            {
                // Typed as object so the plain text can be replaced by an InfoBlock control that
                // wraps it.
                object name = table.Name;
                object size = WUtil.FormatSize(table.Size);

                if (table.Legacy)
                    name = new InfoBlock(InfoBlockType.Warning, name) { Title = "Legacy Table (purge recommended)", Solid = false };

                // An exact, case-sensitive name match, so only this one table gets the size check.
                if (table.Name == "PackageDownloads")
                {
                    if (table.Size >= ExcessiveDownloadSize)
                        size = new InfoBlock(InfoBlockType.Warning, size) { Title = "Excessive Size (delete recommended)", Solid = false };
                }

                // N0 adds group separators and drops decimals, so 1234567 shows as "1,234,567"
                // under an en-US culture.
                yield return new AhTableRow(name, $"{table.Rows:N0}", size);
            }
        }
    }
}
