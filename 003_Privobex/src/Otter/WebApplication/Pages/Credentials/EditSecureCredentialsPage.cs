/*
 * Renders a modal form that creates a new secure credential or edits a stored one, then saves it
 * through the database layer. With a credential id, the stored record supplies the title, the
 * environment and a deserialized instance; without one, the credential type comes from the query
 * string. That type picks an editor whose controls are bound to the instance. The save handler
 * writes the editor back into the object, rechecks permission for the chosen environment,
 * serializes the object and then redirects to a local return URL or closes the modal.
 */
using Privobex.Otter.Web.Controls.Extensions;
using System.ComponentModel;
using System.Reflection;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility;
using Privobex.Otter.Web;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Security;

namespace Privobex.Otter.WebApplication.Pages.Credentials;

[PageTitle("Create Secure Credential")]
[ModalPage(MinimumHeight = 400, MinimumWidth = 600)]
[CanonicalUrl("/secure-credentials/edit")]
[SecuredTaskRequired(OtterSecuredTask.Credentials_Manage)]
internal sealed class EditSecureCredentialsPage : OtterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public int? EnvironmentId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? CredentialId { get; set; }
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type? Type { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? ReturnUrl { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool SimplifiedView { get; set; }

    /// <summary>
    /// The first overload opens a stored credential; the second starts a new one of the given type
    /// and carries a return URL that is followed after saving.
    /// </summary>
    public static string BuildUrl(int credentialId) => BuildUrlBase<EditSecureCredentialsPage>(Arg("CredentialId", credentialId));
    public static string BuildUrl(Type type, string returnUrl) => BuildUrlBase<EditSecureCredentialsPage>(Arg("Type", type), Arg("ReturnUrl", returnUrl));

    protected override void CreateChildControls()
    {
        Credentials_Extended? existing = null;
        // The record is loaded before the permission check because its environment replaces any
        // EnvironmentId given in the query string.
        if (this.CredentialId != null)
        {
            existing = DB.Credentials_GetCredential(this.CredentialId.Value);
            if (existing == null)
            {
                this.CloseModalWindow();
                return;
            }

            this.Title = "Edit " + existing.Credential_Name + " Secure Credential";
            this.EnvironmentId = existing.Environment_Id;
        }

        // This check uses the environment resolved above, so a stored credential is judged by its
        // own environment rather than by a query-string value.
        if (!UserContext.Current.CanPerformTask(new ScopedTask(OtterSecuredTask.Credentials_Manage, this.EnvironmentId)))
        {
            this.CloseModalWindow();
            return;
        }

        // For a stored credential, the concrete type comes from its XML; the Type argument is used
        // only when there is no record.
        var instance = existing == null ? null : Persistence.DeserializeFromPersistedObjectXml<SecureCredentials>(existing.Configuration_Xml);
        var type = instance?.GetType() ?? this.Type;
        if (type == null)
        {
            this.CloseModalWindow();
            return;
        }

        // This falls back to the class name when there is no DisplayName attribute. For a display
        // name such as "User Name", the placeholder becomes "e.g. MyUserName".
        var typeName = type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name;
        // This flag controls whether the OtterScript usage field and the "Show Secret Fields"
        // button are shown.
        var canShowFunctionAccess = UserContext.Current.CanPerformTask(new ScopedTask(OtterSecuredTask.Credentials_ViewPasswords, this.EnvironmentId));

        var txtName = new AhTextInput
        {
            Placeholder = "e.g. My" + typeName.Replace(" ", ""),
            Required = true,
            Value = existing?.Credential_Name,
            ServerValidate = CommonNameValidator.ValidateSecureResource
        };

        var txtDescription = new AhTextArea
        {
            Placeholder = "how to use the credential, how it might differ from others of same type, etc.",
            Rows = 4
        };

        // The stored indicator is cast to bool; a new credential starts unchecked.
        var chkAllowFunctionAccess = new AhCheckboxInput
        {
            Checked = (bool)(existing?.AllowFunctionAccess_Indicator ?? (YNIndicator)false),
            LabelText = "Allow encrypted properties to be accessed in plans using the $CredentialProperty() function"
        };

        var ddlEnvironment = new Select();
        // The "(any)" option with an empty value is offered only to users who may manage
        // credentials in the null scope.
        if (UserContext.Current.CanPerformTask(new ScopedTask(OtterSecuredTask.Credentials_Manage, null)))
            ddlEnvironment.Items.Add(new Option("(any)", string.Empty));

        // Only environments in which the user may manage credentials are listed.
        ddlEnvironment.Items.AddRange(DB.Environments_GetEnvironments()
            .Where(e => UserContext.Current.CanPerformTask(new ScopedTask(OtterSecuredTask.Credentials_Manage, e.Environment_Id)))
            .Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString())));

        // A null EnvironmentId turns into an empty string here, which selects the "(any)" option
        // when that option was added.
        ddlEnvironment.SelectedValue = this.EnvironmentId.ToString();

        var editor = CredentialsEditor.GetEditor(type);
        
        if (instance != null)
        {
            // Only stored credentials are bound; a new credential's editor keeps its defaults.
            editor.BindToInstance(instance);
        }

        var btnSave = new PostBackButtonLink("Save Credential", delegate
        {
            // Reusing the loaded instance means any property the editor does not write keeps its
            // stored value. A new credential is created through its parameterless constructor.
            var credentials = instance ?? (SecureCredentials)Activator.CreateInstance(type)!;
            editor.WriteToInstance(credentials);

            var environmentId = AH.ParseInt(ddlEnvironment.SelectedValue);
            // The posted dropdown value can differ from the environment checked at load, so
            // permission is checked again for the environment actually chosen.
            if (!UserContext.Current.CanPerformTask(new ScopedTask(OtterSecuredTask.Credentials_Manage, environmentId)))
            {
                this.CloseModalWindow();
                return;
            }

            // Users without the view-passwords task in the target environment never saw the
            // checkbox, so null is passed instead of its state.
            var allowFunctionAccess = UserContext.Current.CanPerformTask(new ScopedTask(OtterSecuredTask.Credentials_ViewPasswords, environmentId))
                ? chkAllowFunctionAccess.Checked
                : (bool?)null;

            // CredentialId is passed last; for a new credential it is null.
            DB.Credentials_CreateOrUpdateCredential(
                txtName.Value,
                environmentId,
                null,
                Persistence.SerializeToPersistedObjectXml(credentials),
                (YNIndicator?)allowFunctionAccess,
                this.CredentialId
            );

            // Only local return URLs are followed; any other value closes the modal instead.
            if (WUtil.IsLocalUrl(this.ReturnUrl))
            {
                Context.Response.Redirect(this.ReturnUrl);
            }
            else
            {
                this.CloseModalWindow(false);
            }
        });

        // The "CredentialId ?? 0" lets the secret-fields URL be built for a new credential, where
        // that button is hidden anyway. The environment and OtterScript fields are hidden in the
        // simplified view.
        AhControls.Add(
            this.MainContent,
            new SlimFormField("Credential type:", typeName),
            new SlimFormField("Credential name:", txtName),
            editor.EditorControl,
            new SlimFormField("Description:", txtDescription),
            new SlimFormField("Environment:", ddlEnvironment)
            {
                HelpText = "Selecting an environment for this credential will restrict its use to the specified environment. If selected, an error will be generated at run time if the environment in context does not match the selected environment.",
                Visible = !this.SimplifiedView
            },
            new SlimFormField("OtterScript usage:", chkAllowFunctionAccess)
            {
                Visible = !this.SimplifiedView && canShowFunctionAccess,
                HelpText = "This option should generally remain unchecked. The primary use case for enabling this option is integrating with third-party tools that only accept credentials as text, or other scenarios where access to clear text access is necessary such as writing out environment-restricted values to configuration files. "
            },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(ViewSecureCredentialsPage.BuildUrl(this.CredentialId ?? 0), "Show Secret Fields...")
                ) { Visible = this.CredentialId != null && canShowFunctionAccess },
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Left empty; permission is checked inside CreateChildControls against the resolved
    /// environment.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
