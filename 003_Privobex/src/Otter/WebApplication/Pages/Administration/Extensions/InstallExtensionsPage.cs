/*
 * Modal page that confirms installing or updating a comma-separated list of extensions at their
 * latest feed versions. Install stores a name-only ExtensionUpdater in ExtensionUpdater.Current,
 * starts it in the background, and sends the browser to the status page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Extensions;

[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[PageTitle("Install Extensions")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/administration/extensions/install")]
internal sealed class InstallExtensionsPage : OtterSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public string Extensions { get; set; }

    public static string BuildUrl(string extensions = null)
    {
        return HttpArgumentProvider.BuildUrl<InstallExtensionsPage>(
            Arg(nameof(Extensions), extensions)
        );
    }

    protected override void CreateChildControls()
    {
        // The argument is marked optional in the query string but is required here; without it,
        // rendering throws.
        if (this.Extensions == null) throw new ArgumentNullException(nameof(this.Extensions));

        // Split does no trimming. For example, "A, B" yields "A" and " B", and each piece is both
        // listed and passed to the updater exactly as split.
        string[] extensionsToInstall = this.Extensions.Split(',');
        var divSummary = new Div(
            InfoBox.Info("Installing or updating extensions will require a service and website restart, causing a short outage."),
            new P(["Click ", new B("Install"), " below to install or update the following extensions:"]),
            new Ul(extensionsToInstall.Select(e => new Li(e)))
        );

        var btnInstall = new PostBackButtonLink("Install", () =>
        {
            // Every name gets a null version, meaning latest. A repeated name makes the updater
            // constructor throw before the task starts.
            ExtensionUpdater.Current = new ExtensionUpdater(extensionsToInstall);
            Task.Run(ExtensionUpdater.Current.UpdateAsync);
            Context.Response.Redirect(InstallExtensionsStatusPage.BuildUrl());
        });

        this.MainContent.AhAdd(divSummary,
            new ActionButtonContainer(btnInstall, new CloseModalButtonLink())
        );
    }
}
