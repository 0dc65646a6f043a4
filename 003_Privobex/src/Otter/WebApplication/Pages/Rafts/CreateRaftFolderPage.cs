/*
 * Modal form that creates a folder in a raft by writing a marker item whose name is the folder
 * path followed by "/#", with the description as its content. The postback handler picks the raft,
 * builds the marker's name from the optional parent Path and the entered name, writes it and
 * closes the modal. Privileges are checked per item type through IPrivilegesValidator.
 */
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Rafts;

[CanonicalUrl("/rafts/create-folder")]
[PageTitle("Create Folder")]
[ModalPage]
internal sealed class CreateRaftFolderPage : OtterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public RaftItemType ItemType { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Path { get; set; }
    [IdQueryStringArgument(IsOptional = true)]
    public RaftId RaftId { get; set; }
    public static string BuildUrl(RaftItemType raftItemType) => HttpArgumentProvider.BuildUrl<CreateRaftFolderPage>(
        Arg("ItemType", raftItemType)
    );
    public static string BuildUrl(RaftItemType raftItemType, string path, RaftId raftId) => HttpArgumentProvider.BuildUrl<CreateRaftFolderPage>(
        Arg("ItemType", raftItemType),
        Arg(nameof(Path), path),
        Arg(nameof(RaftId), raftId)
    );

    protected override void CreateChildControls()
    {
        // The title also becomes the create button's text.
        if (this.Path != null) this.Title = "Create Sub-folder";
        // Option values are raft ids as text, parsed back to an int in the postback handler.
        var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Id.ToString())));
        var txtName = new AhTextInput()
        {
            Required = true,
            ServerValidate = CommonNameValidator.Folder
        };
        var txtDescription = new AhTextInput() {  Placeholder = "none" };

        var btnCreate = new PostBackButtonLink(this.Title!, () =>
        {
            // Raft choice falls through: a parsable dropdown value, then the query RaftId when
            // valid, then the default raft.
            var raftId = new RaftId(int.TryParse(ddlRafts.SelectedValue, out int _rafId) ? _rafId : this.RaftId.Valid ? this.RaftId.Id : RaftId.DefaultRaftId.Id);
            // Example: Path "a" and name "b" give "a/b/#"; with no Path the name is "b/#".
            var folderName = new RaftItemId(raftId.Valid ? raftId : RaftId.DefaultRaftId, this.ItemType, (string.IsNullOrEmpty(this.Path) ? "" : this.Path + "/") + txtName.Value + "/#");
            RaftItems.WriteItem(folderName, txtDescription.Value!.Trim());
            this.CloseModalWindow(true);
        });

        // The raft picker appears only for a top-level folder and only when there is more than one
        // raft to choose from.
        this.MainContent.Add(
            new SlimFormField("Raft:", ddlRafts) { Visible = string.IsNullOrEmpty(this.Path) && ddlRafts.Items.Count > 1 },
            new SlimFormField("Parent folder:", this.Path) { Visible = !string.IsNullOrEmpty(this.Path) },
            new SlimFormField("Folder Name:", txtName),
            new SlimFormField("Description:", txtDescription),
            new ActionButtonContainer(btnCreate, new CloseModalButtonLink())
        );
    }
    void IPrivilegesValidator.ValidatePrivileges() => RaftItemsUtil.ValidateFolderPrivileges(this.ItemType);
}
