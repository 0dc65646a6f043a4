/*
 * Renders a modal detail view for one API key access log entry, picked by the AccessLogId
 * query-string argument. CreateChildControls loads the entry once from the database. It lays out
 * the key, request line, client address, status code and UTC date in a table, followed by the raw
 * request and response bodies decoded as UTF-8 text.
 */
using Privobex.ExecutionEngine;
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.Otter.WebApplication.Pages.Administration.ApiKeys;

[ModalPage(MinimumWidth = 720, MinimumHeight = 550)]
[CanonicalUrl("/administration/api-keys/access-logs/details")]
[PageTitle("API Key Log Details")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ApiKeyLogDetailsPage : OtterSimplePage
{
    /// <summary>
    /// Required argument; BuildUrl is how other pages produce a link that carries it.
    /// </summary>
    [QueryStringArgument]
    public int AccessLogId { get; set; }

    public static string BuildUrl(int accessLogId) => HttpArgumentProvider.BuildUrl<ApiKeyLogDetailsPage>(Arg("AccessLogId", accessLogId));

    protected override void CreateChildControls()
    {
        var log = DB.ApiKeys_GetAccessLog(this.AccessLogId);

        // A null request or response body is replaced by an empty array, so its Pre block simply
        // shows as empty.
        AhControls.Add(
            this.MainContent,
            new StyledTable(
                new StyledTableRow("API key:", log.ApiKey_Text),
                new StyledTableRow("URL:", log.Request_Method + " " + log.Request_Url),
                new StyledTableRow("IP address:", log.Request_Ip_Address),
                new StyledTableRow("Response code:", log.Response_StatusCode),
                new StyledTableRow("Date:", WUtil.FormatUtcDateTime(log.Request_Date))
            ),
            new H3("Request body:"),
            new Pre(PrivobexLib.UTF8Encoding.GetString(log.Request_Body ?? [])),
            new H3("Response body:"),
            new Pre(PrivobexLib.UTF8Encoding.GetString(log.Response_Body ?? []))
        );
    }
}
