/*
 * Renders the modal form that creates a new API key or edits an existing one, depending on whether
 * the optional ApiKeyId query argument finds a stored record. An existing record supplies the key
 * text and description. Its persisted XML configuration is deserialized into an ApiKey to preset
 * the permission and logging checkboxes. Saving builds a new ApiKey from the checkboxes,
 * serializes it back to XML, and creates or updates the record, generating a random key when none
 * was typed. Any exception is shown in the error box instead of closing the modal.
 */
using System.Security.Cryptography;
using Privobex.Otter.ApiKeys;
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using ActionButtonContainer = Privobex.Web.Controls.Layout.ActionButtonContainer;
using ApiKey = Privobex.Otter.ApiKeys.ApiKey;

namespace Privobex.Otter.WebApplication.Pages.Administration.ApiKeys;

/// <summary>
/// The title starts with the create wording and is switched to the edit wording once a stored key
/// is loaded.
/// </summary>
[ModalPage(Width = 650, Height = 575)]
[CanonicalUrl("/administration/api-keys/edit")]
[PageTitle("Create API Key")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class EditApiKeyPage : OtterSimplePage
{
    /// <summary>
    /// 64 symbols: 26 upper-case letters, 26 lower-case letters, 10 digits, hyphen and underscore.
    /// Because 256 is a multiple of 64, a random byte taken modulo 64 picks each symbol equally
    /// often.
    /// </summary>
    private const string KeyCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";

    [QueryStringArgument(IsOptional = true)]
    public int? ApiKeyId { get; set; }

    /// <summary>
    /// Leaving apiKeyId null builds the URL for creating a key.
    /// </summary>
    public static string BuildUrl(int? apiKeyId = null) => HttpArgumentProvider.BuildUrl<EditApiKeyPage>(Arg(nameof(ApiKeyId), apiKeyId));

    protected override void CreateChildControls()
    {
        var apiKeyRecord = DB.ApiKeys_GetApiKey(this.ApiKeyId);
        // With no record, apiKey stays null and every checkbox below falls back through ?? to its
        // default.
        ApiKey? apiKey = apiKeyRecord is null ? null : Persistence.DeserializeFromPersistedObjectXml<ApiKey>(apiKeyRecord.ApiKey_Configuration, true);

        if (apiKey is not null)
            this.Title = "Edit API Key";

        // Stays hidden until a save fails; the catch below then adds the exception message and
        // shows the box.
        var ctlError = new InfoBox("There were errors saving the API key:")
        {
            BoxType = InfoBoxType.Error,
            Visible = false
        };

        // Leaving this box empty means a generated key is used on save.
        var txtKey = new AhTextInput
        {
            MaxLength = 50,
            Placeholder = "Auto-generated",
            Value = apiKeyRecord?.ApiKey_Text
        };
        var txtDescription = new AhTextArea
        {
            Rows = 5,
            Value = apiKeyRecord?.ApiKey_Description
        };
        var chkNative = new AhCheckboxInput
        {
            LabelText = "Grant access to Native API (i.e. SOAP & JSON APIs)",
            Checked = apiKey?.AllowNativeApi ?? false
        };
        var chkViewInfrastructure = new AhCheckboxInput
        {
            LabelText = "Grant permission to view infrastructure data externally",
            Checked = apiKey?.CanViewInfrastructure ?? false
        };
        var chkUpdateInfrastructure = new AhCheckboxInput
        {
            LabelText = "Grant permission to update infrastructure in this instance from external data",
            Checked = apiKey?.CanUpdateInfrastructure ?? false
        };
        var chkTriggerJobs = new AhCheckboxInput
        {
            LabelText = "Grant permission to trigger jobs externally",
            Checked = apiKey?.CanTriggerJobs ?? false
        };
        var chkViewJobLogs = new AhCheckboxInput
        {
            LabelText = "Grant permission to view job logs",
            Checked = apiKey?.CanViewJobStatuses ?? false
        };
        var chkVariablesManagementApi = new AhCheckboxInput
        {
            LabelText = "Grant access to Variables Management API",
            Checked = apiKey?.AllowVariablesManagementApi ?? false
        };
        var chkConfigManagementApi = new AhCheckboxInput
        {
            LabelText = "Grant access to Configuration Management API",
            Checked = apiKey?.AllowConfigurationManagementApi ?? false
        };
        var chkPackageContainerUsageApi = new AhCheckboxInput
        {
            LabelText = "Grant access to the Package/Container Usage API",
            Checked = apiKey?.AllowPackageContainerUsageApi ?? false
        };
        // The logging boxes show the inverse of the stored DoNotLog flags, so a new key starts
        // with both request and response logging checked. The save handler inverts them back.
        var chkLogRequest = new AhCheckboxInput
        {
            LabelText = "Log request body",
            Checked = !(apiKey?.DoNotLogRequest ?? false)
        };
        var chkLogResponse = new AhCheckboxInput
        {
            LabelText = "Log response body",
            Checked = !(apiKey?.DoNotLogResponse ?? false)
        };
        var btnSave = new PostBackButtonLink
        {
            InnerText = "Save API Key",
            ClickAsync = async () =>
            {
                try
                {
                    // The configuration is rebuilt from the checkboxes alone, so ImpersonateUser
                    // is always saved as an empty string, whatever the stored key held.
                    var configuration = new ApiKey
                    {
                        AllowNativeApi = chkNative.Checked,
                        CanUpdateInfrastructure = chkUpdateInfrastructure.Checked,
                        CanViewInfrastructure = chkViewInfrastructure.Checked,
                        CanTriggerJobs = chkTriggerJobs.Checked,
                        CanViewJobStatuses = chkViewJobLogs.Checked,
                        AllowVariablesManagementApi = chkVariablesManagementApi.Checked,
                        AllowConfigurationManagementApi = chkConfigManagementApi.Checked,
                        AllowPackageContainerUsageApi = chkPackageContainerUsageApi.Checked,
                        ImpersonateUser = string.Empty,
                        DoNotLogRequest = !chkLogRequest.Checked,
                        DoNotLogResponse = !chkLogResponse.Checked
                    };

                    // GenerateKey runs on every save because C# evaluates arguments before the
                    // call. The typed key is preferred, and the generated one is used when the box
                    // is empty.
                    await DB.ApiKeys_CreateOrUpdateApiKeyAsync(
                        AH.CoalesceString(txtKey.Value, GenerateKey()),
                        txtDescription.Value,
                        Persistence.SerializeToPersistedObjectXml(configuration),
                        this.ApiKeyId
                    );

                    // The modal closes only after the database call succeeds. On failure it stays
                    // open and shows the error box.
                    this.CloseModalWindow(true);
                }
                catch (Exception ex)
                {
                    // Each failure message is added as a new paragraph under the error heading.
                    ctlError.Controls.Add(new P(ex.Message));
                    ctlError.Visible = true;
                }
            }
        };

        this.MainContent.Add(
            ctlError,
            InfoBox.Info(
                new P(
                    "Visit the ",
                    new A($"http://docs.example/support/documentation/otter/reference/api?utm_source=otter&utm_medium=product&utm_content=api&utm_campaign=otter20", "Otter API Reference")
                    {
                        Target = "_blank"
                    },
                    " documentation for more information regarding the available API endpoints."
                )
            ),
            new SlimFormField("Key:", txtKey),
            new SlimFormField("Description:", txtDescription),
            new SlimFormField("Native API:", chkNative),
            new SlimFormField("Job orchestration:",
                new Div(chkTriggerJobs),
                new Div(chkViewJobLogs)
            ),
            new SlimFormField("Infrastructure management:",
                new Div(chkViewInfrastructure),
                new Div(chkUpdateInfrastructure),
                new Div(chkPackageContainerUsageApi)
            ),
            new SlimFormField("Variables management:", new Div(chkVariablesManagementApi)),
            new SlimFormField("Configuration management:", new Div(chkConfigManagementApi)),
            new SlimFormField("Logging:",
                new Div(chkLogRequest),
                new Div(chkLogResponse)
            ),
            new ActionButtonContainer(btnSave, new CloseModalButtonLink { InnerText = "Cancel" })
        );
    }

    /// <summary>
    /// Draws 20 bytes from the cryptographic RandomNumberGenerator and maps each byte to one of
    /// KeyCharacters by remainder, giving a 20-character key. For example, byte 200 gives 200 % 64
    /// = 8, which selects the ninth character, 'I'.
    /// </summary>
    private static string GenerateKey()
    {
        var buffer = RandomNumberGenerator.GetBytes(20);
        var chars = new char[buffer.Length];
        for (var i = 0; i < buffer.Length; i++)
        {
            chars[i] = KeyCharacters[buffer[i] % KeyCharacters.Length];
        }
        return new string(chars);
    }
}
