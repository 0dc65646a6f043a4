/*
 * Shows one stored credential's settings, secrets included, in a modal table. The credential row
 * is loaded by id, and viewing is gated on the passwords-view task scoped to that credential's
 * environment. If that check fails, the modal is closed without rendering anything. Otherwise the
 * stored configuration XML is deserialized into its credential type. One row is built for the
 * name, one for the type's display name, and one for each persistent property, followed by an edit
 * link and a close button.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using Privobex.Extensibility.Credentials;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Credentials;

[ModalPage]
[CanonicalUrl("/secure-credentials/view")]
[PageTitle("View Secure Credential")]
[SecuredTaskRequired(OtterSecuredTask.Credentials_Manage)]
internal sealed class ViewSecureCredentialsPage : OtterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int CredentialId { get; set; }

    public static string BuildUrl(int credentialId)
    {
        return BuildUrlBase<ViewSecureCredentialsPage>(
            Arg(nameof(CredentialId), credentialId)
        );
    }

    protected override void CreateChildControls()
    {
        var data = DB.Credentials_GetCredential(this.CredentialId);

        var currentUser = UserContext.Current;
        // The task is scoped to the credential's environment, so the permission can differ between
        // environments for the same user.
        var scopedTask = new ScopedTask(OtterSecuredTask.Credentials_ViewPasswords, data.Environment_Id);

        if (!currentUser.CanPerformTask(ref scopedTask))
        {
            this.CloseModalWindow();
            return;
        }

        SecureCredentials secureCredentials = Persistence.DeserializeFromPersistedObjectXml<SecureCredentials>(data.Configuration_Xml, true);

        var fields = new List<(string, string)>()
        {
            ("Credential name", data.Credential_Name!),
            ("Credential type", secureCredentials.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName)
        };

        var properties = Persistence.GetPersistentProperties(secureCredentials.GetType(), false);
        foreach (var property in properties)
        {
            var value = property.GetValue(secureCredentials);

            // Null becomes an empty string, a SecureString is unprotected to plain text, a byte
            // array is decoded as UTF-8 (bytes 0x61 0x62 show as "ab"), and anything else uses
            // ToString.
            var str = value == null ? string.Empty : value switch
            {
                SecureString ss => ss.Unprotect(),
                byte[] b => PrivobexLib.UTF8Encoding.GetString(b),
                _ => value.ToString()
            };

            // The label falls back to the raw property name when no DisplayName attribute is
            // present; a colon is appended when the table is built.
            var fieldName = property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? property.Name;
            fields.Add((fieldName, str));
        }

        AhControls.Add(
             this.MainContent,
             new StyledTable(fields.Select(fld => new StyledTableRow(new SlimFormField(fld.Item1 + ":", fld.Item2)))),
             new ActionButtonContainer(
                 new Privobex.Web.Controls.Layout.LeftAlignedButtonContainer(
                     new ButtonLink(EditSecureCredentialsPage.BuildUrl(this.CredentialId), "Edit Credential")
                 ),
                 new CloseModalButtonLink()
             )
        );
    }

    /// <summary>
    /// Does nothing here; the per-environment check in CreateChildControls is what gates viewing.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
