/*
 * Lets an administrator choose the update-checking policy from a drop-down that starts on the
 * stored OtterConfig.Updates.CheckPolicy. Saving writes the selected value back and closes the
 * modal.
 */
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration;

[ModalPage]
[PageTitle("Otter Software Updates")]
[CanonicalUrl("/administration/updates")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class UpdatesOverviewPage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<UpdatesOverviewPage>();

    protected override void CreateChildControls()
    {
        // The labels differ from the stored values: "All Releases" is saved as "Maintenance",
        // while "Major" and "Disabled" keep their labels.
        var ddlPolicy = new Select(
            new Option("All Releases", "Maintenance"),
            new Option("Major Releases", "Major"),
            new Option("Disabled", "Disabled")
        )
        {
            SelectedValue = OtterConfig.Updates.CheckPolicy
        };

        this.MainContent.Add(
            new SlimFormField("Update checking:", ddlPolicy),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // The selected value is stored as is, with no validation check before the
                        // modal closes.
                        OtterConfig.Updates.CheckPolicy = ddlPolicy.SelectedValue;
                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
