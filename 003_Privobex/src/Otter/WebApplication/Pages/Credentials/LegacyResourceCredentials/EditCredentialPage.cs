/*
 * Shows a modal form for creating or editing a legacy resource credential, and saves it as
 * persisted XML together with its name, environment and function-access flag. The credential
 * record is loaded lazily once, then shared by the privilege check and by page building.
 * CreateChildControls builds the form and binds a type-specific editor to the stored instance. The
 * Save postback writes the editor back into that instance and rechecks privileges for the chosen
 * environment. A separate AJAX method returns the decrypted values of encrypted properties to
 * users who may view passwords.
 */
using Privobex.Otter.Web.Controls.Extensions;
using System;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Web.Security;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Administration.Extensions;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Editors;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Security;

namespace Privobex.Otter.WebApplication.Pages.Credentials.LegacyResourceCredentials
{
    [PageTitle("Create Credential")]
    [ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
    [CanonicalUrl("/administration/credentials/edit")]
    internal sealed class EditCredentialPage : OtterSimplePageBase, IPrivilegesValidator
    {
        /// <summary>
        /// Deferred so the record is read at most once per request, whichever of ValidatePrivileges
        /// or CreateChildControls asks first.
        /// </summary>
        private Lazy<Credentials_Extended> getCredential;

        /// <summary>
        /// For an existing credential, the user needs Credentials_Manage on that credential's
        /// environment. For a new one, the user passes with that task on the requested
        /// EnvironmentId or on any single environment; otherwise the method throws.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (getCredential.Value != null)
            {
                WebUserContext.ValidatePrivileges(OtterSecuredTask.Credentials_Manage, getCredential.Value.Environment_Id);
            }
            else if (!WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_Manage, this.EnvironmentId))
            {
                var envs = DB.Context.Default.Environments_GetEnvironments();
                foreach (var env in envs)
                {
                    if (WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_Manage, env.Environment_Id))
                        return;
                }

                throw new Privobex.Security.SecuredTaskDeniedException(OtterSecuredTask.Credentials_Manage, WebUserContext.UserInfo.Name);
            }
        }

        public EditCredentialPage()
        {
            // The lambda reads CredentialId when Value is first used, not here, so query-string
            // binding has already set it by then.
            this.getCredential = new Lazy<Credentials_Extended>(() => DB.Credentials_GetCredential(this.CredentialId));
        }

        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? CredentialId { get; set; }
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type Type { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool SimplifiedView { get; set; }

        /// <summary>
        /// Each argument name matches a property name, so the values bind back to the properties
        /// when the page is requested.
        /// </summary>
        public static string BuildUrl(int? credentialId = null, Type type = null, int? environmentId = null, string returnUrl = null, bool simplifiedView = false)
        {
            return HttpArgumentProvider.BuildUrl<EditCredentialPage>(
                Arg(nameof(CredentialId), credentialId),
                Arg(nameof(Type), type),
                Arg(nameof(EnvironmentId), environmentId),
                Arg(nameof(ReturnUrl), returnUrl),
                Arg(nameof(SimplifiedView), simplifiedView)
            );
        }

        protected override void CreateChildControls()
        {
            var permissions = GetEnvironmentPermissions();

            var credential = this.getCredential.Value;
            if (credential != null)
            {
                this.Title = "Edit " + credential.Credential_Name + " " + credential.LegacyResourceCredentialType_Name + " Credential";
            }

            PostBackButtonLink btnSave;

            // The name is checked on the server by CommonNameValidator.ValidateCredential when the
            // form posts back.
            var txtName = new AhTextInput
            {
                Required = true,
                Value = credential?.Credential_Name,
                ServerValidate = CommonNameValidator.ValidateCredential
            };

            // A stored YNIndicator is cast to bool; a new credential starts unchecked.
            var chkAllowFunctionAccess = new AhCheckboxInput
            {
                Checked = (bool)(credential?.AllowFunctionAccess_Indicator ?? (YNIndicator)false),
                LabelText = "Allow encrypted properties to be accessed in plans using the $CredentialProperty() function"
            };

            var ctlEnvironment = new SelectList();
            // Only users who can manage credentials with no environment scope get the "(any)"
            // option, which has an empty value.
            if (WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_Manage, (int?)null))
            {
                ctlEnvironment.Items.Add(new SelectListItem("(any)", string.Empty));
            }
            // Only environments in which the user can manage credentials are offered; the stored
            // environment is marked selected.
            ctlEnvironment.Items.AddRange(
                from e in DB.Context.Default.Environments_GetEnvironments()
                where permissions.Contains(e.Environment_Id)
                select new SelectListItem(
                    e.Environment_Name,
                    e.Environment_Id.ToString(),
                    credential?.Environment_Id == e.Environment_Id
                )
            );
            // A null int? gives an empty string from ToString, so a credential with no environment
            // selects "(any)". For example, environment 5 gives "5".
            ctlEnvironment.SelectedValue = (credential?.Environment_Id ?? this.EnvironmentId).ToString();

            var deserialized = credential != null
                ? ResourceCredentials.Create(credential.LegacyResourceCredentialType_Name, credential.Credential_Name, credential.Environment_Id)
                : null;

            // A type in the query string takes priority over the stored instance's type; with
            // neither, the page cannot build an editor.
            var type = this.Type ?? deserialized?.GetType() ?? throw new InvalidOperationException("Credential not found.");
            var editor = CredentialsEditor.GetEditor(type);
            if (deserialized != null)
                editor.BindToInstance(deserialized);

            // Everything in this callback runs on postback, after the editor and inputs hold the
            // submitted values.
            btnSave = new PostBackButtonLink(
                "Save Credential",
                () => {
                    // An edit reuses the deserialized instance, so properties the editor does not
                    // write keep their stored values; a create builds a new instance of the chosen
                    // type.
                    var newcred = deserialized ?? (ResourceCredentials)Activator.CreateInstance(type);
                    editor.WriteToInstance(newcred);
                    var name = (string)txtName.Value;
                    var environmentId = AH.ParseInt((string)ctlEnvironment.SelectedValue);
                    // The environment is checked again here because the posted selection can
                    // differ from the one the page was shown with.
                    WebUserContext.ValidatePrivileges(OtterSecuredTask.Credentials_Manage, environmentId);
                    // The type's script alias is stored as the credential type name.
                    var type2 = type.GetCustomAttribute<ScriptAliasAttribute>().Alias;
                    var data = Serialization.Persistence.SerializeToPersistedObjectXml(newcred);
                    var credId = this.CredentialId;
                    // The flag is checked against the credential's stored environment (null for a
                    // new one), not the newly selected environment. Users without
                    // Credentials_ViewPasswords send null instead of a value.
                    var allowFunctionAccess =
                        WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_ViewPasswords, credential?.Environment_Id)
                        ? (bool?)chkAllowFunctionAccess.Checked
                        : null;
                    var allowFunctionAccessLegacy = allowFunctionAccess == null ? (YNIndicator?)null : (YNIndicator)allowFunctionAccess.Value;
                    DB.Credentials_CreateOrUpdateCredential(name, environmentId, type2, data, allowFunctionAccessLegacy, credId);

                    // ReturnUrl is followed only when WUtil.IsLocalUrl accepts it; otherwise the
                    // modal is closed with true.
                    if (this.ReturnUrl != null && WUtil.IsLocalUrl(this.ReturnUrl))
                        this.RedirectAndCompleteRequest(this.ReturnUrl);
                    else
                        this.CloseModalWindow(true);
                }
            );

            // Fields appear in the order added; the warning box, environment, usage and
            // hidden-field rows are shown only under their Visible conditions.
            MainContent.Add(
                new InfoBox(InfoBoxType.Warning,
                    new SimpleHtml.P(
                        type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name,
                        " is a legacy Resource Credential, and should be converted into a separate Secure Resource and Secure Credential. ",
                        "See our ", PrivobexDocsLink.SecureResources("Resource Credential Documentation"), " to learn more. "
                    ),
                    new SimpleHtml.P(
                        "Please ",
                        new SimpleHtml.A(ExtensionsOverviewPage.BuildUrl(), "update extensions") { Target = "_top" },
                        " to perform the conversion."
                    ) { Visible = deserialized?.ToSecureCredentials() == deserialized },
                    new ActionButtonContainer(new ButtonLink(ConvertLegacyResourceCredentialPage.BuildUrl(this.CredentialId.GetValueOrDefault()), "Convert...")) { Visible = deserialized?.ToSecureCredentials() != deserialized })
                {
                    // The warning box is shown only when editing. Inside it, the "update
                    // extensions" text appears when ToSecureCredentials() compares equal to the
                    // instance itself, and the Convert button appears when it yields something
                    // else.
                    Visible = this.CredentialId != null
                },
                new SlimFormField("Name:", txtName),
                new SlimFormField("Environment:", ctlEnvironment)
                {
                    HelpText = "Selecting an environment for this credential will restrict its use to the specified environment. If selected, an error will be generated at run time if the environment in context does not match the selected environment.",
                    Visible = !this.SimplifiedView
                },
                new SlimFormField("OtterScript usage:", chkAllowFunctionAccess)
                {
                    HelpText = "This option should generally remain unchecked. The primary use case for enabling this option is integrating with third-party tools that only accept credentials as text, or other scenarios where access to clear text access is necessary such as writing out environment-restricted values to configuration files. ",
                    Visible = !this.SimplifiedView && WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_ViewPasswords, credential?.Environment_Id)
                },
                editor.EditorControl,
                new SlimFormField("Hidden fields:",
                    new SimpleHtml.Div { ID = "dialog" },
                    new SimpleHtml.A(DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, string>(ShowDecrypted)) + "?credentialId=" + this.CredentialId.ToString(), "Show hidden...") { ID = "show-hidden" })
                {
                    // The "Show hidden..." link calls ShowDecrypted with this credential's id. It
                    // is shown only when the user may view passwords and the type has at least one
                    // encrypted persistent property.
                    Visible = WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_ViewPasswords, credential?.Environment_Id) && HasHiddenValue(deserialized)
                },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Returns true when any public property carries a PersistentAttribute with Encrypted set;
        /// null yields false.
        /// </summary>
        private bool HasHiddenValue(ResourceCredentials c)
        {
            if (c == null)
                return false;

            var encProps = from p in c.GetType().GetProperties()
                           let attr = p.GetCustomAttribute<PersistentAttribute>()
                           where attr?.Encrypted ?? false
                           select p;

            return encProps.Any();
        }

        /// <summary>
        /// The method reloads the credential from its id and validates Credentials_ViewPasswords
        /// against that credential's environment itself before reading any values.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static string ShowDecrypted(int credentialId)
        {
            var df = DB.Credentials_GetCredential(credentialId);
            if (df == null)
                return "Credential not found.";

            WebUserContext.ValidatePrivileges(OtterSecuredTask.Credentials_ViewPasswords, df.Environment_Id);
            var c = ResourceCredentials.Create(df.LegacyResourceCredentialType_Name, df.Credential_Name, df.Environment_Id);

            var encProps = from p in c.GetType().GetProperties()
                           let attr = p.GetCustomAttribute<PersistentAttribute>()
                           where attr?.Encrypted ?? false
                           select p;

            // Builds one HTML fragment: for each encrypted property, the encoded name, a line
            // break, then the encoded clear value in a pre block, with blocks joined by <br />.
            return string.Join("<br />", from p in encProps
                                         select HttpUtility.HtmlEncode(p.Name) + "<br /><pre>" + HttpUtility.HtmlEncode(GetClearValue(p.GetValue(c))) + "</pre>");
        }

        /// <summary>
        /// SecureString values are unprotected, byte arrays are decoded as UTF-8, and anything else
        /// uses ToString; null becomes an empty string.
        /// </summary>
        private static string GetClearValue(object value)
        {
            var str = value as System.Security.SecureString;
            if (str != null)
                return AH.Unprotect(str) ?? "";

            var bytes = value as byte[];
            if (bytes != null)
            {
                var result = PrivobexLib.UTF8Encoding.GetString(bytes ?? new byte[0]);

                // The caller's byte array is zeroed in place once decoded, so only the returned
                // string keeps the clear value.
                Array.Clear(bytes, 0, bytes.Length);
                return result;
            }

            return value?.ToString() ?? "";
        }
        /// <summary>
        /// Returns the ids of all environments where the current user holds Credentials_Manage;
        /// CreateChildControls uses them to filter the environment list.
        /// </summary>
        internal static List<int> GetEnvironmentPermissions()
        {
            return DB.Environments_GetEnvironments().Where(e => WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_Manage, e.Environment_Id)).Select(e => e.Environment_Id).ToList();
        }

        /// <summary>
        /// Loads the page's script next to the page.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            base.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/credentials/legacyresourcecredentials/editcredentialpage.cs.js"));
        }
    }
}
