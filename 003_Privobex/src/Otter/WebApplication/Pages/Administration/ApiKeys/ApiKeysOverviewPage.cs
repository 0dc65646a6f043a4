/*
 * Shows every configured API key with its description, a summary of the APIs it may reach, and
 * edit, delete and logs actions. Each key row from the database is paired with its ApiKey object,
 * which is deserialized from the stored configuration XML. GetDescription turns that object's
 * permission flags into the summary cell. Edit and delete open modal pages keyed by the row id,
 * and logs navigates to ApiKeyLogsPage filtered to that key. The header button opens
 * EditApiKeyPage with no id to create a key.
 */
using Privobex.Otter.ApiKeys;
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Administration.ApiKeys;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.Otter.WebApplication.Pages.Administration.ApiKeys;

[CanonicalUrl("/administration/api-keys")]
[PageTitle("API Keys")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ApiKeysOverviewPage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ApiKeysOverviewPage>();

    protected override void CreateChildControls()
    {
        // Materialized with ToList so each configuration is deserialized once, and the same list
        // feeds both the rows and the empty-state count.
        var apiKeys = (
            from k in DB.Context.Default.ApiKeys_GetApiKeys()
            select new
            {
                Data = k,
                Key = Persistence.DeserializeFromPersistedObjectXml<ApiKey>(k.ApiKey_Configuration, true)
            }
        ).ToList();

        var table = new StyledTable(
            new StyledTableHeaderRow(
                "Key",
                "Accessible APIs",
                new StyledTableHeaderCell(" ") { Style = "width: 130px;" }
            ),
            from k in apiKeys
            select new StyledTableRow(
                new Div(
                    k.Data.ApiKey_Text,
                    new P(k.Data.ApiKey_Description ?? "") { Style = "font-size: 11px; margin: 0;" }
                ),
                GetDescription(k.Key),
                new ActionButtonContainer(
                    new ModalHyperLink(EditApiKeyPage.BuildUrl(k.Data.ApiKey_Id), "edit"),
                    " | ",
                    new ModalHyperLink(DeleteApiKeyPage.BuildUrl(k.Data.ApiKey_Id), "delete"),
                    " | ",
                    new A(ApiKeyLogsPage.BuildUrl(k.Data.ApiKey_Id), "logs")
                )
            ),
            new StyledTableRow(new StyledTableCell("There are no API keys configured in the system.") { ColumnSpan = 3 }) { Visible = apiKeys.Count == 0 }
        );

        AhControls.Add(
            this.MainContent,
            new OtterAdminBanner(
                this.Title
            ),
            new ContentContainer(
                new TabsAndButtonContainer(
                    new ApiKeysTabs(ApiKeysTabs.SelectedTab.ApiKeys),
                    new MultiButtonLink(
                        new A(EditApiKeyPage.BuildUrl(), "Create API Key").ToModalLink(table)
                    )
                ),
                new BorderBox(table)
            )
        );
    }

    /// <summary>
    /// Builds the "Accessible APIs" cell. Reflection collects every public readable and writable
    /// bool property of the key's runtime type, and if all of them are true the key is shown as
    /// unrestricted. Otherwise each allowed API adds a label, and each view/change pair collapses
    /// into one label. For example, view and update both true give "Infrastructure API", while view
    /// alone gives "Infrastructure API (view only)". If no labels are added, the cell warns that
    /// the key is blocked.
    /// </summary>
    private static StyledTableCell GetDescription(ApiKey key)
    {
        // All returns true on an empty sequence, so a key type with no such bool properties would
        // also read as unrestricted.
        var togglesActive = key.GetType().GetProperties()
            .Where(p => p.CanRead && p.CanWrite && p.PropertyType == typeof(bool))
            .Select(p => (bool)p.GetValue(key)!)
            .All(t => t);

        if (togglesActive)
        {
            return new StyledTableCell(new InfoBlock("Unrestricted access") { BlockType = InfoBlockType.Important, Solid = false });
        }

        var enabledFunctions = new List<string>(10);

        if (key.AllowNativeApi)
        {
            enabledFunctions.Add("Native API");
        }

        if (key is { CanViewInfrastructure: true, CanUpdateInfrastructure: true })
        {
            enabledFunctions.Add("Infrastructure API");
        }
        else if (key.CanViewInfrastructure)
        {
            enabledFunctions.Add("Infrastructure API (view only)");
        }
        else if (key.CanUpdateInfrastructure)
        {
            enabledFunctions.Add("Infrastructure API (update only)");
        }

        if (key is { CanViewJobStatuses: true, CanTriggerJobs: true })
        {
            enabledFunctions.Add("Job Orchestration API");
        }
        else if (key.CanViewJobStatuses)
        {
            enabledFunctions.Add("Job Orchestration API (view only)");
        }
        else if (key.CanTriggerJobs)
        {
            enabledFunctions.Add("Job Orchestration API (trigger only)");
        }

        if (key.AllowConfigurationManagementApi)
        {
            enabledFunctions.Add("Configuration Management API");
        }

        if (key.AllowVariablesManagementApi)
        {
            enabledFunctions.Add("Variables API");
        }

        if (key.AllowPackageContainerUsageApi)
        {
            enabledFunctions.Add("Package/Container Usage API");
        }

        if (enabledFunctions.Count == 0)
        {
            return new StyledTableCell(new InfoBlock("Key blocked from all access") { BlockType = InfoBlockType.Warning, Solid = false });
        }

        // Labels keep the order of the checks above. For example, native access plus view-only
        // jobs gives "Native API, Job Orchestration API (view only)".
        return new StyledTableCell(string.Join(", ", enabledFunctions));
    }
}
