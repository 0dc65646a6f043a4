/*
 * Static modal page that tells administrators how to roll an extension back to an older version
 * through the extension's Change Version install flow. It has no inputs or actions beyond closing.
 */
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Extensions;

[ModalPage]
[PageTitle("Restore Old Extension Versions")]
[CanonicalUrl("/administration/extensions/restore")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class RestoreOldVersionsPage : OtterSimplePage
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<RestoreOldVersionsPage>();
    }

    protected override void CreateChildControls()
    {
        // The page only shows text; the steps it lists lead to the version-choice install page.
        this.MainContent.AhAdd(
            new InfoBox(InfoBoxType.Info,
                new P([new B("For debugging purposes only: "), "It is recommended to use the latest version of an extension, but when an older version of an extension is needed it can be restored by:"]),
                new Element("ol", [
                    new Li("Click the Extension name"),
                    new Li("Click the \"Change Version\" button in the upper right corner"),
                    new Li("Select the version you would like to restore"),
                    new Li("Click \"Install\"")
                ])
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
