/*
 * Modal status page that polls the running extension install. Rendering hands a client script two
 * AJAX URLs: one returns the current updater's progress, and one restarts the web nodes and
 * process.
 */
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Extensions;

[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[PageTitle("Install Extensions")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/administration/extensions/install/status")]
internal sealed class InstallExtensionsStatusPage : OtterSimplePage
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<InstallExtensionsStatusPage>();
    }

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new KnockoutContainer(this)
            {
                EntryPoint = "InstallExtensionsStatusPage.Init",
                InputArguments = new
                {
                    statusUrl = Ajax.GetUrl(GetUpdateStatus),
                    restartUrl = Ajax.GetUrl(RestartWeb)
                }
            }
        );
    }

    [AjaxMethod]
    private static object GetUpdateStatus()
    {
        var eu = ExtensionUpdater.Current;
        // Returns null when no install has been started in this process, for example after a
        // restart has cleared the static field.
        if (eu == null) return null;

        // Success is true only once the install is done without an error.
        return new { eu.LatestMessage, Status = new { eu.Error, Success = eu.Done && !eu.Error }, eu.Done };
    }

    [AjaxMethod]
    private static void RestartWeb()
    {
        OtterServiceMessenger.RestartNodes();
        RestartMan.RestartProcess();
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new JavascriptResource("/pages/administration/extensions/installextensionsstatuspage.cs.js"));
    }
}
