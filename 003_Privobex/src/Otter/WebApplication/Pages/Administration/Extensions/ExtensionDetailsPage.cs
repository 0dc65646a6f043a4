/*
 * Shows one installed extension's version and its components on a full page. Components are
 * grouped by the simple name of their base type; groups are ordered by that name and rows by
 * display name. The Delete and Change Version actions open as modals and lead back to the
 * extensions overview when closed. An unknown name throws instead of rendering.
 */
using Privobex.Extensibility;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.Otter.WebApplication.Pages.Administration.Extensions;

[CanonicalUrl("/administration/extensions/extension")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ExtensionDetailsPage : OtterSimplePage
{
    public static string BuildUrl(string extensionName) => HttpArgumentProvider.BuildUrl<ExtensionDetailsPage>(Arg(nameof(ExtensionName), extensionName));
    [QueryStringArgument]
    public string? ExtensionName { get; set; }

    protected override void CreateChildControls()
    {
        this.Title = this.ExtensionName + " Extension";
        // The static string.Equals accepts null on either side, so a missing name finds no match
        // and reaches the throw.
        var ext = ExtensionsManager.GetExtensions().FirstOrDefault(e => string.Equals(e.Name, this.ExtensionName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Invalid extension name.");

        // Replaces the title set above once the extension is found, adding its version, for
        // example "Foo Extension (1.2.0)".
        this.Title = this.ExtensionName + $" Extension ({ext.Version})";

        // Grouping uses the base type's Name without its namespace, case-insensitively. Two base
        // types with the same simple name therefore share one section.
        var componentGroups = ext.AllComponents
            .GroupBy(c => c.ComponentBaseType.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key);

        var baseContainer = new ContentContainer(new ActionButtonContainer(
            new MultiButtonLink(
                new ModalHyperLink(DeleteExtensionPage.BuildUrl(this.ExtensionName!), "Delete Extension") { RedirectToOnClose = ExtensionsOverviewPage.BuildUrl() },
                new A(InstallExtensionVersionPage.BuildUrl(ext.Name, ext.Version.ToString()), "Change Version").ToModalLink(ExtensionsOverviewPage.BuildUrl())
            )
        )
        {
            // Delete and change-version actions are hidden for Privobex.SDK, but the component
            // sections added to this container below stay visible.
            Visible = !ExtensionName!.Equals("Privobex.SDK", StringComparison.OrdinalIgnoreCase)
        });

        foreach (var component in componentGroups)
        {
            // A null Description renders as an empty cell.
            var componentDetailsTable = new StyledTable(
                from c in component
                let name = AH.CoalesceString(c.Name, c.ComponentType.Name)
                orderby name
                select new StyledTableRow(name, c.Description ?? string.Empty)
            );

            var key = component.Key;
            baseContainer.Controls.Add(new TitledContainer(key, componentDetailsTable));
        }

        // The banner shows the versioned title, with a link back to the extensions overview.
        this.MainContent.Add(new OtterAdminBanner(this.Title)
        {
            { "Extensions", ExtensionsOverviewPage.BuildUrl() }
        }, baseContainer);
    }
}
