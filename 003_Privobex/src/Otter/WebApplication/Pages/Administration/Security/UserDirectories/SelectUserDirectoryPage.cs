/*
 * Modal page for switching the user directory. It names the directory in use, unless the license
 * is Embedded, in which case it shows a warning that only the built-in directory is supported. It
 * then lists every other directory as a link to ChangeUserDirectoryPage with its description. An
 * "Advanced" button leads to ManageUserDirectoriesPage.
 */
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories
{
    [PageTitle("Change User Directory")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 350)]
    [CanonicalUrl("/administration/security/select-directory")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class SelectUserDirectoryPage : OtterSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectUserDirectoryPage>();

        protected override void CreateChildControls()
        {
            // The current directory's id, used below to hide that directory from the pick list.
            var directoryId = OtterConfig.Web.UserDirectoryId;
            var licencingInformation = LicensingInformation.Current;

            // True only when a license key is present and its type is Embedded; a missing key
            // counts as not embedded.
            bool isEmbedded = ((null != licencingInformation.LicenseKey) && (licencingInformation.LicenseKey.LicenseType == Privobex.Licensing.OtterLicenseType.Embedded));
            string productName = "Otter";

            // Exactly one of the next two info boxes is visible, chosen by isEmbedded. The first
            // looks up the current directory's name by matching its id in the directory list.
            this.MainContent.Add
            (
                new InfoBox(InfoBoxType.General, new P(productName + " is currently using the " + DB.UserDirectories_GetDirectories().FirstOrDefault(d => d.UserDirectory_Id == OtterConfig.Web.UserDirectoryId).UserDirectory_Name + " user directory." )) { Visible = !isEmbedded },
                new InfoBox(InfoBoxType.Warning, new P(productName + " Express only supports the built in user directory.")) { Visible = isEmbedded },
                new PickList(
                    DB.UserDirectories_GetDirectories().Select(info =>
                    {
                        UserDirectory instance = null;
                        try
                        {
                            instance = Factory.CreateUserDirectory(info);
                        }
                        catch { }

                        return new { info, instance };
                    })
                    .Select(d =>
                        new PickListItem(
                            ChangeUserDirectoryPage.BuildUrl(d.info.UserDirectory_Id),
                            d.info.UserDirectory_Name,
                            d.instance?.GetDescription().ToString() ?? "Error deserializing description"
                        )
                        {
                            Visible = d.info.UserDirectory_Id != directoryId
                        }
                    )
                ),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(ManageUserDirectoriesPage.BuildUrl(), "Advanced") { Class = "button solid grey", Target = "_top" }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
