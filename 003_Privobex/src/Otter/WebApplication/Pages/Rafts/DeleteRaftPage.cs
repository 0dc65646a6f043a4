/*
 * Renders a modal admin page that confirms and performs the deletion of the raft named by the
 * RaftId query-string argument. The raft is created through the factory only to read its name and
 * repository kind, which decide the warnings shown. The default-raft notice appears when the name
 * matches the default name, ignoring case. The database notice appears for database rafts, and the
 * path notice for directory rafts. Confirming posts back, deletes the raft by id and closes the
 * modal.
 */
using Privobex.ExecutionEngine;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensions.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.Web;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Handlers;
using Privobex.Otter.Rafts;

namespace Privobex.Otter.WebApplication.Pages.Rafts;

[PageTitle("DeleteRaft")]
[CanonicalUrl("/administration/rafts/delete")]
[ModalPage(MinimumHeight = 300)]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class DeleteRaftPage : OtterSimplePage
{
    [IdQueryStringArgument]
    public RaftId RaftId { get; set; }

    public static string BuildUrl(RaftId raftId) => HttpArgumentProvider.BuildUrl<DeleteRaftPage>(Arg(nameof(RaftId), raftId));

    protected override async Task CreateChildControlsAsync()
    {
        // The using declaration disposes the raft when this method returns, so the delete callback
        // below must not touch it; it only uses this.RaftId.
        using var raft = await Factory.CreateRaftAsync(this.RaftId);

        // When the factory yields no raft for the id, nothing is rendered and the modal simply
        // closes.
        if (raft == null)
        {
            this.CloseModalWindow();
            return;
        }

        this.MainContent.Add(
            InfoBox.Info(
                new P(new B("Are you sure you want to delete this raft?")),
                new P($"Deleting the ", new B(raft.RaftName), $" raft cannot be undone, and may cause errors in your jobs or plans."),
                new P(
                    $"Because is the ", new I("Default"), $" raft, all operations and jobs that don't explicitly reference a raft will need to."
                    )
                {
                    Visible = RaftRepository2.DefaultName.Equals(raft.RaftName, StringComparison.OrdinalIgnoreCase)
                }
            ),
            new InfoBox(@"Because this raft is stored in Otter's database, the contents will also be permanently deleted")
            {
                BoxType = InfoBoxType.Information,
                Visible = raft is DatabaseRaftRepository
            },
            new InfoBox(["Deleting the raft will not remove the raft's contents from disk: ", (raft as DirectoryRaftRepository2)?.RepositoryPath ?? ""])
            {
                BoxType = InfoBoxType.Information,
                Visible = raft is DirectoryRaftRepository2
            },
            new ActionButtonContainer
            {
                new PostBackButtonLink("Delete Raft", () =>
                {
                    // Deletion goes through the database by id, not through the repository object,
                    // which has already been disposed by the time the button is clicked.
                    DB.Rafts_DeleteRaft(this.RaftId);
                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink { InnerText = "Cancel" }
            }
        );
    }
}
