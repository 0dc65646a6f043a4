/*
 * Confirms and carries out removal of an extension named in the query string, inside a modal. The
 * delete button posts back, deletes the matching extension file, starts an ASP.NET application
 * shutdown, and closes the modal toward the extensions overview page.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using Privobex.Extensibility;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    [SecuredTaskRequired(SecuredTask.Admin_ConfigureOtter)]
    [ModalPage(MinimumHeight = 250, MinimumWidth = 500)]
    [CanonicalUrl("/administration/extensions/delete")]
    internal sealed class DeleteExtensionPage : SharedSimplePage
    {
        [QueryStringArgument]
        public string ExtensionName { get; set; }
        public static string BuildUrl(string extensionName) => HttpArgumentProvider.BuildUrl<DeleteExtensionPage>(Arg(nameof(ExtensionName), extensionName));

        protected override void CreateChildControls()
        {
            this.Title = $"Delete {this.ExtensionName} Extension";

            // The lambda runs only when the button posts back, not when the page is first
            // rendered.
            var deleteLink = new PostBackButtonLink("Delete Extension", () =>
            {
                // The name is matched without regard to case. When nothing matches, no file is
                // deleted, but the shutdown below still runs.
                var extension = GetExtensions().FirstOrDefault(e => e.Name.Equals(this.ExtensionName, StringComparison.OrdinalIgnoreCase));
                if (extension != null)
                    File.Delete(extension.Path);

                // Starts a graceful shutdown of the ASP.NET application domain so the site
                // restarts. This is the restart the warning text describes.
                HostingEnvironment.InitiateShutdown();

                this.CloseModalWindow(ExtensionsOverviewPage.BuildUrl());
            });
            deleteLink.Classes.Add("button");
            deleteLink.Classes.Add("solid");
            deleteLink.Classes.Add("red");

            this.MainContent.Add(
                InfoBox.Warning(new P("Deleting an extension may break functionality; in addition, this will restart the site, causing a brief outage of the system.")),
                new ActionButtonContainer(
                    deleteLink,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
