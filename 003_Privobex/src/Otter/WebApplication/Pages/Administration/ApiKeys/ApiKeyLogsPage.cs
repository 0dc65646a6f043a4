/*
 * Lists API key access log entries inside the API keys tab set, optionally narrowed to one key by
 * the ApiKeyId query-string argument. Each row's date opens ApiKeyLogDetailsPage for that entry in
 * a modal. A placeholder row is shown only when the query returns no entries.
 */
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.Otter.WebApplication.Pages.Administration.ApiKeys;

[CanonicalUrl("/administration/api-keys/access-logs")]
[PageTitle("API Key Access Logs")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ApiKeyLogsPage : OtterSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public int? ApiKeyId { get; set; }

    /// <summary>
    /// Kept as a raw string so the word "all" can be told apart from a numeric row count.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Count { get; set; }

    public static string BuildUrl(int? apiKeyId = null) => HttpArgumentProvider.BuildUrl<ApiKeyLogsPage>(Arg("ApiKeyId", apiKeyId));

    protected override void CreateChildControls()
    {
        // The literal "all" yields a null limit. Anything else goes through AH.ParseInt, and when
        // that returns null the limit is 25. For example, Count=100 gives 100 and Count=abc gives
        // 25.
        int? limit = this.Count == "all" ? null : (AH.ParseInt(this.Count) ?? 25);
        var logs = DB.ApiKeys_GetAccessLogs(this.ApiKeyId, limit);

        var table = new StyledTable(
            new StyledTableHeaderRow("Date", "API Key", "Request URL", "Response Code"),
            from log in logs
            select new StyledTableRow(
                new ModalHyperLink(ApiKeyLogDetailsPage.BuildUrl(log.ApiKeyAccessLog_Id), WUtil.FormatUtcDateTime(log.Request_Date)),
                log.ApiKey_Text,
                log.Request_Url,
                log.Response_StatusCode
            ),
            new StyledTableRow(new StyledTableCell("There are no API request logs.") { ColumnSpan = 5 }) { Visible = logs.Count == 0 }
        );

        AhControls.Add(
            this.MainContent,
            new OtterAdminBanner(
                this.Title
            ),
            new ContentContainer(
                new ApiKeysTabs(ApiKeysTabs.SelectedTab.ApiKeyLogs),
                new BorderBox(table)
            )
        );
    }
}
