/*
 * Renders a modal confirmation page for deleting one server, shown only to users who hold the
 * Servers_Manage task. BuildUrl produces the link to the page, carrying the server id. The page
 * shows a warning, a red delete button and a cancel button. The delete click removes the server
 * with the inherited ServerId through a new data context, then closes the modal.
 */
using System;
using System.Web.UI.WebControls;
using static Privobex.Otter.Data.DB;
using Privobex.Licensing;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Servers
{
    [ModalPage]
    [LicenseNotRequired]
    [PageTitle("Delete Server")]
    [CanonicalUrl("/servers/delete")]
    [SecuredTaskRequired(OtterSecuredTask.Servers_Manage)]
    internal sealed class DeleteServerPage : ServerPageBase
    {
        /// <summary>
        /// Puts the id into the URL as the argument named "ServerId".
        /// </summary>
        public static string BuildUrl(int serverId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteServerPage>(
                Arg("ServerId", serverId)
            );
        }

        protected override void CreateChildControls()
        {
            var deleteButton = new PostBackButtonLink
            {
                InnerText = "Delete Server",
                Class = "button solid red",
                ClickAsync = async () =>
                {
                    var context = new Context(false);
                    await context.Servers_DeleteServerAsync(this.ServerId);
                    // Runs only after the awaited delete finishes, so if the delete throws, the
                    // modal stays open.
                    this.CloseModalWindow();
                }
            };

            this.MainContent.Add(
                InfoBox.Warning(new P("Deleting a server will remove it completely from Otter, and may cause operation failures.")),
                new ActionButtonContainer(
                    deleteButton,
                    new CloseModalButtonLink { InnerText = "Cancel" }
                )
            );
        }
    }
}
