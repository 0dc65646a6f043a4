/*
 * Renames a job template within its raft from a modal. The template loads lazily from TemplateId,
 * and a missing template simply closes the modal. On Rename, a new id is built in the same raft
 * and a name already used by another template is rejected. The old working file is deleted, the
 * committed JSON is written under the new id, and the old item is removed only if the id changed.
 * GetWorkingFilePath maps a template id to its working-file path.
 */
using System.IO;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates;

[ModalPage]
[CanonicalUrl("/jobs/templates/rename")]
[PageTitle("Rename Job Template")]
[SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
internal sealed class RenameJobTemplatePage : OtterSimplePage
{
    /// <summary>
    /// Lazy defers loading until first use, after the query-string argument has set TemplateId. At
    /// construction time it is not yet set.
    /// </summary>
    private readonly Lazy<Otter.Jobs.JobTemplateLoadResults> templateInfo;

    [RaftItemIdQueryStringArgument(ItemType = RaftItemType.JobTemplate)]
    public RaftItemId TemplateId { get; set; }

    public static string BuildUrl(RaftItemId templateId) => HttpArgumentProvider.BuildUrl<RenameJobTemplatePage>(Arg("TemplateId", templateId));

    public RenameJobTemplatePage()
    {
        this.templateInfo = new(() => Otter.Jobs.JobTemplate.LoadFromRaft(this.TemplateId));
    }

    protected override void CreateChildControls()
    {
        if (!this.templateInfo.Value.Exists)
        {
            this.CloseModalWindow(true);
            return;
        }

        var txtName = new AhTextInput
        {
            Value = this.TemplateId.ItemName,
            Required = true
        };

        var btnYes = new PostBackButtonLink(
            "Rename",
            () =>
            {
                var newId = new RaftItemId(this.TemplateId.RaftId, RaftItemType.JobTemplate, txtName.Value);
                // The existence check is skipped when the name is unchanged, so keeping the same
                // name just rewrites the item.
                if (newId != this.TemplateId && Otter.Jobs.JobTemplate.LoadFromRaft(newId).Exists)
                    throw new InvalidOperationException($"A job template named {txtName.Value} already exists in this raft.");
                // Any uncommitted working edits for the old id are discarded.
                Otter.Data.DB.TemporaryFiles_DeleteFile(GetWorkingFilePath(this.TemplateId));
                // Writes the committed template, not the working copy.
                RaftItems.WriteItem(newId, this.templateInfo.Value.JobTemplate!.ToJson());
                if (newId != this.TemplateId)
                    RaftItems.DeleteItem(this.TemplateId);

                this.CloseModalWindow(ListJobTemplatesPage.BuildUrl());
            }
        );

        this.MainContent.Add(
            new SlimFormField("Name:", txtName),
            new ActionButtonContainer(
                btnYes,
                new CloseModalButtonLink()
            )
        );
    }

    public static string GetWorkingFilePath(RaftItemId templateId)
    {
        // Example: name "a/b" with raft id 5 becomes "a_b", giving "5.a_b.json" under
        // JobTemplateEditor.
        var id = string.Join("_", templateId.ItemName.Split(Path.GetInvalidFileNameChars()));
        const string tempFileArea = "JobTemplateEditor";
        return Path.Combine(tempFileArea, $"{templateId.RaftId.Id}.{id}.json");
    }
}
