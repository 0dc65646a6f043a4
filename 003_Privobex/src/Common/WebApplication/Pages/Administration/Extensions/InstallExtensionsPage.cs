/*
 * Modal confirmation page that lists the extensions named in the comma-separated Extensions query
 * argument. On Install, it starts a background ExtensionUpdater for those names and redirects to
 * the status page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    [CanonicalUrl("/administration/extensions/install")]
    [SecuredTaskRequired(SecuredTask.Admin_ConfigureOtter)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    [PageTitle("Install Extensions")]
    internal sealed class InstallExtensionsPage : SharedSimplePage
    {
        [QueryStringArgument] public string Extensions { get; set; }

        public static string BuildUrl(string extensions) => HttpArgumentProvider.BuildUrl<InstallExtensionsPage>(Arg(nameof(Extensions), extensions));

        protected override void CreateChildControls()
        {
            // Splits on commas without trimming, so 'A,B' yields 'A' and 'B', while 'A, B' keeps
            // the leading space in ' B'. The same strings are both listed on the page and passed
            // to the updater.
            var extensionsToInstall = this.Extensions.Split(',');

            this.MainContent.Add(
                new Div(
                    InfoBox.Info("Installing or updating extensions will require a service and website restart, causing a short outage."),
                    new P(
                        "Click ",
                        new B("Install"),
                        " below to install or update the following extensions:"
                    ),
                    new Ul(
                        from e in extensionsToInstall
                        select new Li(e)
                    )
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Install",
                        () =>
                        {
                            // The run is published in ExtensionUpdater.Current before the
                            // redirect, so the status page can find it as soon as it loads.
                            ExtensionUpdater.Current = new ExtensionUpdater(extensionsToInstall);
                            // Runs the update on the thread pool without awaiting it, so this
                            // postback returns at once while the downloads continue.
                            Task.Run(new Func<Task>(ExtensionUpdater.Current.UpdateAsync));

                            this.RedirectAndCompleteRequest(InstallExtensionsStatusPage.BuildUrl());
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
