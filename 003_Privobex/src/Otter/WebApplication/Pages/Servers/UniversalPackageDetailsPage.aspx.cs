/*
 * Shows one universal package installed on a server in a modal, chosen by the ServerId and
 * PackageName query arguments. It reads the first matching UPack record and checks that the user
 * may view servers in at least one of the server's environments. It then deserializes the
 * package's persisted XML into a UniversalPackageConfiguration to fill the form fields. If the
 * package is missing or the permission check fails, the modal closes without rendering anything.
 */
using Privobex.Extensions.Configurations;
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers;

[ModalPage]
[CanonicalUrl("/servers/packages/upack")]
internal sealed class UniversalPackageDetailsPage : OtterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int ServerId { get; set; }
    [QueryStringArgument]
    public string? PackageName { get; set; }

    public static string BuildUrl(string? serverId, string? packageName)
    {
        return HttpArgumentProvider.BuildUrl<UniversalPackageDetailsPage>(
            Arg("ServerId", serverId),
            Arg("PackageName", packageName)
        );
    }

    protected override void CreateChildControls()
    {
        // The title is set before any check, so it uses the query value even when no package is
        // found.
        this.Title = this.PackageName + " Package Details";

        var package = DB.ServerPackages_GetPackages(this.ServerId, "UPack", this.PackageName).FirstOrDefault();

        if (package == null)
        {
            this.CloseModalWindow();
            return;
        }

        var server = DB.Servers_GetServer(this.ServerId);
        // Example: a server in environments 2 and 5 gives [2, 5], and the check passes if the user
        // holds Servers_View in either of them.
        var envIds = server.Environments_Slim.Select(e => e.Environment_Id).ToList();

        if (!WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Servers_View, envIds))
        {
            this.CloseModalWindow();
            return;
        }


        var config = Persistence.DeserializeFromPersistedObjectXml<UniversalPackageConfiguration>(package.PackageDetails_Xml);

        this.MainContent.Add(
            new H2("Package Information"),
            new SlimFormField("Name:", package.Package_Name),
            new SlimFormField("Version:", package.Package_Version),
            new SlimFormField("Path:", AH.CoalesceString(config.Path, "(unknown)")),
            new SlimFormField("URL:", AH.CoalesceString(package.Url_Text, "(unknown)")),
            new SlimFormField("Cached:", config.Cached ? "yes" : "no"),
            new H2("Installation Information"),
            new SlimFormField("Date:", DateTimeOffset.TryParse(config.Date, out var date) ? WUtil.FormatUtcDateTime(date) : AH.CoalesceString(config.Date, "(unknown)")),
            new SlimFormField("Reason:", AH.CoalesceString(config.Reason, "(not specified)")),
            new SlimFormField("Tool:", AH.CoalesceString(config.Tool, "(not specified)")),
            new SlimFormField("User:", AH.CoalesceString(config.User, "(unknown)")),
            new ActionButtonContainer(
                new CloseModalButtonLink("Close")
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
