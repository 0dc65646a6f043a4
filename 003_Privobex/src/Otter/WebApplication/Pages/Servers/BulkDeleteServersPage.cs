/*
 * Confirms and deletes several servers whose IDs arrive in the optional Values query array. With
 * no IDs it shows an error and stops. Otherwise it lists the server names and, on post-back,
 * deletes every ID inside one database transaction before closing the modal.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.Otter.Data.DB;

namespace Privobex.Otter.WebApplication.Pages.Servers
{
    [ModalPage(MinimumHeight = 400, MinimumWidth = 640)]
    [CanonicalUrl("/servers/bulk-delete")]
    [PageTitle("Bulk Delete Servers")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.OtterSecuredTask.Servers_Manage)]
    internal sealed class BulkDeleteServersPage : OtterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int[] Values { get; set; } = [];

        public static string BuildUrl()
        {
            return BuildUrlBase<BulkDeleteServersPage>();
        }

        protected override void CreateChildControls()
        {
            if (this.Values.Length == 0)
            {
                MainContent.Add(InfoBox.Error("No servers were selected."));
                return;
            }

            // One lookup per selected ID, so the confirmation count equals the number of IDs
            // passed.
            var servers = this.Values.Select(id => Servers_GetServer(id, null).Servers_Extended.FirstOrDefault()).ToList();

            var btnDeleteServers = new PostBackButtonLink("Delete Servers", () =>
            {
                // CommitTransaction is reached only after every delete in the loop has run, and
                // the loop uses the raw IDs rather than the loaded rows.
                var transaction = new Privobex.Otter.Data.DB.Context();
                transaction.BeginTransaction();
                foreach (var server in Values)
                    transaction.Servers_DeleteServer(server);
                transaction.CommitTransaction();
                this.CloseModalWindow();
            }) { Color = ButtonColor.Red };

            this.MainContent.Add(
                InfoBox.Warning(
                    new H2($"Are you sure you want to delete {servers.Count} servers?"),
                    new P("There is no way to undo this action.")),
                new SlimFormField("Servers to delete:", servers.Select((v, i) => new Span((i == 0 ? "" : ", "), v.Server_Name))),
                new ActionButtonContainer(
                    btnDeleteServers,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
