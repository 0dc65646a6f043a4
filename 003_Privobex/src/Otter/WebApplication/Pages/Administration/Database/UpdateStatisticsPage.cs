/*
 * Renders a short modal admin page, open only to holders of the Admin_ConfigureOtter task, with
 * one button that refreshes database statistics. The postback handler awaits
 * DB.Database_UpdateStatsAsync before it closes the modal, so the window stays open while the work
 * runs, as the warning asks.
 */
using Privobex.Otter.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Database;

[ModalPage(Height = 250)]
[CanonicalUrl("/administration/database/update-statistics")]
[PageTitle("Update Database Statistics")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class UpdateStatisticsPage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<UpdateStatisticsPage>();

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new InfoBox(InfoBoxType.Warning, "This operation may take a while.  Please do not reload this page, this window will close once it has been completed."),
            new ActionButtonContainer(
                                    new PostBackButtonLink("Update Statistics", async () =>
                                    {
                                        // The modal closes only after this await finishes without
                                        // throwing.
                                        await DB.Database_UpdateStatsAsync();
                                        this.CloseModalWindow();
                                    }) { Color = ButtonColor.Green },
                                    new CloseModalButtonLink()
                                )
        );
    }
}
