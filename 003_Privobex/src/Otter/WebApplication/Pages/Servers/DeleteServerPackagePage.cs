/*
 * Modal confirmation page that deletes the stored record of one package on a server. The server
 * comes from the base page through ServerId, while the package type, name and optional version
 * come from the query string. The delete button posts back, runs the delete, then closes the
 * modal; Cancel closes it without a change. The warning text states that the package is not
 * uninstalled, only its record removed.
 */
using System;
using static Privobex.Otter.Data.DB;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers
{
    [ModalPage]
    [PageTitle("Delete Server Package Record")]
    [CanonicalUrl("/servers/delete-package")]
    [SecuredTaskRequired(OtterSecuredTask.Servers_Manage)]
    internal sealed class DeleteServerPackagePage : ServerPageBase
    {
        /// <summary>
        /// Encodes the server id, type, name and version as named query arguments, which bind back
        /// to ServerId and the three properties below.
        /// </summary>
        public static string BuildUrl(int serverId, string type, string name, string version)
        {
            return HttpArgumentProvider.BuildUrl<DeleteServerPackagePage>(Arg(nameof(ServerId), serverId), Arg(nameof(Type), type), Arg(nameof(Name), name), Arg(nameof(Version), version));
        }
        /// <summary>
        /// Overload that takes the server id, package type name, package name and version from an
        /// extended package row.
        /// </summary>
        public static string BuildUrl(ServerPackages_Extended p)
        {
            return BuildUrl(p.Server_Id, p.PackageType_Name, p.Package_Name, p.Package_Version);
        }

        [QueryStringArgument]
        public string Type { get; set; }
        [QueryStringArgument]
        public string Name { get; set; }
        /// <summary>
        /// Version may be missing from the query string; whatever value results is passed unchanged
        /// to the delete call and shown in the warning text.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Version { get; set; }

        protected override void CreateChildControls()
        {
            var deleteButton = new PostBackButtonLink
            {
                InnerText = "Delete Package Record",
                Class = "button solid red",
                ClickAsync = async () =>
                {
                    // Runs only on the postback click. The modal is closed only after the delete
                    // completes, so if the delete throws, the window stays open.
                    await new Context(false).ServerPackages_DeletePackagesAsync(this.ServerId, this.Type, this.Name, this.Version);

                    this.CloseModalWindow();
                }
            };

            this.MainContent.Add(
                InfoBox.Warning(new P($"Are you sure you want to delete the record of the {this.Type} package '{this.Name}' (version {this.Version}) for server '{this.Server.Server_Name}'? Doing so will not uninstall the package, only remove the record of it here.")),
                new ActionButtonContainer(
                    deleteButton,
                    new CloseModalButtonLink() { InnerText = "Cancel" }
                )
            );
        }
    }
}
