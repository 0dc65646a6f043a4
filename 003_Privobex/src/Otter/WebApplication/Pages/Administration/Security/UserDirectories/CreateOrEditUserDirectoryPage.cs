/*
 * Serves the admin modal that creates or edits one user directory. An existing directory is loaded
 * by UserDirectoryId and deserialized; a new one starts from the Type argument. An extension
 * editor is built for that type and feeds every action. The two Test buttons and Save all copy the
 * editor's values into one shared instance object. The tests run a principal search or a user
 * lookup and show the results in a panel. Save stores the serialized instance under the chosen
 * name, then either redirects to ReturnUrl or closes the modal.
 */
#nullable enable
using Privobex.Otter.Web.Controls.Extensions;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Extensions;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Otter.Data;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable disable

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories;

[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[ModalPage(MinimumWidth = 700, MinimumHeight = 600)]
[PageTitle("Configure User Directory")]
[CanonicalUrl("/administration/security/directories/edit")]
internal sealed class CreateOrEditUserDirectoryPage : OtterSimplePage
{
    /// <summary>
    /// Edit link. It carries only the id, so ReturnUrl stays null and Save closes the modal instead
    /// of redirecting.
    /// </summary>
    public static string BuildUrl(int id) => HttpArgumentProvider.BuildUrl<CreateOrEditUserDirectoryPage>(Arg("UserDirectoryId", id));
    /// <summary>
    /// Create link for a directory of the given type. An optional returnUrl makes Save redirect
    /// there instead of closing the modal.
    /// </summary>
    public static string BuildUrl(Type type, string? returnUrl = null) => HttpArgumentProvider.BuildUrl<CreateOrEditUserDirectoryPage>(Arg("Type", type), Arg("ReturnUrl", returnUrl));

    /// <summary>
    /// Only used when UserDirectoryId is absent. When editing, it is overwritten with the runtime
    /// type of the loaded instance.
    /// </summary>
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type Type { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? UserDirectoryId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? ReturnUrl { get; set; }

    /// <summary>
    /// The captured locals instance, editor and divSearchResults are shared by the three button
    /// callbacks below. A test and a save in the same request therefore act on the same instance
    /// object.
    /// </summary>
    protected override void CreateChildControls()
    {
        UserDirectory? instance = null;
        Data.Tables.UserDirectories dbUserDirectory = null;
        Privobex.Otter.Web.Controls.Extensions.ExtensionEditor editor;

        if (this.UserDirectoryId != null)
        {
            // Looks up the stored row by id. The row's name later fills the name box.
            dbUserDirectory = DB.UserDirectories_GetDirectories().FirstOrDefault(d => d.UserDirectory_Id == this.UserDirectoryId);
            try
            {
                // If creation throws, the page shows only an error and a close button. No editor
                // or form is built in that case.
                instance = Factory.CreateUserDirectory(dbUserDirectory);
            }
            catch (Exception ex)
            {
                this.MainContent.AhControls(
                    InfoBox.Error(
                        [
                            new P(
                                "There was an error deserializing this user directory. This is likely because its containing extension is not loaded, or it is misconfigured. ",
                                "User directories and the default Admin account can be reset by running: Otter.Service.exe resetadminpassword"
                            ),
                            new P( "The underlying error was: ", ex.Message )
                        ]
                    ),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                this.LogError(ex);
                return;
            }

            // The stored instance decides the type, not the query string. The editor always
            // matches what was actually saved.
            this.Type = instance.GetType();
            editor = UserDirectoryEditor.GetEditor(this.Type);

            // Fills the editor from the loaded instance. A new directory skips this and starts
            // with the editor's own initial state.
            editor.BindToInstance(instance);
        }
        else if (this.Type != null)
        {
            dbUserDirectory = null;
            editor = UserDirectoryEditor.GetEditor(this.Type);
        }
        else
        {
            // At least one of UserDirectoryId or Type is required; with neither, the page cannot
            // pick an editor.
            throw new ArgumentNullException(nameof(this.UserDirectoryId));
        }

        // If the type has no DisplayName attribute, the title becomes just "Edit ".
        this.Title = "Edit " + this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;

        var txtName = new AhTextInput
        {
            Value = dbUserDirectory?.UserDirectory_Name,
            Placeholder = this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Type.Name,
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = name =>
            {
                // A blank name is checked against the same fallback Save uses: the display name,
                // else the type name. The comparison trims both sides and ignores case, so " LDAP
                // " clashes with an existing "ldap". The directory being edited is excluded. For a
                // new directory the id is null, so every existing row is compared.
                name = AH.CoalesceString(name, this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Type.Name);
                if (DB.UserDirectories_GetDirectories().Where(d => d.UserDirectory_Id != this.UserDirectoryId).Any(d => string.Equals(d.UserDirectory_Name.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase)))
                    return new ValidationResults(false, "Another directory is using that name.");

                return new ValidationResults(true);
            }
        };

        // Hidden until a test runs. Both Test buttons add their boxes to this one panel.
        var divSearchResults = new Div { Visible = false, ID = "ctlSearchResultsContainer" };

        var txtTestSearch = new AhTextInput { Style = "width: 80%", Placeholder = "A search string such as \"admi\"" };
        var testBtn = new PostBackButtonLink(
            "Test",
            async () =>
            {
                var log = new StringBuilder();
                try
                {
                    // For a new directory, a fresh instance is created from Type on first use. The
                    // editor's current values are written into it, so unsaved settings can be
                    // tested.
                    instance ??= (UserDirectory)Activator.CreateInstance(this.Type);
                    editor.WriteToInstance(instance);
                    // Log messages raised during the search are collected in order. They are shown
                    // in a text area after the results.
                    instance.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");

                    // An empty result shows a warning rather than an error. Exceptions from the
                    // search land in the catch below as an error box.
                    var principals = await instance.FindPrincipalsAsync(txtTestSearch.Value).ToListAsync();
                    if (principals.Count == 0)
                    {
                        divSearchResults.Controls.Add(InfoBox.Warning(new P("No users or groups found for ", new Element("code", txtTestSearch.Value))));
                    }
                    else
                    {
                        divSearchResults.Controls.Add(
                            InfoBox.Success(
                                new P("The following principals were found for", new Element("code", txtTestSearch.Value), ":"),
                                new Ul(
                                    principals.Select(r => new Li(r is IUserDirectoryGroup ? "[G] " : "", r.Name, " (" + (r.Name ?? r.DisplayName) + ")"))
                                )
                            )
                        );
                    }
                }
                catch (Exception ex)
                {
                    divSearchResults.Controls.Add(InfoBox.Error(new P("Error: " + ex.Message)));
                }

                // The log area is added whether the search succeeded or failed, but only if
                // anything was logged.
                if (log.Length > 0)
                {
                    divSearchResults.Controls.Add(new Element("textarea", log.ToString()) { Style = "width:500px; height:50px;" });
                }

                divSearchResults.Visible = true;
            }
        );

        var txtTestUser = new AhTextInput { Style = "width: 80%", Placeholder = "Full user name, such as \"Administrator\"" };
        var txtTestUserGroup = new AhTextInput { Style = "width: 80%", Placeholder = "(Optional) Full group name, such as \"Administrators\"" };
        var testUserBtn = new PostBackButtonLink(
            "Test",
            async () =>
            {
                var log = new StringBuilder();
                try
                {
                    // Same setup as the search test: the shared instance gets the editor's current
                    // values before the lookup.
                    instance ??= (UserDirectory)Activator.CreateInstance(this.Type);
                    editor.WriteToInstance(instance);
                    instance.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");

                    // A null result means the user was not found.
                    var user = await instance.TryGetUserAsync(txtTestUser.Value);
                    if (user is null)
                    {
                        divSearchResults.Controls.Add(InfoBox.Warning(new P("User ", new Element("code", txtTestUser.Value), " not found.")));
                        // The early return leaves the handler, so the log text area and the
                        // results panel are shown here first.
                        if (log.Length > 0)
                            divSearchResults.Controls.Add(new Element("textarea", log.ToString()) { Style = "width:500px; height:50px;" });
                        divSearchResults.Visible = true;
                        return;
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

                        // The group check only runs when a group name was typed. The name is
                        // passed unchanged to IsMemberOfGroup.
                        if (!string.IsNullOrEmpty(txtTestUserGroup.Value))
                        {
                            if(user.IsMemberOfGroup(txtTestUserGroup.Value))
                            {
                                divSearchResults.Controls.Add(
                                    InfoBox.Success(
                                        new P("Member of ", new Element("code", txtTestUserGroup.Value))
                                    )
                                );
                            }
                            else
                            {
                                divSearchResults.Controls.Add(
                                    InfoBox.Warning(
                                        new P("Is not member of ", new Element("code", txtTestUserGroup.Value))
                                    )
                                );
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    divSearchResults.Controls.Add(InfoBox.Error(new P("Error: " + ex.Message)));
                }

                // Reached after a found user or an exception, so the log and the panel appear in
                // both cases.
                if (log.Length > 0)
                {
                    divSearchResults.Controls.Add(new Element("textarea", log.ToString()) { Style = "width:500px; height:50px;" });
                }

                divSearchResults.Visible = true;
            }
        );

        var saveBtn = new PostBackButtonLink(
            "Save",
            () =>
            {
                // Save creates the instance only if neither the load nor a test already did.
                // Editor values written here overwrite any earlier ones.
                instance ??= (UserDirectory)Activator.CreateInstance(this.Type);
                editor.WriteToInstance(instance);

                // A blank or whitespace-only name falls back to the placeholder on the next line,
                // i.e. the display name or type name. This matches the fallback used by the name
                // validation.
                string name = AH.NullIf(txtName.Value?.Trim(), "");
                name ??= txtName.Placeholder.Trim();

                // The current id goes along with the serialized instance. It is null for a new
                // directory, so the same call serves both create and update.
                _ = DB.UserDirectories_CreateOrUpdateDirectory(
                    name,
                    Persistence.SerializeToPersistedObjectXml(instance),
                    UserDirectory_Id: this.UserDirectoryId
                ).Value;

                // After saving, the page redirects to ReturnUrl when one was given; otherwise it
                // closes the modal.
                if (this.ReturnUrl is not null)
                    this.Context.Response.Redirect(this.ReturnUrl);
                else
                    this.CloseModalWindow();
            }
        );

        // The "Type:" row shows the placeholder text, which is the display name or type name.
        // "Other Types" only appears when creating, letting the user pick a different directory
        // type.
        this.MainContent.AhControls(
            new SlimFormField("Type:", txtName.Placeholder),
            new SlimFormField("Directory name:", txtName),

            editor.EditorControl,
            new SlimFormField("Test search:", txtTestSearch),
            testBtn,
            new SlimFormField("Test user:", txtTestUser),
            new SlimFormField("Test user group:", txtTestUserGroup),
            testUserBtn,
            divSearchResults,
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(SelectNewUserDirectoryTypePage.BuildUrl(), "Other Types") { Visible = !this.UserDirectoryId.HasValue, Color = ButtonColor.Gray, Solid = true }
                ),
                saveBtn,
                new CloseModalButtonLink()
            )
        );
    }
}
