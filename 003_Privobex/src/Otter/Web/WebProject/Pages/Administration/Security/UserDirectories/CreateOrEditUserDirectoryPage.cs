/*
 * Renders a modal admin page that creates or edits one stored user directory. With a directory id,
 * the stored row is turned into a UserDirectory instance and bound to an editor chosen for that
 * type. With only a Type, an empty editor for that type is shown instead. Two test buttons and the
 * Save button share the same captured instance and editor. Each test writes the editor's values
 * into the instance and queries it, adding results to a hidden results div, while Save serializes
 * the instance to persisted-object XML and stores it under the chosen name.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Extensibility.UserDirectories;
using Privobex.Otter.Web.Controls.Extensions;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Serialization;

namespace Privobex.Otter.Web.WebProject.Pages.Administration.Security.UserDirectories
{
    /// <summary>
    /// Only users allowed the Admin_ConfigureOtter task can open this page, and it opens as a modal
    /// of at least 700 by 600.
    /// </summary>
    [SecuredTaskRequired(SecuredTask.Admin_ConfigureOtter)]
    [ModalPage(MinimumWidth = 700, MinimumHeight = 600)]
    [PageTitle("Configure User Directory")]
    [CanonicalUrl("/administration/security/directories/edit")]
    internal sealed class CreateOrEditUserDirectoryPage : Privobex.Otter.WebApplication.Pages.OtterSimplePageBase
    {
        /// <summary>
        /// Builds the edit URL; with an id the page takes its type from the stored instance rather
        /// than from any Type argument.
        /// </summary>
        public static string BuildUrl(int id) => HttpArgumentProvider.BuildUrl<CreateOrEditUserDirectoryPage>(Arg("UserDirectoryId", id));
        /// <summary>
        /// Builds the create URL; no id is passed, so the name check and Save both run with a null
        /// UserDirectoryId.
        /// </summary>
        public static string BuildUrl(Type type) => HttpArgumentProvider.BuildUrl<CreateOrEditUserDirectoryPage>(Arg("Type", type));

        /// <summary>
        /// Both arguments are optional, but CreateChildControls throws unless at least one of them
        /// is set.
        /// </summary>
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type Type { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? UserDirectoryId { get; set; }

        protected override void CreateChildControls()
        {
            UserDirectory instance;
            ExtensionEditor editor;
            Privobex.Otter.Data.Tables.UserDirectories ud;

            if (this.UserDirectoryId != null)
            {
                // Reads every directory and picks the matching one in memory.
                ud = DB.UserDirectories_GetDirectories().FirstOrDefault(u => u.UserDirectory_Id == this.UserDirectoryId);

                // If building the instance throws, for example because its extension type cannot
                // be loaded, the page shows the error with only a close button and builds none of
                // the form.
                try { instance = UserDirectory.Create(ud); }
                catch (Exception ex)
                {
                    this.MainContent.Add(
                        InfoBox.Error(
                            new P("There was an error deserializing this user directory. This is likely because its containing extension is not loaded, or it is misconfigured. ", "User directories and the default Admin account can be reset by running: Otter.Service.exe resetadminpassword"),
                            new P("The underlying error was: ", ex.Message)
                        ),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return;
                }

                // Overwrites Type with the instance's runtime type, so the editor, title and
                // default name all follow the stored directory.
                this.Type = instance.GetType();
                editor = UserDirectoryEditor.GetEditor(this.Type);
                editor.BindToInstance(instance);
            }
            else if (this.Type != null)
            {
                ud = null;
                instance = null;
                editor = UserDirectoryEditor.GetEditor(this.Type);
            }
            else
            {
                // Reached only when neither an id nor a Type was supplied.
                throw new ArgumentNullException(nameof(this.UserDirectoryId));
            }

            // If the type has no DisplayName attribute, the title is just "Edit ".
            this.Title = "Edit " + this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;

            var txtName = new SimpleInput
            {
                Value = ud?.UserDirectory_Name,
                DefaultText = this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Type.Name,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = name =>
                {
                    // An empty name is replaced by the same default that Save falls back to, so
                    // the check covers the name that would actually be stored.
                    name = AH.CoalesceString(name, this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Type.Name);

                    // Compares trimmed names without regard to case, so an input of "ldap" clashes
                    // with an existing "LDAP ". The directory's own id is excluded, and with a
                    // null id every directory is compared.
                    if (DB.UserDirectories_GetDirectories().Where(d => d.UserDirectory_Id != this.UserDirectoryId && string.Equals(d.UserDirectory_Name.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase)).Any())
                        return new ValidationResults(false, "Another directory is using that name.");

                    return new ValidationResults(true);
                }
            };

            // Holds the output of both test buttons and is hidden until one of them runs.
            var divSearchResults = new Div
            {
                Visible = false,
                ID = "ctlSearchResultsContainer",
            };

            var txtTestSearch = new SimpleInput
            {
                Style = "width: 80%",
                DefaultText = "A search string such as \"admi\""
            };
            // Runs a principal search against the current, unsaved editor values.
            var btnTestSearch = new PostBackButtonLink("Test", () =>
            {
                var log = new StringBuilder();
                try
                {
                    // Creates the instance with its parameterless constructor only if none exists
                    // yet. Because this assigns the captured local, later handlers reuse the same
                    // object.
                    instance = instance ?? (UserDirectory)Activator.CreateInstance(this.Type);
                    editor.WriteToInstance(instance);
                    // Collects the directory's log messages so they can be shown below the result,
                    // even when the search fails.
                    instance.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");
                    // ToList forces the search to run inside the try, so errors from a lazy
                    // sequence are caught here too.
                    var principals = instance.FindPrincipals(txtTestSearch.Value).ToList();
                    if (principals.Count == 0)
                    {
                        divSearchResults.Controls.Add(
                            InfoBox.Warning(new P("No users or groups found for ", new Element("code", txtTestSearch.Value)))
                        );
                    }
                    else
                    {
                        divSearchResults.Controls.Add(
                            InfoBox.Success(
                                new P("The following principals were found for", new Element("code", txtTestSearch.Value), ":"),
                                new Ul(from r in principals
                                       select new Li(
                                           (r is IUserDirectoryGroup) ? "[G] " : "",
                                           r.Name,
                                           $" ({(r.Name ?? r.DisplayName)})")
                                        )                       
                            )
                        );
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures from creating the instance, writing the editor values, or
                    // searching, and shows only the exception message.
                    divSearchResults.Controls.Add(InfoBox.Error(new P($"Error: {ex.Message}")));
                }

                // The log box is added whether the test succeeded or failed, but only when there
                // is at least one message.
                if (log.Length > 0)
                {
                    divSearchResults.Controls.Add(new Element("textarea", log.ToString())
                    {
                        Style = "width:500px; height:50px;"
                    });
                }
                // Reveals the results div only after the test has added something to it.
                divSearchResults.Visible = true;
            });
            
            var txtTestUser = new SimpleInput
            {
                Style = "width: 80%",
                DefaultText = "Full user name, such as \"Administrator\""
            };
            var testTestUserGroup = new SimpleInput
            {
                Style = "width: 80%",
                DefaultText = "(Optional) Full group name, such as \"Administrators\""
            };
            // Looks up one user by full name and, if a group name is also given, checks that
            // user's membership in it.
            var btnTestUser = new PostBackButtonLink("Test", () =>
            {
                var log = new StringBuilder();
                try
                {
                    instance = instance ?? (UserDirectory)Activator.CreateInstance(this.Type);
                    editor.WriteToInstance(instance);
                    instance.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");
                    // A null result means the user was not found; it is not treated as an error.
                    var user = instance.TryGetUser(txtTestUser.Value);
                    if (user == null)
                    {
                        divSearchResults.Controls.Add(
                            InfoBox.Warning(new P("User ", new Element("code", txtTestUser.Value), " not found."))
                        );
                        // The found-user steps are skipped, and the log and visibility steps
                        // below still run.
                    }
                    else
                    {
                    divSearchResults.Controls.Add(
                        InfoBox.Success(
                            new P("User ", new Element("code", txtTestUser.Value), " found: "),
                            new Ul(
                                new Li("Name: ", user.Name ?? ""),
                                new Li("EmailAddress: ", user.EmailAddress ?? ""),
                                new Li("DisplayName: ", user.DisplayName ?? "")
                            )
                        )
                    );
                    // The group check runs only when a group name was entered.
                    if (!string.IsNullOrEmpty(testTestUserGroup.Value))
                    {
                        if(user.IsMemberOfGroup(testTestUserGroup.Value))
                            divSearchResults.Controls.Add(
                                InfoBox.Success(
                                    new P("Member of ", new Element("code", testTestUserGroup.Value))                                
                                )
                            );
                        else
                            divSearchResults.Controls.Add(
                                InfoBox.Warning(
                                    new P("Is not member of ", new Element("code", testTestUserGroup.Value))
                                )
                            );
                    }
                    }
                }
                catch (Exception ex)
                {
                    divSearchResults.Controls.Add(InfoBox.Error(new P($"Error: {ex.Message}")));
                }

                if (log.Length > 0)
                {
                    divSearchResults.Controls.Add(new Element("textarea", log.ToString())
                    {
                        Style = "width:500px; height:50px;"
                    });
                }
                divSearchResults.Visible = true;
            });

            // Unlike the test buttons, Save has no try/catch, so a failure while writing or
            // storing the directory is not shown in the results div.
            var btnSave = new PostBackButtonLink("Save", () =>
            {
                instance = instance ?? (UserDirectory)Activator.CreateInstance(this.Type);
                editor.WriteToInstance(instance);
                // The stored name is the trimmed input, or the trimmed default when the trimmed
                // input is empty. For example, "  " becomes "" and then null, so the type's
                // display name or class name is used.
                DB.UserDirectories_CreateOrUpdateDirectory(
                    AH.NullIf(txtName.Value?.Trim(), "") ?? txtName.DefaultText.Trim(),
                    Persistence.SerializeToPersistedObjectXml(instance),
                    this.UserDirectoryId
                );
                // The modal closes only after the store call returns.
                this.CloseModalWindow();
            });

            // The form shows the type's display name, the name box, the type-specific editor, and
            // the two test rows. These are followed by the results div set up as a jQuery dialog
            // of 600 by 400, and then the Save and Close buttons.
            this.MainContent.Add(
                new SlimFormField("Type:", txtName.DefaultText),
                new SlimFormField("Directory name:", txtName),
                editor.EditorControl,
                new SlimFormField("Test searching:", txtTestSearch, new InlineButtonContainer(btnTestSearch)),
                new SlimFormField("Test get user:", new Div(txtTestUser), new Div(testTestUserGroup, new InlineButtonContainer(btnTestUser))),
                divSearchResults,
                new JQueryMethodWithArgs
                {
                    Target = divSearchResults,
                    JQueryMethod = "dialog",
                    MethodArgs = new { autoOpen = true, width = 600, height = 400, title = "Directory Search Test" }
                },
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
