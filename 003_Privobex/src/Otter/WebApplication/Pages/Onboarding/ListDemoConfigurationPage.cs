/*
 * Lists every stored demo server configuration as one table row, with the server name, the
 * configuration type and key, the configuration's display properties, and a delete button. Each
 * row's XML is parsed separately, so a row that cannot be parsed still shows its database values.
 * The delete button calls DeleteDemoConfig with that row's server, type and key, then refreshes
 * the table.
 */
using Privobex.Agents;
using Privobex.Extensibility.Configurations;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using static Privobex.Serialization.Persistence;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Onboarding;

[CanonicalUrl("/demo/configuration")]
[PageTitle("Demo Configuration")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ListDemoConfigurationPage : OtterSimplePage
{
    public static string BuildUrl() => BuildUrlBase<ListDemoConfigurationPage>();

    protected override void CreateChildControls()
    {
        var st = new StyledTable(new StyledTableRow("Server name", "Type", "Key", "Configuration", ""));
        foreach (var item in DB.DemoServerConfigurations_GetConfigurations())
        {
            // A parse failure of any kind sets cfg to null rather than failing the page, so one
            // bad record cannot stop the other rows from showing.
            PersistedConfiguration? cfg;
            try
            {
                cfg = Privobex.Serialization.Persistence.DeserializeFromPersistedObjectXml<PersistedConfiguration>(item.ServerConfiguration_Configuration, true);
            }
            catch
            {
                cfg = null;
            }
            // When cfg is set, its type and key names are shown; otherwise the row falls back to
            // the database names, and an "Unknown" error replaces the property list.
            st.Rows.Add(
                new StyledTableRow(
                    item.Server_Name,
                    cfg?.ConfigurationTypeName ?? item.ServerConfigurationType_Name,
                    cfg?.ConfigurationKey ?? item.ServerConfigurationKey_Name,
                    cfg != null ? (object)new Ul(cfg.GetPropertiesForDisplay(false).Select(p => new Li((object)p.Key, "=", (object)p.Value))) : InfoBlock.Error("Unknown"),
                    new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteDemoConfig, item.Server_Name, item.ServerConfigurationType_Name, item.ServerConfigurationKey_Name))
                    {
                        UpdateOnClose = st
                    }
                )
            );
        }

        AhControls.Add(MainContent,
            new OtterBanner("DemoServers Configuration"),
            new ContentContainer(
                st
            )
        );
    }

    [AjaxMethod]
    private static void DeleteDemoConfig(string server, string type, string key) => DB.DemoServerConfigurations_SetConfiguration(server, type, key, null);

    [CanonicalUrl("/demo/configuration/edit")]
    internal sealed class EditDemoConfiguration : OtterSimplePage, IPrivilegesValidator
    {
        public string? ServerName { get; set; }
        public string? ConfigType { get; set; }

        public static string BuildUrl() => BuildUrlBase<ListDemoConfigurationPage>();

        public void ValidatePrivileges()
        {
        }
    }
}
