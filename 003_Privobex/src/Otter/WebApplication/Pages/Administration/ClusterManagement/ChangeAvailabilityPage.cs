/*
 * A modal page that switches either service high-availability mode or web load-balancing mode on
 * or off. The HighAvailability query flag chooses which setting the title, current value and
 * ChangeMode call use. The server only renders a Knockout container and passes it the inputs and
 * AJAX URLs. The client script loaded in AddSideBySideResources drives the toggle. ChangeMode
 * saves the setting and restarts the process, while Ping only returns a constant.
 */
using System.Threading;
using Privobex.Otter.WebApplication;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.ClusterManagement;

[ModalPage(Width = 640, Height = 400)]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[CanonicalUrl("/administration/high-availability/configure")]
internal sealed class ChangeAvailabilityPage : OtterSimplePage
{
    /// <summary>
    /// The flag is bound from the query string through the Y/N argument attribute. BuildUrl writes
    /// it the same way.
    /// </summary>
    [YNQueryStringArgument]
    public bool HighAvailability { get; set; }

    public static string BuildUrl(bool highAvailability) => HttpArgumentProvider.BuildUrl<ChangeAvailabilityPage>(Arg(nameof(HighAvailability), highAvailability));

    protected override void CreateChildControls()
    {
        if (this.HighAvailability)
        {
            this.Title = "High Availability";
        }
        else
        {
            this.Title = "Load Balancing Configuration";
        }

        // The true branch reads the service setting and the false branch reads the web setting,
        // matching how ChangeMode writes them.
        var currentSetting = this.HighAvailability ? OtterConfig.Service.HighAvailabilityMode : OtterConfig.Web.LoadBalancingMode;

        // The tuple order (mode flag, current value, a fixed false, licensed flag, ChangeMode URL,
        // Ping URL) is positional input for the client script. The licensed flag is false for free
        // or invalid licenses.
        this.MainContent.Add(
            new KnockoutContainer(this)
            {
                InputArguments = (
                    this.HighAvailability,
                    currentSetting,
                    false,
                    !Privobex.Otter.Licensing.LicensingInformation.IsFreeEditionOrInvalid,
                    Ajax.GetUrl(ChangeMode),
                    Ajax.GetUrl(Ping)
                )
            },
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }

    [AjaxMethod]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    private static object? ChangeMode(bool highAvailability, bool enabled)
    {
        if(highAvailability)
        {
            OtterConfig.Service.HighAvailabilityMode = enabled;
        }
        else
        {
            OtterConfig.Web.LoadBalancingMode = enabled;
        }

        // The process is restarted right after the value is saved, and the request then waits one
        // second before answering.
        RestartMan.RestartProcess();
        Thread.Sleep(1000);
        return 1000;
    }

    [AjaxMethod]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    public static object? Ping()
    {
        // Does no work beyond returning a constant, so a call succeeds whenever the server
        // answers.
        return 1000;
    }

    protected override void AddSideBySideResources() => this.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/administration/clustermanagement/changeavailabilitypage.cs.js"));
}
