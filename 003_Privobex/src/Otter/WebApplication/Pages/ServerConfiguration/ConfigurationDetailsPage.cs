/*
 * Shows, in a modal, the collected state of one server configuration item, identified by server
 * id, type name and key name, with its drift status and its properties. Access is checked against
 * the server's environments. Without view rights in any of them the modal closes. Without
 * password-view rights, encrypted values stay hidden even if the query string asks for them.
 * Multi-line property values are rendered as text fragments separated by line-break elements.
 */
using System.Text.RegularExpressions;
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.ServerConfiguration;

[CanonicalUrl("/configuration/details")]
[ModalPage(MinimumHeight = 400, MinimumWidth = 640)]
internal sealed class ConfigurationDetailsPage : OtterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl(int serverId, string typeName, string keyName, bool? displayEncrypted = null) => HttpArgumentProvider.BuildUrl<ConfigurationDetailsPage>(
        Arg("ServerId", serverId),
        Arg("TypeName", typeName),
        Arg("KeyName", keyName),
        Arg("DisplayEncrypted", displayEncrypted)
    );

    [QueryStringArgument]
    public int ServerId { get; set; }
    [QueryStringArgument]
    public string? TypeName { get; set; }
    [QueryStringArgument]
    public string? KeyName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool DisplayEncrypted { get; set; }

    protected override void CreateChildControls()
    {
        var info = global::Privobex.Otter.Data.DB.ServerConfigurations_GetConfiguration(ServerId, TypeName, KeyName);
        if (info == null)
        {
            this.CloseModalWindow();
            return;
        }

        var serverInfo = global::Privobex.Otter.Data.DB.Servers_GetServer(ServerId);
        // Permission checks use every environment the server belongs to, and a right in any one of
        // them is enough.
        var serverEnvironments = serverInfo.Environments_Slim.Select(e => e.Environment_Id).ToList();

        if (!WebUserContext.CanPerformTaskInAnyEnvironments(global::Privobex.Security.OtterSecuredTask.ConfigurationPlans_View, serverEnvironments))
        {
            this.CloseModalWindow();
            return;
        }

        var canManageSensitiveData = WebUserContext.CanPerformTaskInAnyEnvironments(global::Privobex.Security.OtterSecuredTask.Credentials_ViewPasswords, serverEnvironments);
        if (!canManageSensitiveData)
            this.DisplayEncrypted = false;

        this.Title = $"{info.Server_Name} {info.ServerConfigurationKey_Name} {info.ServerConfigurationType_Name}";
        global::Privobex.Extensibility.Configurations.PersistedConfiguration? config = null;
        // An empty stored configuration leaves config null, which produces the "does not exist"
        // row below.
        if (!string.IsNullOrEmpty(info.ServerConfiguration_Configuration))
        {
            config = Serialization.Persistence.DeserializeFromPersistedObjectXml<global::Privobex.Extensibility.Configurations.PersistedConfiguration>(info.ServerConfiguration_Configuration, allowMissingProperties: true);
        }
        // The link appears only when it would change something: encrypted values are not already
        // shown, the configuration has some, and the user may view them.
        var showHideEncryptedLink = !this.DisplayEncrypted 
            && config != null 
            && config.HasEncryptedProperties 
            && canManageSensitiveData;
        this.MainContent.Add(
            new StyledTable(
                new StyledTableRow("Server name:", info.Server_Name),
                new StyledTableRow("Type:", info.ServerConfigurationType_Name),
                new StyledTableRow("Key:", info.ServerConfigurationKey_Name),
                new StyledTableRow("Status:", info.DriftDetected_Indicator == true ? InfoBlock.Drifted("Drifted") : InfoBlock.Success("Current")),
                new StyledTableRow("Collected on:", WUtil.FormatUtcDateTime(info.CollectedOn_Execution_Start_Date))
            ),
            new Privobex.Web.Controls.SimpleHtml.H3("Collected Configuration"),
            new StyledTable(GetPropertyRows(config)),
            new ActionButtonContainer(
                new ButtonLink(BuildUrl(this.ServerId, this.TypeName!, this.KeyName!, true), "Show Encrypted") { Visible = showHideEncryptedLink },
                new CloseModalButtonLink()
            )
        );
    }

    private IEnumerable<StyledTableRow> GetPropertyRows(global::Privobex.Extensibility.Configurations.PersistedConfiguration? config)
    {
        if (config == null) return [new StyledTableRow("This configuration item does not exist.")];

        // Passes true unless encrypted display was both requested and allowed.
        var props = config.GetPropertiesForDisplay(!this.DisplayEncrypted);
        return props.Select(p => new StyledTableRow(p.Key, FormatPropertyValue(p.Value)));
    }
    private static object FormatPropertyValue(string value)
    {
        // Blank or whitespace-only values render as an empty string instead of a cell.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        return new StyledTableCell(FormatValueLinesCore(value)); 
    }
    private static IEnumerable<object> FormatValueLinesCore(string value)
    {
        // Splitting on LF or CRLF turns "a\r\nb\nc" into "a", br, "b", br, "c". A trailing line
        // break yields a final empty fragment after the last br.
        var lines = Regex.Split(value, @"\r?\n");

        // single-line values do not need to be split and re-constructed with <br>
        if (lines.Length == 1)
        {
            yield return lines[0];
            yield break;
        }

        foreach (var part in lines.Take(lines.Length - 1))
        {
            yield return part;
            yield return new Element("br");
        }
        yield return lines.Last();
    }

    /// <summary>
    /// Performs no checks here, because the environment-based checks run in CreateChildControls
    /// once the server's environments are loaded.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
        return;
    }
}
