/*
 * Creates or edits a stored credential in a modal form. With a CredentialId the row is loaded and
 * Factory turns it into a credentials object whose type picks the editor; without one, the Type
 * argument picks the editor and a fresh instance is built on save. Saving writes the name,
 * environment, type alias, serialized XML and, only for users who may view passwords, the
 * function-access flag, then redirects to a local ReturnUrl or closes the modal. A separate Ajax
 * method re-checks the view-passwords privilege and returns the decrypted values of encrypted
 * properties as HTML.
 */
using Privobex.Otter.Web.Controls.Extensions;
using Privobex.Otter.Web.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Environments;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Credentials
{
    [SecuredTaskRequired(OtterSecuredTask.Credentials_Manage)]
    [PageTitle("Create Credential")]
    [ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
    [CanonicalUrl("/administration/credentials/edit")]
    internal sealed class EditCredentialPage : OtterSimplePageBase, IScopedByEnvironments
    {
        /// <summary>
        /// Read only by EnvironmentIds; CreateChildControls does its own lookup.
        /// </summary>
        private Lazy<Credentials_Extended> credential;

        public EditCredentialPage()
        {
            this.credential = new Lazy<Credentials_Extended>(
                () => DB.Credentials_GetCredential(this.CredentialId)
            );
        }

        /// <summary>
        /// Null means a new credential is being created.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? CredentialId { get; set; }
        /// <summary>
        /// When given, this wins over the loaded credential's own type.
        /// </summary>
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type Type { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }

        IEnumerable<int> IScopedByEnvironments.EnvironmentIds
        {
            get
            {
                var envId = this.credential.Value?.Environment_Id;
                if (envId == null)
                    return Enumerable.Empty<int>();
                else
                    return new[] { envId.Value };
            }
        }

        public static string BuildUrl(int? credentialId = null, Type type = null, string returnUrl = null)
        {
            return HttpArgumentProvider.BuildUrl<EditCredentialPage>(Arg(nameof(CredentialId), credentialId), Arg(nameof(Type), type), Arg(nameof(ReturnUrl), returnUrl));
        }

        protected override void CreateChildControls()
        {
            // c is null when no row is found, which makes the form a create form.
            var c = DB.Credentials_GetCredential(this.CredentialId);
            if (c != null)
            {
                this.Title = "Edit " + c.Credential_Name + " " + c.LegacyResourceCredentialType_Name + " Credential";
            }

            var txtName = new SimpleInput()
            {
                Required = true,
                Value = c?.Credential_Name,
                ServerValidate = CommonNameValidator.ValidateCredential
            };

            // With no credential the box starts unchecked.
            var chkAllowFunctionAccess = new SimpleCheckBox()
            {
                Checked = c?.AllowFunctionAccess_Indicator ?? (YNIndicator)false,
                Text = "Allow encrypted properties to be accessed in plans using the $CredentialProperty() function"
            };

            // The first entry, with an empty value, stands for no environment.
            var ctlEnvironment = new SelectList
            {
                Items = { new SelectListItem("(none)", string.Empty) }
            };
            AddItemsRecursive(ctlEnvironment.Items, EnvironmentTree.Create().Root, 0);
            // Null when there is no credential or it has no environment.
            ctlEnvironment.SelectedValue = c?.Environment_Id?.ToString();

            ResourceCredentials credential = null;
            try
            {
                if (c != null)
                {
                    credential = Factory.CreateResourceCredentials(c);
                }
            }
            catch (Exception ex)
            {
                // A credential the factory cannot build shows its error and the form is not
                // rendered.
                this.MainContent.Add(InfoBox.Error("Could not load credential: ", ex.Message));
                return;
            }

            var type = this.Type ?? credential?.GetType();
            // For example, an unknown id with no Type argument ends here.
            if (type == null)
                throw new InvalidOperationException("Credential not found.");

            var editor = CredentialsEditor.GetEditor(type);
            // When creating, the editor is left unbound and shows the type's defaults.
            if (credential != null)
                editor.BindToInstance(credential);

            var lnkSave = new PostBackButtonLink(
                "Save Credential",
                () =>
                {
                    // Editing writes into the loaded instance; creating makes one through the
                    // type's parameterless constructor.
                    ResourceCredentials refCreds = credential ?? (ResourceCredentials)Activator.CreateInstance(type);
                    editor.WriteToInstance(refCreds);

                    DB.Credentials_CreateOrUpdateCredential(
                        txtName.Value,
                        AH.ParseInt(ctlEnvironment.SelectedValue),
                        type.GetCustomAttribute<ScriptAliasAttribute>().Alias,
                        Persistence.SerializeToPersistedObjectXml(refCreds),
                        WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_ViewPasswords) ? (YNIndicator?)(YNIndicator)chkAllowFunctionAccess.Checked : null,
                        this.CredentialId
                    );

                    // Only a URL that passes IsLocalUrl is followed; any other ReturnUrl falls
                    // back to closing the modal.
                    if (this.ReturnUrl != null && IsLocalUrl(this.ReturnUrl))
                        this.RedirectAndCompleteRequest(this.ReturnUrl);
                    else
                        this.CloseModalWindow(true);
                }
            );

            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Environment:", ctlEnvironment),
                new SlimFormField("Plan usage:", chkAllowFunctionAccess) { Visible = WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_ViewPasswords) },
                editor.EditorControl,
                new SlimFormField("Hidden fields:", new Div() { ID = "dialog" }, new A(DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, string>(ShowDecrypted)) + "?credentialId=" + this.CredentialId, "Show hidden...") { ID = "show-hidden" }) { Visible = WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_ViewPasswords) && HasHiddenValue(credential) },
                new ActionButtonContainer(
                    lnkSave,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Adds environments depth-first: each child the user may manage is followed at once by its
        /// own descendants, and a child the user may not manage hides its whole subtree. OrderBy is
        /// stable, so children that have children come first in their original order, then leaves;
        /// for a root with leaf A then branch B holding C, the list is B, C, A. Each item is
        /// grouped under its parent's environment name.
        /// </summary>
        internal static void AddItemsRecursive(IList<SelectListItem> items, EnvironmentTreeNode root, int depth)
        {
            if (!root.Children.Any())
                return;

            foreach (var node in root.Children.OrderBy(c => c.Children.Any() ? 0 : 1))
            {
                if(WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_Manage, node.Environment.Environment_Id))
                { 
                    items.Add(new SelectListItem(node.Environment.Environment_Name, node.Environment.Environment_Id.ToString(), false, root.Environment?.Environment_Name));
                    AddItemsRecursive(items, node, depth + 1);
                }
            }
        }

        private static bool IsLocalUrl(string url)
        {
            // Leading whitespace or any control character rejects the URL before parsing.
            if (string.IsNullOrEmpty(url) || char.IsWhiteSpace(url[0]) || url.Any(char.IsControl))
                return false;

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Relative, out uri))
                return false;

            return !url.StartsWith("//", StringComparison.Ordinal)
                && !url.StartsWith("/\\", StringComparison.Ordinal)
                && !url.StartsWith("\\", StringComparison.Ordinal);
        }

        /// <summary>
        /// True when any public property has a PersistentAttribute with Encrypted set; null means
        /// none.
        /// </summary>
        private bool HasHiddenValue(ResourceCredentials c)
        {
            if (c == null)
                return false;

            return c.GetType().GetProperties()
                .Select(p => new { p = p, attr = p.GetCustomAttribute<PersistentAttribute>() })
                .Where(a => a.attr?.Encrypted ?? false)
                .Select(a => a.p)
                .Any();
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static string ShowDecrypted(int credentialId)
        {
            var c = DB.Credentials_GetCredential(credentialId);
            if (c == null)
                return "Credential not found.";

            WebUserContext.ValidatePrivileges(OtterSecuredTask.Credentials_ViewPasswords, c.Environment_Id);

            var creds = Factory.CreateResourceCredentials(c);

            // Each encrypted property becomes its HTML-encoded name, a line break and its encoded
            // clear value in a pre block; with no encrypted properties the result is an empty
            // string.
            var textRows = creds.GetType().GetProperties()
                .Select(p => new { p = p, attr = p.GetCustomAttribute<PersistentAttribute>() })
                .Where(a => a.attr?.Encrypted ?? false)
                .Select(a => HttpUtility.HtmlEncode(a.p.Name) + "<br /><pre>" + HttpUtility.HtmlEncode(GetClearValue(a.p.GetValue(creds))) + "</pre>");

            return string.Join("<br />", textRows);
        }

        /// <summary>
        /// Turns a property value into plain text; null stays null and types other than
        /// SecureString or byte[] use ToString.
        /// </summary>
        private static string GetClearValue(object value)
        {
            var secureString = value as SecureString;
            var byteArray = value as byte[];

            if (secureString != null)
            {
                // The unmanaged Unicode copy is zeroed and freed in finally, even if building the
                // string throws.
                var ptr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                try
                {
                    return Marshal.PtrToStringUni(ptr);
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(ptr);
                }
            }
            else if (byteArray != null)
            {
                var result = PrivobexLib.UTF8Encoding.GetString(byteArray);
                // The array the property returned is wiped in place after decoding as UTF-8.
                Array.Clear(byteArray, 0, byteArray.Length);

                return result;
            }

            return value?.ToString();
        }
    }
}
