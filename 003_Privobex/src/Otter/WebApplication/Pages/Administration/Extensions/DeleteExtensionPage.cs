/*
 * Shows a modal confirmation for deleting the installed extension named by the ExtensionName query
 * argument. When confirmed, it finds the extension by a case-insensitive name match, deletes its
 * file, restarts the Otter service nodes and then restarts this process. If no extension matches,
 * nothing is deleted and the modal simply closes.
 */
using Privobex.Extensibility;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.Otter.WebApplication.Pages.Administration.Extensions;

[CanonicalUrl("/administration/extensions/delete")]
[ModalPage(MinimumHeight = 250, MinimumWidth = 500)]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class DeleteExtensionPage : OtterSimplePage
{
    public static string BuildUrl(string extensionName) => HttpArgumentProvider.BuildUrl<DeleteExtensionPage>(Arg(nameof(ExtensionName), extensionName));
    [QueryStringArgument]
    public string? ExtensionName { get; set; }

    protected override void CreateChildControls()
    {
        this.Title = "Delete " + this.ExtensionName + " Extension";

        this.MainContent.Add(
            InfoBox.Warning(new P("Deleting an extension may break functionality; in addition, this will restart the site, causing a brief outage of the system.")),
            new ActionButtonContainer([
                new PostBackButtonLink("Delete Extension", () =>
                {
                    // The lookup runs at click time, not when the page is rendered. A null
                    // ExtensionName makes Equals return false for every extension, so nothing
                    // matches.
                    var ext = ExtensionsManager.GetExtensions().FirstOrDefault(e => e.Name.Equals(this.ExtensionName, StringComparison.OrdinalIgnoreCase));
                    if (ext != null)
                    {
                        File.Delete(ext.Path);
                        // The file is deleted first, so both restarts happen after it is gone.
                        OtterServiceMessenger.RestartNodes();
                        RestartMan.RestartProcess();
                    }

                    this.CloseModalWindow(true);
                })
                {
                    // Solid red styling marks this as the destructive action.
                    Classes = { "button", "solid", "red" }
                },
                new CloseModalButtonLink()
            ])
        );
    }
}
