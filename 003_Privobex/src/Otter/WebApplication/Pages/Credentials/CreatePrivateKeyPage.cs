using Privobex.Data;
using Privobex.Extensions.Credentials;
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Credentials;

/// <summary>
/// Creates <see cref="PrivateKeyCredentials"/> with a multi-line field for the PEM key, which the
/// generic credentials editor would show as a one-line password box.
/// </summary>
[ModalPage(MinimumHeight = 400, MinimumWidth = 600)]
[PageTitle("Create Private Key Credential")]
[CanonicalUrl("/secure-credentials/create-private-key")]
[SecuredTaskRequired(OtterSecuredTask.Credentials_Manage)]
internal sealed class CreatePrivateKeyPage : OtterSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public string? ReturnUrl { get; set; }

    public static string BuildUrl(string? returnUrl = null) => BuildUrlBase<CreatePrivateKeyPage>(Arg("ReturnUrl", returnUrl));

    protected override void CreateChildControls()
    {
        var txtName = new AhTextInput
        {
            Placeholder = "e.g. MyPrivateKey",
            Required = true,
            ServerValidate = CommonNameValidator.ValidateSecureResource
        };
        var txtUserName = new AhTextInput { Required = true };
        var txtPrivateKey = new AhTextArea
        {
            Placeholder = "-----BEGIN OPENSSH PRIVATE KEY-----",
            Rows = 10,
            Required = true
        };
        var txtPassphrase = new AhPasswordInput();

        var ddlEnvironment = new Select();
        if (WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_Manage, null))
            ddlEnvironment.Items.Add(new Option("(any)", string.Empty));

        ddlEnvironment.Items.AddRange(DB.Environments_GetEnvironments()
            .Where(e => WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_Manage, e.Environment_Id))
            .Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString())));

        var btnSave = new PostBackButtonLink("Save Credential", delegate
        {
            var environmentId = AH.ParseInt(ddlEnvironment.SelectedValue);
            WebUserContext.ValidatePrivileges(OtterSecuredTask.Credentials_Manage, environmentId);

            var credentials = new PrivateKeyCredentials
            {
                UserName = txtUserName.Value,
                PrivateKey = AH.CreateSecureString(txtPrivateKey.Value.Trim()),
                Passphrase = string.IsNullOrEmpty(txtPassphrase.Value) ? null : AH.CreateSecureString(txtPassphrase.Value)
            };

            DB.Credentials_CreateOrUpdateCredential(txtName.Value, environmentId, null, Persistence.SerializeToPersistedObjectXml(credentials), (YNIndicator?)false, null);

            if (WUtil.IsLocalUrl(this.ReturnUrl))
                this.Context.Response.Redirect(this.ReturnUrl);
            else
                this.CloseModalWindow(false);
        });

        AhControls.Add(
            this.MainContent,
            new SlimFormField("Credential name:", txtName),
            new SlimFormField("User name:", txtUserName),
            new SlimFormField("Private key:", txtPrivateKey) { HelpText = "The private key in PEM format, as written by ssh-keygen or openssl." },
            new SlimFormField("Passphrase:", txtPassphrase) { HelpText = "Only if the private key is encrypted." },
            new SlimFormField("Environment:", ddlEnvironment)
            {
                HelpText = "Selecting an environment for this credential will restrict its use to the specified environment."
            },
            new ActionButtonContainer(btnSave, new CloseModalButtonLink())
        );
    }
}
