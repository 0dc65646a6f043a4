/*
 * A modal page that shows how old the database's transaction IDs are and offers to run a VACUUM
 * FREEZE. It loads database statistics using the request's cancellation token and turns the age
 * into one of three advice boxes. The "Run Vacuum Freeze" button awaits
 * DatabaseMan.VacuumFreezeAsync and closes the modal with true.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Database;

[ModalPage]
[PageTitle("Vacuum Freeze Database")]
[CanonicalUrl("/administration/database/vacuum-freeze")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class VacuumFreezeDatabasePage : OtterSimplePage
{
    public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<VacuumFreezeDatabasePage>();

    protected override async Task CreateChildControlsAsync()
    {
        var stats = await DatabaseMan.GetDatabaseInfoAsync(this.Context.CancellationToken);
        // Missing statistics give an age of 0, which shows the "normal" message rather than a
        // warning.
        int age = stats?.TransactionIdAge ?? 0;

        // The three advice boxes have non-overlapping ranges, so exactly one is visible. An age of
        // 750,000,000 shows only the moderate notice, 1,000,000,000 or more shows the warning, and
        // anything under 500,000,000 shows the normal note.
        this.MainContent.Add(
            InfoBox.Info(
                new P("PostgreSQL uses a limited pool of transaction IDs to track changes in your database. Over time, especially with \nheavy usage or large cleanups, these IDs can become exhausted if old data isn't properly maintained. When the age \nshown above gets too high, the database risks entering a protective mode that can block new writes."),
                new P("VACUUM FREEZE safely marks old data as permanently visible, freeing up transaction IDs and resetting the age counter. \nThis is a targeted maintenance operation that helps prevent serious issues before they occur."),
                new P("This is a potentially time and resource intensive operation depending on the size of your database.")
            ),
            new InfoBox(InfoBoxType.Warning, new P("This database's transaction ID age is very high. Is is recommended to run a VACUUM FREEZE as soon as possible to prevent outages.")) { Visible = age >= 1_000_000_000 },
            new InfoBox(InfoBoxType.Information, new P("This database's transaction ID age is moderately high. Consider running a VACUUM FREEZE in your next maintenance window.")) { Visible = age >= 500_000_000 && age < 1_000_000_000 },
            new InfoBox(InfoBoxType.Information, new P("This database's transaction ID age is normal. No action is needed at this time.")) { Visible = age < 500_000_000 },
            new ActionButtonContainer(
                new PostBackButtonLink("Run Vacuum Freeze", doAction: async () => {
                    // Unlike the statistics query, this call is given no cancellation token. The
                    // modal closes only after the vacuum has finished.
                    await DatabaseMan.VacuumFreezeAsync();
                    this.CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
