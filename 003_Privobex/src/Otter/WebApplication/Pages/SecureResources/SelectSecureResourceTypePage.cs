/*
 * Shows a modal pick list with one entry per secure resource component type, sorted by name. Each
 * entry links to EditSecureResourcePage with that component type. The class attribute requires the
 * Credentials_Manage task.
 */
using Privobex.Extensibility;
using Privobex.Extensibility.SecureResources;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.SecureResources;

[ModalPage]
[CanonicalUrl("/secure-resources/select-type")]
[PageTitle("Select Secure Resource Type")]
[SecuredTaskRequired(OtterSecuredTask.Credentials_Manage)]
internal sealed class SelectSecureResourceTypePage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectSecureResourceTypePage>();

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new PickList(
                ExtensionsManager.GetComponentsByBaseClass<SecureResource>()
                    .OrderBy(c => c.Name)
                    .Select(c => new PickListItem(EditSecureResourcePage.BuildUrl(c.ComponentType), c.Name, c.Description))
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
