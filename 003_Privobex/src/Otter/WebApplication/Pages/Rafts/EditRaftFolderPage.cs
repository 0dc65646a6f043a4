/*
 * Provides a modal page for editing the free-text description of a raft folder. The description is
 * kept as an ordinary raft item of the same item type. That item's path is the folder path with
 * "/#" appended. It is read to fill the text box and written back on save. Access is not a fixed
 * secured task but is checked per item type through IPrivilegesValidator.
 */
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Handlers;
using Privobex.Security;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.Otter.WebApplication.Pages.Rafts;

[CanonicalUrl("/rafts/edit-folder")]
[PageTitle("Edit Folder")]
[ModalPage]
internal sealed class EditRaftFolderPage : OtterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public RaftItemType ItemType { get; set; }
    [QueryStringArgument]
    public string Path { get; set; }
    [IdQueryStringArgument]
    public RaftId RaftId { get; set; }

    public static string BuildUrl(RaftItemType raftItemType, string path, RaftId raftId) => HttpArgumentProvider.BuildUrl<EditRaftFolderPage>(
        Arg(nameof(ItemType), raftItemType),
        Arg(nameof(Path), path),
        Arg(nameof(RaftId), raftId)
    );

    protected override void CreateChildControls()
    {
        // Example: Path "scripts/linux" with ItemType Script maps to the item "scripts/linux/#" in
        // the same raft.
        var descriptionId = new RaftItemId(this.RaftId, this.ItemType, this.Path + "/#");

        var txtDescription = new AhTextInput
        {
            Placeholder = "none",
            Value = RaftItems.GetItem(descriptionId).Item?.ReadAllText()
        };

        this.MainContent.Add(
            new SlimFormField("Raft:", this.RaftId.Name) { Visible = !this.RaftId.IsDefault },
            new SlimFormField("Folder:", this.Path),
            new SlimFormField("Description:", txtDescription),
            new ActionButtonContainer
            {
                new PostBackButtonLink("Save Changes", () =>
                {
                    // The text is trimmed; a cleared box writes an empty item rather than deleting
                    // it.
                    RaftItems.WriteItem(descriptionId, txtDescription.Value.Trim());
                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            }
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // Which privileges are required depends on the folder's item type.
        RaftItemsUtil.ValidateFolderPrivileges(this.ItemType);
    }
}
