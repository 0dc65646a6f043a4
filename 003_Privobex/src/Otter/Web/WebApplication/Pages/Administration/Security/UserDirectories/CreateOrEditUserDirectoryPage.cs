/*
 * Shows a modal form that creates a user directory from a type or edits a stored one, and lets the
 * user test it before saving. The page first settles on a type, an optional stored record and an
 * extension editor for that type. The name input, the two Test buttons and Save all share the
 * captured locals instance and editor. Each button creates the instance if it is still null and
 * copies the editor's current values into it, so unsaved settings are what get tested or stored.
 * Test results are added to a hidden div that is shown as a jQuery dialog, and Save stores the
 * serialized instance and closes the modal.
 */
using System;
using System.Linq;
using System.Text;
using Privobex.Otter.Web.Controls.Extensions;
using Privobex.Otter.Data;
using Privobex.Otter.Extensibility.UserDirectories;
using Privobex.Otter.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.Otter.Web.WebApplication.Pages.Administration.Security.UserDirectories
{
    [ModalPage, SecuredTaskRequired(SecuredTask.Admin_ConfigureOtter), PageTitle("Configure User Directory"),  CanonicalUrl("/administration/security/directories/edit")]
    internal sealed class CreateOrEditUserDirectoryPage : Privobex.Otter.WebApplication.Pages.OtterSimplePageBase
    {
        /// <summary>
        /// Used to open the page for an existing directory; CreateChildControls then takes the type
        /// from the stored record.
        /// </summary>
        public static string BuildUrl(int id) => HttpArgumentProvider.BuildUrl<CreateOrEditUserDirectoryPage>(Arg("UserDirectoryId", id));
        /// <summary>
        /// Used to open the page for a new directory of the given type, with no stored record.
        /// </summary>
        public static string BuildUrl(Type type) => HttpArgumentProvider.BuildUrl<CreateOrEditUserDirectoryPage>(Arg("Type", type));

        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type Type { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int? UserDirectoryId { get; set; }


        protected override void CreateChildControls()
        {
            UserDirectory instance;
            ExtensionEditor editor;
            Tables.UserDirectories table;

            // An id takes precedence over a Type argument. Type is overwritten with the stored
            // instance's runtime type, so the title, default name and any later Activator call use
            // the directory's real type.
            if (this.UserDirectoryId.HasValue)
            {
                table = DB.UserDirectories_GetDirectories().FirstOrDefault(u => u.UserDirectory_Id == this.UserDirectoryId);
                instance = UserDirectory.Create(table);
                this.Type = instance.GetType();
                editor = UserDirectoryEditor.GetEditor(this.Type);
                editor.BindToInstance(instance);
            }
            else if (this.Type != null)
            {
                // For a new directory the instance stays null here and is created on first use by
                // a Test or Save button.
                table = null;
                instance = null;
                editor = UserDirectoryEditor.GetEditor(this.Type);
            }
            else
            {
                // Neither query argument was supplied, so there is nothing to edit or create.
                throw new ArgumentNullException(nameof(UserDirectoryId));
            }

            // When the type has no DisplayName attribute, the null-conditional yields null, which
            // interpolates as empty, so the title is just "Edit ".
            base.Title = $"Edit {this.Type.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName}";
            // DefaultText is the display name, or the type name if there is none. It also serves
            // as the "Type:" label and as the fallback name on Save.
            var txtName = new SimpleInput
            {
                Value = table?.UserDirectory_Name,
                DefaultText = this.Type.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName ?? this.Type.Name,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = name =>
                {
                    name = AH.CoalesceString(name, this.Type.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName ?? this.Type.Name);

                    // A new directory has a null UserDirectoryId, and a lifted int comparison with
                    // null is true, so every existing row is checked. When editing, the
                    // directory's own row is excluded. Names match after trimming and ignoring
                    // case, so " LDAP " clashes with "ldap".
                    if (DB.UserDirectories_GetDirectories().Where(d => d.UserDirectory_Id != this.UserDirectoryId && string.Equals(d.UserDirectory_Name.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase)).Any())
                        return new ValidationResults(false, "Another directory is using that name.");
                    return new ValidationResults(true);
                }
            };

            // Stays hidden until a Test button runs. Each run adds its controls to this div and
            // then makes it visible.
            var divSearchResults = new Div
            {
                Visible = false,
                ID = "ctlSearchResultsContainer"
            };

            var txtTestSearch = new SimpleInput()
            {
                Style = "width: 80%",
                DefaultText = @"A search string such as ""admi"""
            };
            var btnTestSearch = new PostBackButtonLink("Test", () =>
            {
                var log = new StringBuilder();
                try
                {
                    // Assigning the captured local keeps the created instance for the other
                    // buttons in the same request.
                    instance = instance ?? (UserDirectory)Activator.CreateInstance(this.Type);
                    editor.WriteToInstance(instance);
                    // Messages the directory logs during the call are collected and later shown in
                    // a textarea only if any arrived.
                    instance.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");

                    var principals = instance.FindPrincipals(txtTestSearch.Value).ToList();
                    // An empty result gives a warning. Otherwise each principal is listed, with
                    // "[G] " marking groups.
                    if (principals.Count == 0)
                        divSearchResults.Controls.Add(InfoBox.Warning(new P("No users or groups found for ", new Element("code", txtTestSearch.Value))));
                    else
                        divSearchResults.Controls.Add(
                            InfoBox.Success(
                                new P("The following principals were found for", new Element("code", txtTestSearch.Value), ":"),
                                new Ul(principals.Select(r => new Li(r is IUserDirectoryGroup ? "[G] " : "", r.Name, " (" + (r.Name ?? r.DisplayName) + ")")))
                            )
                        );
                }
                catch (Exception ex)
                {
                    // Any failure while creating, configuring or querying the instance becomes an
                    // error box instead of breaking the postback; collected log lines are still
                    // shown.
                    divSearchResults.Controls.Add(InfoBox.Error(new P("Error: " + ex.Message)));
                }

                if (log.Length > 0)
                    divSearchResults.Controls.Add(new Element("textarea", log.ToString()) { Style = "width:500px; height:50px;" });

                divSearchResults.Visible = true;
            });

            var txtTestUser = new SimpleInput()
            {
                Style = "width: 80%",
                DefaultText = @"Full user name, such as ""Administrator"""
            };
            var txtTestUserGroup = new SimpleInput()
            {
                Style = "width: 80%",
                DefaultText = @"(Optional) Full group name, such as ""Administrators"""
            };
            // Looks up one user and, if a group name is given, checks that user's membership.
            var btnTestUser = new PostBackButtonLink("Test", () =>
            {
                var log = new StringBuilder();
                try
                {
                    instance = instance ?? (UserDirectory)Activator.CreateInstance(this.Type);
                    editor.WriteToInstance(instance);
                    instance.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");

                    // A null result is treated as the user not being found.
                    var userRecord = instance.TryGetUser(txtTestUser.Value);
                    if (userRecord == null)
                    {
                        divSearchResults.Controls.Add(InfoBox.Warning(new P("User ", new Element("code", txtTestUser.Value), " not found.")));
                    }
                    else
                    {
                        divSearchResults.Controls.Add(
                            InfoBox.Success(
                                new P("User ", new Element("code", txtTestUser.Value), " found: "),
                                new Ul(
                                    new Li("Name: ", userRecord.Name ?? ""),
                                    new Li("EmailAddress: ", userRecord.EmailAddress ?? ""),
                                    new Li("DisplayName: ", userRecord.DisplayName ?? "")
                                )
                            )
                        );

                        // The membership check runs only when the user was found and the optional
                        // group field is non-empty.
                        if (!string.IsNullOrEmpty(txtTestUserGroup.Value))
                        {
                            if (userRecord.IsMemberOfGroup(txtTestUserGroup.Value))
                            {
                                divSearchResults.Controls.Add(InfoBox.Success(new P("Member of ", new Element("code", txtTestUserGroup.Value))));
                            }
                            else
                            {
                                divSearchResults.Controls.Add(InfoBox.Warning(new P("Is not member of ", new Element("code", txtTestUserGroup.Value))));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    divSearchResults.Controls.Add(InfoBox.Error(new P("Error: " + ex.Message)));
                }

                if (log.Length > 0)
                    divSearchResults.Controls.Add(new Element("textarea", log.ToString()) { Style = "width:500px; height:50px;" });

                divSearchResults.Visible = true;
            });


            // Unlike the Test buttons, Save has no try/catch around instance creation, editor
            // writes or storage.
            var btnSave = new PostBackButtonLink("Save", () =>
            {
                instance = instance ?? (UserDirectory)Activator.CreateInstance(this.Type);
                editor.WriteToInstance(instance);
                // The name falls back to the trimmed DefaultText. The instance is stored as
                // persisted-object XML together with the current UserDirectoryId, which is null
                // when the page was opened by type.
                DB.UserDirectories_CreateOrUpdateDirectory(
                    AH.NullIf(txtName.Value?.Trim(), string.Empty) ?? txtName.DefaultText.Trim(),
                    Persistence.SerializeToPersistedObjectXml(instance),
                    this.UserDirectoryId);
                // Runs only after the storage call above returns.
                this.CloseModalWindow();

            });

            // The JQueryMethodWithArgs entry applies jQuery's dialog method to divSearchResults as
            // a 600x400 modal titled "Directory Search Test".
            MainContent
                .Add(
                    new SlimFormField("Type:", txtName.DefaultText),
                    new SlimFormField("Directory name:", txtName),
                    editor.EditorControl,
                    new SlimFormField("Test searching:", txtTestSearch, new InlineButtonContainer(btnTestSearch)),
                    new SlimFormField("Test get user:", new Div(txtTestUser), new Div(txtTestUserGroup, new InlineButtonContainer(btnTestUser))),
                    divSearchResults,
                    new JQueryMethodWithArgs
                    {
                        Target = divSearchResults,
                        JQueryMethod = "dialog",
                        MethodArgs = new { modal = true, width = 600, height = 400, title = "Directory Search Test" }
                    },
                    new ActionButtonContainer(btnSave, new CloseModalButtonLink())
                );
        }
    }
}
