/*
 * Shows a modal confirmation for deleting one raft, identified by the RaftId query-string
 * argument, and deletes the raft through the database when the user confirms. The raft's stored
 * configuration is deserialized only to decide which warnings to show. A database-backed raft
 * warns that its contents are deleted too, a directory raft shows the path whose contents stay on
 * disk, and the default raft gets an extra note. If the raft row is missing, the modal simply
 * closes.
 */
using Privobex.Data;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Elements = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Pages.Administration.Rafts
{
    [CanonicalUrl("/administration/rafts/delete")]
    [ModalPage(MinimumHeight = 300)]
    [PageTitle("DeleteRaft")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class DeleteRaftPage : OtterSimplePageBase
    {
        [QueryStringArgument]
        public int RaftId { get; set; }

        public static string BuildUrl(int? raftId = null) => HttpArgumentProvider.BuildUrl<DeleteRaftPage>(Arg(nameof(RaftId), raftId));
        protected override void CreateChildControls()
        {
            var raft = DB.Rafts_GetRaft(this.RaftId);
            // A missing row closes the modal instead of rendering, so a link to a raft that was
            // already deleted ends quietly.
            if (raft == null)
            {
                this.CloseModalWindow();
                return;
            }

            RaftRepository r;
            // If deserialization fails, r stays null. That hides both type-specific warnings but
            // still lets the user delete the raft.
            try
            {
                r = (RaftRepository)Persistence.DeserializeFromPersistedObjectXml(raft.Raft_Configuration);
            }
            catch
            {
                r = null;
            }

            this.MainContent.Add(
                InfoBox.Info(
                    new Elements.P(new Elements.B("Are you sure you want to delete this raft?")),
                    new Elements.P("Deleting the ", new Elements.B(raft.Raft_Name), " raft cannot be undone, and may cause errors in your jobs or plans."),
                    new Elements.P("Because is the ", new Elements.I("Default"), " raft, all operations and jobs that don't explicitly reference a raft will need to.") { Visible = raft.IsDefaultRaft() }
                ),
                new InfoBox("Because this raft is stored in Otter's database, the contents will also be permanently deleted") { BoxType = InfoBoxType.Warning, Visible = r is Extensions.RaftRepositories.DatabaseRaftRepository },
                new InfoBox("Deleting the raft will not remove the raft's contents from disk: ", (r as DirectoryRaftRepository)?.RepositoryPath ?? "") { BoxType = InfoBoxType.Warning, Visible = r is DirectoryRaftRepository },
                new ActionButtonContainer(
                    new PostBackButtonLink("Delete Raft", (s, e) =>
                    {
                        // Runs only when the Delete Raft button posts back. The ID is read from
                        // the query-string property again rather than from the row loaded during
                        // rendering.
                        DB.Rafts_DeleteRaft(this.RaftId);
                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink { InnerText = "Cancel" }
                )
            );
        }
    }
}
