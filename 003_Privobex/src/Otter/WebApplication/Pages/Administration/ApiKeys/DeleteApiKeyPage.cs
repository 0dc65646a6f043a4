/*
 * Confirms and performs deletion of one API key inside a modal, picked by the ApiKeyId
 * query-string argument. The page checks that the key exists before rendering anything. The red
 * button's postback handler deletes the key and closes the modal.
 */
using Privobex.Otter.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.Otter.WebApplication.Pages.Administration.ApiKeys;

[ModalPage]
[CanonicalUrl("/administration/api-keys/delete")]
[PageTitle("Delete API Key")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class DeleteApiKeyPage : OtterSimplePage
{
    [QueryStringArgument]
    public int ApiKeyId { get; set; }

    public static string BuildUrl(int apiKeyId) => HttpArgumentProvider.BuildUrl<DeleteApiKeyPage>(Arg("ApiKeyId", apiKeyId));

    protected override void CreateChildControls()
    {
        var apiKey = DB.ApiKeys_GetApiKey(this.ApiKeyId);
        // A key id with no matching row closes the modal at once, so neither the warning nor the
        // buttons are rendered.
        if (apiKey == null)
        {
            this.CloseModalWindow(true);
            return;
        }

        // The delete runs only in the postback callback. It uses the ApiKeyId bound from the query
        // string on that request, not the apiKey object loaded above.
        var deleteButton = new PostBackButtonLink("Delete API Key", () =>
        {
            DB.ApiKeys_DeleteApiKey(this.ApiKeyId);
            this.CloseModalWindow(true);
        })
        {
            Class = "button solid red"
        };

        AhControls.Add(
            this.MainContent,
            InfoBox.Warning(new P("Deleting this API key may remove third-party access to the Otter Native API. To restore access, you may create a new key.")),
            new ActionButtonContainer(
                deleteButton,
                new CloseModalButtonLink() { InnerText = "Cancel" }
            )
        );
    }
}
