/*
 * Shows a notice only to users who may configure Otter, and only while infrastructure
 * synchronization and its banner setting are both on. The notice explains that synced servers,
 * roles and environments must be edited at the external source and links to the administration
 * overview. Its "Don't Show Again" button calls HideBanner, which turns the banner setting off.
 */
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.Otter.WebApplication.Controls;

public class InfrastructureSyncWarningBox : InfoBox
{
    public InfrastructureSyncWarningBox()
    {
        this.Visible = OtterConfig.InfrastructureSync.Enabled && OtterConfig.InfrastructureSync.ShowBanner && WebUserContext.CanPerformTask(Privobex.Security.OtterSecuredTask.Admin_ConfigureOtter);
        this.BoxType = InfoBoxType.Notice;

        this.Controls.Add(
            new P(
                "Automatic infrastructure synchronization is enabled, therefore servers, roles, and environments are automatically synchronized from an external source and must be edited there. Visit the ",
                new A(AdministrationOverviewPage.BuildUrl(), "Administration Overview page"),
                " to modify synchronization settings."
            ),
            new ActionButtonContainer(
                new ActionButtonLink(ActionHandlerDirective.Create(HideBanner), "Don't Show Again")
            )
        );
    }

    [AjaxMethod]
    private static void HideBanner()
    {
        // The AJAX method checks the configure privilege on the server itself, because hiding the
        // box does not limit who can call the method.
        WebUserContext.ValidatePrivileges(Privobex.Security.OtterSecuredTask.Admin_ConfigureOtter);
        OtterConfig.InfrastructureSync.ShowBanner = false;
    }
}
