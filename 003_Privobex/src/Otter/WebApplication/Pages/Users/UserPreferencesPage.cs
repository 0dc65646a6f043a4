/*
 * Renders a modal preferences page for the signed-in user. The page shows a notice naming that
 * user, a dark-mode checkbox, and Save and close buttons. Clicking Save copies the checkbox state
 * into UserConfig.DarkMode and closes the modal, passing true to CloseModalWindow.
 */
using System;
using ButtonLinks = Privobex.Web.Controls.ButtonLinks;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Users;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Users
{
    [ModalPage]
    [CanonicalUrl("/users/preferences")]
    [PageTitle("User Preferences")]
    internal sealed class UserPreferencesPage : OtterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<UserPreferencesPage>();

        protected override void CreateChildControls()
        {
            var txtTimeZone = new AhTextInput
            {
                AutoCompleteValues = TimeZoneInfo.GetSystemTimeZones().Select(t => t.DisplayName),
                Placeholder = TimeZoneInfo.Local.DisplayName,
                Value = UserConfig.TimeZone?.DisplayName
            };
            // The checkbox starts from the stored preference, so reopening the page shows the
            // value last saved.
            var chkDarkMode = new AhCheckboxInput("Enabled") { Checked = UserConfig.DarkMode };
            var cmdSave = new ButtonLinks.PostBackButtonLink { InnerText = "Save", Click = () =>
            {
                // The checkbox is read inside the Click callback at postback time, so it reflects
                // what the user submitted rather than the value it was seeded with.
                UserConfig.DarkMode = chkDarkMode.Checked;
                this.CloseModalWindow(true);
            }};

            // The notice takes the account name from WebUserContext, making clear that the setting
            // is stored per user.
            AhControls.Add(
                this.MainContent,

                new InfoBox(InfoBoxType.Information, new SimpleHtml.P("The settings on this page only apply to the currently logged-in user account, i.e. ", new SimpleHtml.B(WebUserContext.UserInfo.Name), ".")),

                new SlimFormField("Dark Mode (beta):", chkDarkMode),

                new ActionButtonContainer(
                    cmdSave,
                    new ButtonLinks.CloseModalButtonLink()
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
