/*
 * Renders a modal that switches the web application's active user directory to the one given by
 * DirectoryId, after checking that a user from that directory can sign in and configure the
 * product. The page first builds the target directory from its stored record. If that fails, it
 * shows only an error naming the reset command. Otherwise the switch button's postback handler
 * validates the entered credentials and grants the "Administer" role if the user lacks the task.
 * It then re-checks the permission, writes the new directory to configuration, signs out and
 * initiates a hosting shutdown.
 */
using System;
using System.Linq;
using System.Web.Hosting;
using System.Web.Security;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.Otter.Data;
using Privobex.Otter.Licensing;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories
{
    [CanonicalUrl("/administration/security/change-directory")]
    [ModalPage]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class ChangeUserDirectoryPage : OtterSimplePageBase
    {
        /// <summary>
        /// Task the chosen user must hold in the target directory before the switch goes ahead; it
        /// is the same task the page itself requires.
        /// </summary>
        private const OtterSecuredTask ConfigureProductTask = OtterSecuredTask.Admin_ConfigureOtter;
        private const OtterLicenseType FreeLicenseType = OtterLicenseType.Free;
        /// <summary>
        /// Shown in the load-failure message as the way to reset user directories and the default
        /// Admin account when a directory cannot be built.
        /// </summary>
        internal const string ResetCommand = "Otter.Service.exe resetadminpassword";

        [QueryStringArgument]
        public int DirectoryId { get; set; }

        public static string BuildUrl(int directoryId)
        {
            // Puts the target directory's id in the query string, where it binds back to
            // DirectoryId.
            return HttpArgumentProvider.BuildUrl<ChangeUserDirectoryPage>(Arg("DirectoryId", directoryId));
        }

        protected override void CreateChildControls()
        {
            // Both lookups search one list of stored directories. The target is found by
            // DirectoryId, and the current one by the configured id; the current one is used only
            // for its name in the warning text.
            var data = DB.UserDirectories_GetDirectories();
            var newPrinciaplDirData = data.FirstOrDefault(d => d.UserDirectory_Id == this.DirectoryId);
            var currentPrinciaplDirData = data.FirstOrDefault(d => d.UserDirectory_Id == OtterConfig.Web.UserDirectoryId);

            UserDirectory newPrincipalDirectory;
            // Building the directory can fail, for example when its extension is not loaded. The
            // page then shows only the error and a close button, and returns before any form
            // controls exist.
            try
            {
                newPrincipalDirectory = Factory.CreateUserDirectory(newPrinciaplDirData);
            }
            catch (Exception ex)
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        new P("There was an error deserializing this user directory. This is likely because its containing extension is not loaded, or it is misconfigured. ", "User directories and the default Admin account can be reset by running: " + ResetCommand),
                        new P("The underlying error was: ", ex.Message)
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
                return;
            }
            
            // The null-conditional chain makes this false when there is no license information or
            // key. It only decides whether the free-license warning paragraph is visible.
            var isFreeLicense = LicensingInformation.Current?.LicenseKey?.LicenseType == FreeLicenseType;


            this.Title = $"Switch to {newPrinciaplDirData.UserDirectory_Name} Directory";

            var txtUserName = new AhTextInput()
            {
                Required = true,
                Placeholder = $"a username in the {newPrinciaplDirData.UserDirectory_Name} directory"
            };
            // The password field is not required, so an empty value is passed on and the directory
            // decides how to treat it.
            var txtPassword = new AhPasswordInput()
            {
                Placeholder = "leave blank for external directories e.g. SAML"
            };
            // Hidden until a failed switch attempt fills it with a message during the postback.
            var ctlErrorBox = new InfoBox(InfoBoxType.Error) { Visible = false };

            var switchButton = new PostBackButtonLink(
                $"Switch to {newPrinciaplDirData.UserDirectory_Name}",
                () =>
                {
                    // Credentials are checked against the target directory, not the current one. A
                    // null result means they were rejected, and nothing is changed.
                    var user = newPrincipalDirectory.TryGetAndValidateUser(txtUserName.Value, AH.Unprotect(txtPassword.Password));
                    if (user == null)
                    {
                        ctlErrorBox.Visible = true;
                        ctlErrorBox.Controls.Add(new LiteralHtml("Invalid credentials. The user name or password is incorrect."));
                        return;
                    }

                    // TaskChecker is built for the target directory id. If the user lacks the
                    // task, the role named Administer, matched case-insensitively, is granted to
                    // this user in that directory; if no such role exists, nothing is added.
                    if (!new TaskChecker(this.DirectoryId).CanPerformTask(user, ConfigureProductTask))
                    {
                        var adminRole = DB.Security_GetRoles().Roles.FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase));
                        if (adminRole != null)
                        {
                            DB.Security_AddPrivilege(null, this.DirectoryId, user.Name, "U", adminRole.Role_Id, null, "G");
                        }
                    }

                    // A new checker evaluates again after the possible grant. The switch continues
                    // only if the user can now configure the product; otherwise the error links to
                    // the privileges page.
                    if (!new TaskChecker(this.DirectoryId).CanPerformTask(user, ConfigureProductTask))
                    {
                        ctlErrorBox.Visible = true;
                        ctlErrorBox.Controls.Add(
                            new P($"User {user.Name} does not have permission to perform the {OtterSecuredTask.Admin_ConfigureOtter.ToString()} task attribute, and the \"Administer\" task could not be automatically assigned."),
                            new P("Before switching, you'll need ", new A(TasksPage.BuildUrl(), "assign privileges") { Target = "_top" }, ".")
                        );
                        return;
                    }


                    // Configuration is written before the modal closes, and integrated
                    // authentication is turned off with the switch. Sign-out then ends the current
                    // forms session, and InitiateShutdown starts shutting down the hosting
                    // application.
                    OtterConfig.Web.UserDirectoryId = this.DirectoryId;
                    OtterConfig.Web.IntegratedAuthenticationEnabled = false;

                    this.CloseModalWindow(true);
                    FormsAuthentication.SignOut();
                    HostingEnvironment.InitiateShutdown();
                }
            );

            // The first warning paragraph is visible only when the license is free and the target
            // is not the built-in directory.
            this.MainContent.Add(
                InfoBox.Warning(
                    new P("ProGet Free only supports the Built-in user directory; you may still configure and switch to other user directories, but only the Built-in user directory will be used for logging in and authentication.") { Visible = isFreeLicense && !(newPrincipalDirectory is BuiltInDirectory) },
                    new P($"After switching to the {newPrinciaplDirData.UserDirectory_Name} directory, you will no longer be able to sign in using the {currentPrinciaplDirData.UserDirectory_Name} directory. To make sure the switch works, ", "you'll log-in using a username/password now."),
                    new P("Note that \"Administer\" privilege will automatically be applied to the account, but you can change it later on the ", new A(TasksPage.BuildUrl(), "assign privileges") { Target = "_top" }, " page.")
                ),
                ctlErrorBox,
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Password:", txtPassword),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(ManageUserDirectoriesPage.BuildUrl(), "Advanced") { Target = "_top", Class = "button solid grey" }
                    ),
                    switchButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
