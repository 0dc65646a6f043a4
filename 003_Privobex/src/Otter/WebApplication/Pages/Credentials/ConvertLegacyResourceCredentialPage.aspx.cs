/*
 * Shows a modal page that converts a stored legacy resource credential into a new secure
 * credential, a new secure resource, or both, and then deletes the original. CreateChildControls
 * loads the row named by the query-string id and deserializes its configuration XML. It then asks
 * the credential for its secure-credential and secure-resource forms. Which of those exist decides
 * which name fields are shown and what the convert button writes. The button's handler runs the
 * delete and the creates in one database transaction and closes the modal once they commit.
 */
using System;
using System.ComponentModel;
using System.Web.UI.WebControls;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Credentials.LegacyResourceCredentials;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Credentials
{
    [PageTitle("Convert Legacy Resource Credential")]
    [ModalPage]
    [CanonicalUrl("/secure-credentials/convert")]
    [SecuredTaskRequired(OtterSecuredTask.Credentials_Manage)]
    internal class ConvertLegacyResourceCredentialPage : OtterSimplePageBase, IPrivilegesValidator
    {
        /// <summary>
        /// Filled from the query string of the URL that BuildUrl produces; it is the id of the
        /// legacy credential row to convert.
        /// </summary>
        [QueryStringArgument]
        public int CredentialId { get; set; }

        /// <summary>
        /// Adds the id as a query argument under the CredentialId name, so the page reads it back
        /// into the property above.
        /// </summary>
        public static string BuildUrl(int credentialId) =>
            BuildUrlBase<ConvertLegacyResourceCredentialPage>(Arg(nameof(CredentialId), credentialId));

        protected override void CreateChildControls()
        {
            var data = DB.Credentials_GetCredential(this.CredentialId);
            // A missing row, or XML that cannot be deserialized, just closes the modal and builds
            // no controls.
            if (data == null)
            {
                this.CloseModalWindow();
                return;
            }
            var credential = Persistence.DeserializeFromPersistedObjectXml<ResourceCredentials>(data.Configuration_Xml, true);
            if (credential == null)
            {
                this.CloseModalWindow();
                return;
            }

            var secCred = credential.ToSecureCredentials();
            var resource = credential.ToSecureResource();

            var task = new ScopedTask(OtterSecuredTask.Credentials_Manage, data.Environment_Id);
            // Sends the user to the legacy editor in two cases: when the secure-credential form is
            // itself still a ResourceCredentials, or when the user may not manage credentials in
            // this credential's environment.
            if (secCred is ResourceCredentials || !UserContext.Current.CanPerformTask(ref task))
            {
                this.Context.Response.Redirect(EditCredentialPage.BuildUrl(this.CredentialId));
                return;
            }

            var credType = credential.GetType();
            var secCredType = secCred?.GetType();
            var resourceType = resource?.GetType();

            // Username/password credentials never produce a resource, even when a resource object
            // exists. So noResource means only a secure credential is made, and noCred means only
            // a resource is made.
            var noResource = resourceType == null || credential is UsernamePasswordCredentials;
            var noCred = secCredType == null;

            // Each name field is required exactly when it is shown (see the Visible settings
            // below). Each starts with the old credential name, or is empty when hidden.
            var txtCredentialName = new AhTextInput
            {
                Required = !noCred,
                Value = noCred ? string.Empty : data.Credential_Name,
                ServerValidate = CommonNameValidator.ValidateCredential
            };

            var txtResourceName = new AhTextInput
            {
                Required = !noResource,
                Value = noResource ? string.Empty : data.Credential_Name,
                ServerValidate = CommonNameValidator.ValidateSecureResource
            };

            var convertButton = new PostBackButtonLink("Convert Legacy Resource Credential", () =>
            {
                using (var context = new DB.Context())
                {
                    try
                    {
                        // The delete and the creates share one transaction, so a failure in any of
                        // them rolls back and the legacy row survives.
                        context.BeginTransaction();
                        context.Credentials_DeleteCredential(data.Credential_Id);

                        if (!noCred)
                        {
                            // A null Credential_Id makes this a new row. It keeps the original
                            // environment and function-access flag but holds the converted
                            // credential's XML.
                            context.Credentials_CreateOrUpdateCredential(
                                txtCredentialName.Value,
                                Environment_Id: data.Environment_Id,
                                LegacyResourceCredentialType_Name: null,
                                Configuration_Xml: Persistence.SerializeToPersistedObjectXml(secCred),
                                AllowFunctionAccess_Indicator: data.AllowFunctionAccess_Indicator,
                                Credential_Id: null
                            );
                        }

                        if (!noResource)
                        {
                            // The name typed for the new credential is passed as the last argument
                            // when one is created; otherwise the old credential name is passed.
                            context.SecureResources_CreateOrUpdateSecureResource(
                                txtResourceName.Value,
                                null, "G",
                                Persistence.SerializeToPersistedObjectXml(resource),
                                noCred ? data.Credential_Name : txtCredentialName.Value
                            );
                        }

                        // The modal is closed only after a successful commit. If an exception is
                        // thrown, the close is skipped.
                        context.CommitTransaction();
                        this.CloseModalWindow(false);
                    }
                    catch
                    {
                        // After rolling back, the exception is rethrown so the failure still
                        // reaches the caller.
                        context.RollbackTransaction();
                        throw;
                    }
                }
            });

            // The sentence names the outcome from the two flags. With noResource it says "a Secure
            // Credential". With only noCred it says "A Secure Resource". With neither, it names
            // both. Type names come from DisplayNameAttribute and fall back to the CLR type name.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new P(
                        credType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? credType.Name,
                        " is a legacy Resource Credential and can be converted into ",
                        noResource ? "a Secure Credential" : noCred ? "A Secure Resource" : "a separate Secure Resource and Secure Credential",
                        ". This operation is irrevocable, and you may need to edit plans or operations that use the resource credential. ",
                        "See our ",
                        PrivobexDocsLink.SecureResources("Resource Credential Documentation"),
                        " to learn more. "
                    ),
                    new ActionButtonContainer(
                        new ButtonLink(EditCredentialPage.BuildUrl(this.CredentialId), "Edit in Legacy Resource Credential Editor...")
                    )
                ),
                new SlimFormField("New credential name:", txtCredentialName)
                {
                    Visible = !noCred
                },
                new SlimFormField("New Credential type:", secCredType?.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? secCredType?.Name)
                { 
                    Visible = !noCred
                },
                new SlimFormField("New resource name:", txtResourceName)
                {
                    Visible = !noResource
                },
                new SlimFormField("New resource type:", resourceType?.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? resourceType?.Name)
                {
                    Visible = !noResource
                },
                new ActionButtonContainer(
                    convertButton,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// The body is empty. Access is limited by the SecuredTaskRequired attribute on the class
        /// and by the environment-scoped task check in CreateChildControls.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
