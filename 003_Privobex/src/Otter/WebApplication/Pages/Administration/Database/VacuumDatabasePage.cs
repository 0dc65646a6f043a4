/*
 * Renders a modal admin page, open only to holders of the Admin_ConfigureOtter task, that explains
 * what a vacuum and analyze does and offers a button to run it. The postback handler awaits
 * DatabaseMan.VacuumAndAnalyzeAsync and closes the modal only afterwards, so the window stays open
 * for the whole run.
 */
using Privobex.Otter.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Database;

[ModalPage]
[PageTitle("Vacuum & Analyze Database")]
[CanonicalUrl("/administration/database/vacuum")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class VacuumDatabasePage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<VacuumDatabasePage>();

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            InfoBox.Info(
                new P("Running a vacuum and analyze will reclaim wasted space and potentially improve query performance of large tables. \nThis is a potentially time and resource intensive operation depending on the size of your database.")
            ),
            new ActionButtonContainer(
                                    new PostBackButtonLink("Run Vacuum & Analyze", async () =>
                                    {
                                        // The modal closes only once this await has finished
                                        // without an exception.
                                        await DatabaseMan.VacuumAndAnalyzeAsync();
                                        this.CloseModalWindow();
                                    }),
                                    new CloseModalButtonLink()
                                )
        );
    }
}
