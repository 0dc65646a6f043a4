/*
 * Shows the built-in directory's users, groups and user-group memberships as JSON in a read-only
 * editor, and offers a download of the same JSON. Both views build an AllUsersJsonModel from three
 * database queries. The HidePasswordBytes flag passes from the page's query string into the model,
 * into a toggle button that reloads the page with the flag inverted, and into the download link.
 * The static download handler has no page instance, so it parses the flag again from its own
 * request.
 */
using System.Threading.Tasks;
using Privobex.Otter.Data;
using Privobex.Security;
using Privobex.Otter.Security;
using Privobex.Otter.Users;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.IO;
using static Privobex.Otter.Data.Tables;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.Users
{
    [CanonicalUrl("/administration/security/users/export")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    [ModalPage]
    [PageTitle("Export Users And Groups")]
    internal sealed class ExportUsersAndGroupsPage : OtterSimplePage
    {
        /// <summary>
        /// When the argument is absent, the property stays false and false is passed to the model.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool HidePasswordBytes { get; set; }

        /// <summary>
        /// The toggle button calls this with the current flag inverted, so each click flips the
        /// setting.
        /// </summary>
        public static string BuildUrl(bool hidePassword = false)
        {
            return HttpArgumentProvider.BuildUrl<ExportUsersAndGroupsPage>(
                SimplePageBase.Arg(nameof(HidePasswordBytes), hidePassword)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            // The download link appends the flag as bool.ToString text ("True" or "False"), which
            // the handler's bool.TryParse reads back.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Information, $"This only includes users and groups for the Built-In user directory."),
                new SimpleCodeEditor
                {
                    Text = new AllUsersJsonModel(
                        users: await DB.Users_GetUsersAsync(),
                        userGroups: await DB.Users_GetUserGroupsAsync(),
                        groups: await DB.Users_GetGroupsAsync(),
                        hidePasswordBytes: this.HidePasswordBytes
                    ).ToString(),
                    Mode = "json",
                    Width = CssUnit.Percentage(100),
                    Height = 400,
                    ReadOnly = true,
                    DarkMode = UserConfig.DarkMode,
                    ShowLineNumbers = true
                },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(BuildUrl(hidePassword: !this.HidePasswordBytes), (this.HidePasswordBytes ? "Show" : "Hide") + " Password Bytes") { Color = ButtonColor.Blue, Solid = false }
                    ),
                    new ButtonLink(Ajax.GetUrl(DownloadUsersAndGroupsAsync) + $"?HidePasswordBytes={this.HidePasswordBytes}", "Download"),
                    new CloseModalButtonLink()
                    )
            );
        }
        /// <summary>
        /// The handler is static, so it reads the flag from the raw query string. A missing or
        /// unparsable value gives false: "?HidePasswordBytes=True" hides the bytes, but
        /// "?HidePasswordBytes=yes" does not.
        /// </summary>
        [AjaxMethod, SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
        private static async Task DownloadUsersAndGroupsAsync(AhHttpContext context)
        {

            using (var buffer = new MemoryStream())
            {
                // leaveOpen keeps the buffer usable after the writer is disposed; disposing the
                // writer flushes its text into the buffer.
                using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, leaveOpen: true))
                {
                    new AllUsersJsonModel(
                            users: await DB.Users_GetUsersAsync(),
                            userGroups: await DB.Users_GetUserGroupsAsync(),
                            groups: await DB.Users_GetGroupsAsync(),
                            hidePasswordBytes: bool.TryParse(context?.Request?.QueryString?["HidePasswordBytes"], out var hide) ? hide : false
                    ).Write(writer, indent: true);
                }
                // Writing leaves the position at the end, so without this rewind the response
                // would transmit an empty body.
                buffer.Position = 0;
                await context.Response.TransmitStreamAsync(buffer, "ProGetUsersAndGroups.json", "application/json");
            }
        }

    }
}
