/*
 * Shows a modal confirmation for deleting a raft item named by the ScriptId query argument. Only
 * orchestration plans, modules, scripts, deployment plans and text files are offered for deletion.
 * On confirmation, the page deletes the item from its raft and also drops any working copy the
 * script editor's temporary-file helper holds for it, keyed by the item id's string form.
 */
using System.Web;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Scripts;

[ModalPage]
[CanonicalUrl("/scripts/delete")]
[PageTitle("Delete Script")]
[SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
internal sealed class DeleteScriptPage : OtterSimplePage
{
    public static string BuildUrl(RaftItemId scriptId) => HttpArgumentProvider.BuildUrl<DeleteScriptPage>(Arg(nameof(ScriptId), scriptId));
    
    [RaftItemIdQueryStringArgument]
    public RaftItemId ScriptId { get; set; }

    protected override void CreateChildControls()
    {
        // For any other item type the modal closes at once, without showing the prompt or deleting
        // anything.
        if (ScriptId.ItemType is not RaftItemType.OrchestrationPlan and not RaftItemType.Module and not RaftItemType.Script and not RaftItemType.DeploymentPlan and not RaftItemType.TextFile)
        {
            this.CloseModalWindow(true);
            return;
        }
        this.MainContent.Add(
            InfoBox.Warning(
                new P(new B("Are you sure you want to delete " + ScriptId.ToScopedString() + "?")),
                new P("Deleting this item may affect jobs and other things that reference it. Are you sure you want to delete this?")
            ),
            new ActionButtonContainer(
                new PostBackButtonLink("Delete Script", () =>
                {
                    RaftItems.DeleteItem(ScriptId);
                    // The working copy is removed only if one exists, so items never opened in the
                    // editor are deleted without touching the temporary-file store.
                    if (EditScriptTemporaryFileHelper.GetWorkingScript(ScriptId.ToString()) != null)
                    {
                        EditScriptTemporaryFileHelper.DeleteWorkingScript(ScriptId.ToString());
                    }
                    this.CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
