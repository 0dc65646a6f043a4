/*
 * Modal confirmation that deletes a raft folder and everything in it. It shows the folder name and
 * the description stored in the folder's "/#" marker item. On confirm it opens the raft, collects
 * items of matching type whose names lie under the folder, deletes each one, commits once as the
 * current user, and closes the modal with a redirect to the script list or the job template list.
 */
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Pages.Scripts;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Rafts;

[CanonicalUrl("/rafts/delete-folder")]
[PageTitle("Delete Folder")]
[ModalPage]
internal sealed class DeleteRaftFolderPage : OtterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public RaftItemType ItemType { get; set; }
    [QueryStringArgument]
    public string? Path { get; set; }
    [IdQueryStringArgument]
    public RaftId RaftId { get; set; }
    public static string BuildUrl(RaftItemType raftItemType, string path, RaftId raftId) => HttpArgumentProvider.BuildUrl<DeleteRaftFolderPage>(
        Arg(nameof(ItemType), raftItemType),
        Arg(nameof(Path), path),
        Arg(nameof(RaftId), raftId)
    );

    protected override void CreateChildControls()
    {
        // Same "/#" marker form that CreateRaftFolderPage writes; used only to read the
        // description shown below.
        var raftitemId = new RaftItemId(this.RaftId, this.ItemType, this.Path + "/#");
        // Only the text after the first "::" is the folder name; for example "x::a/b" gives "a/b",
        // and a Path without "::" is used whole.
        var folderName = this.Path!.IndexOf("::") is var pathDelimiterIndex and > -1 ? this.Path[(pathDelimiterIndex + 2)..] : this.Path;

        var btnDelete = new PostBackButtonLink("Delete Folder", async () =>
        {
            // The raft is disposed when the postback lambda finishes.
            using var raft = await Factory.CreateRaftAsync(this.RaftId);

            // Script folders also take in the additional script types, so deleting a script folder
            // clears those items too; only the folder's own items (under "folder/") are taken.
            var folderRaftItems = await raft.GetRaftItemsAsync()
                .Where(i => i.ItemType == this.ItemType || (this.ItemType == RaftItemType.Script && RaftItemsUtil.AdditionalScriptTypes.Contains(i.ItemType)))
                .Where(i => i.ItemName.StartsWith(folderName + "/"))
                .ToListAsync();

            // The marker "folder/#" also starts with "folder/", so it is deleted with the
            // contents; with no matches, no commit is made.
            if (folderRaftItems.Count > 0)
            {
                foreach (var deleteRaftItem in folderRaftItems)
                {
                    await raft.DeleteRaftItemAsync(deleteRaftItem.ItemType, deleteRaftItem.ItemName!);
                }

                // A single commit covers all of the deletions above.
                await raft.CommitAsync(this.User.UserInfo);
            }

            // Script folders go back to the script list; every other type goes to the job template
            // list.
            if (this.ItemType == RaftItemType.Script)
            {
                this.CloseModalWindow(ListScriptsPage.BuildUrl());
            }
            else
            {
                this.CloseModalWindow(Jobs.ListJobTemplatesPage.BuildUrl());
            }
        });

        this.MainContent.Add(
            InfoBox.Warning("Deleting a folder will remove all of the items contained within it. This cannot be undone."),
            new SlimFormField("Raft:", this.RaftId.Name) { Visible = !this.RaftId.IsDefault },
            new SlimFormField("Folder:", folderName),
            new SlimFormField("Description:", (RaftItems.GetItem(raftitemId)).Item?.ReadAllText() ?? "none"),
            new ActionButtonContainer(btnDelete, new CloseModalButtonLink())
        );
    }
    void IPrivilegesValidator.ValidatePrivileges() => RaftItemsUtil.ValidateFolderPrivileges(this.ItemType);
}
