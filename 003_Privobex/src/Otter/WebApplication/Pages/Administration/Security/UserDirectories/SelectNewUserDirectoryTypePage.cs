/*
 * Lists the user directory types that can be created in a modal admin page. Each type links to the
 * create page for that type. A query-string flag switches the list between two supported types,
 * matched by full type name, and every other type. The built-in directory is always left out.
 */
#nullable enable
using System.Linq;
using Privobex.IO;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Controls;
using Privobex.Otter.Web.Controls.Extensions;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories
{
    [PageTitle("Create New User Directory")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 350)]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    [CanonicalUrl("/administration/security/create-new-directory")]
    internal sealed class SelectNewUserDirectoryTypePage : OtterSimplePage
    {
        /// <summary>
        /// When false, which is the default for an optional bool argument, the page shows only the
        /// two supported types. When true, it shows every other non-built-in type.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool ShowLegacy { get; set; }

        /// <summary>
        /// The Supported Types button passes null, not false, when it builds its link back to this
        /// page.
        /// </summary>
        public static string BuildUrl(bool? showLegacy = null) => HttpArgumentProvider.BuildUrl<SelectNewUserDirectoryTypePage>(
            Arg(nameof(ShowLegacy), showLegacy)
        );

        protected override void CreateChildControls()
        {
            // The Where clause keeps a type in only one of the two views. For example,
            // OpenLdapUserDirectory passes only when ShowLegacy is false, and any other
            // non-built-in type passes only when it is true. The list is then sorted by display
            // name in descending order.
            this.MainContent.Add(
                new PickList(
                    ExtensionsManager.GetComponentsByBaseClass<Privobex.Extensibility.UserDirectories.UserDirectory>()
                        .Where(e => e.ComponentType != typeof(BuiltInDirectory) && ((!this.ShowLegacy && (e.ComponentType.FullName == "Privobex.Extensions.UserDirectories.ActiveDirectory.ADUserDirectoryV5" || e.ComponentType.FullName == "Privobex.Extensions.UserDirectories.OpenLdap.OpenLdapUserDirectory")) || (this.ShowLegacy && e.ComponentType.FullName != "Privobex.Extensions.UserDirectories.ActiveDirectory.ADUserDirectoryV5" && e.ComponentType.FullName != "Privobex.Extensions.UserDirectories.OpenLdap.OpenLdapUserDirectory")))
                        .OrderByDescending(e => e.Name)
                        .Select(e =>
                            new PickListItem(
                                CreateOrEditUserDirectoryPage.BuildUrl(e.ComponentType),
                                e.Name,
                                e.Description
                            )
                        )
                ),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(BuildUrl(showLegacy: true), "Legacy Types") { Visible = !this.ShowLegacy, Color = ButtonColor.LightGray, Solid = true },
                        new ButtonLink(BuildUrl(showLegacy: null), "Supported Types") { Visible = this.ShowLegacy, Color = ButtonColor.LightGray, Solid = true }
                    ),
                    new CloseModalButtonLink("Cancel")
                )
            );
        }
    }
}
