/*
 * Offers a modal form that copies an existing job template under a new name. The picker loads its
 * options lazily through GetJobTemplates, and each option's value is a RaftItemId string. On
 * post-back, CloneTemplate parses that value, loads the source template, writes its JSON as a new
 * job template item in the same raft, and closes the modal toward the new template's overview.
 * GetWorkingFilePath maps a template id to a relative JSON file path.
 */
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Select2 = Privobex.Web.Controls.Select2;

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates
{
    [ModalPage]
    [CanonicalUrl("/jobs/templates/clone")]
    [PageTitle("Clone Job Template")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.OtterSecuredTask.Jobs_Manage)]
    internal sealed class CloneJobTemplatePage : OtterSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<CloneJobTemplatePage>();
        }
        protected override void CreateChildControls()
        {
            var ddlTemplate = new Select2()
            {
                PlaceHolder = "Search for a template...",
                Required = true,
                AllowOptionCreation = false,
                GetOptionsAsync = GetJobTemplates
            };
            var txtName = new AhTextInput { Placeholder = "Enter a name...", Required = true };

            PostBackButtonLink btnClone = new PostBackButtonLink("Clone", CloneTemplate);
            MainContent.Add(
                new SlimFormField("Job Template:", ddlTemplate),
                new SlimFormField("Name:", txtName),
                new ActionButtonContainer(btnClone, new Privobex.Web.Controls.ButtonLinks.CloseModalButtonLink())
            );

            // A local function, so it captures ddlTemplate and txtName from the enclosing method;
            // it runs when btnClone posts back.
            void CloneTemplate()
            {
                var sourceId = RaftItemId.Parse(ddlTemplate.SelectedValue);
                // Only the name changes: the copy keeps the source's raft and the JobTemplate item
                // type.
                var destinationId = new RaftItemId(sourceId.RaftId, Privobex.Extensibility.RaftRepositories.RaftItemType.JobTemplate, txtName.Value);

                var template = JobTemplate.LoadFromRaft(sourceId);
                RaftItems.WriteItem(destinationId, template.JobTemplate.ToJson());
                this.CloseModalWindow(JobTemplateOverviewPage.BuildUrl(destinationId));
            }
        }

        public static string GetWorkingFilePath(RaftItemId templateId)
        {
            // Each invalid file-name character becomes an underscore, so "Build/Prod" becomes
            // "Build_Prod".
            string safeName = string.Join("_", templateId.ItemName.Split(Path.GetInvalidFileNameChars()));
            const string folder = "JobTemplateEditor";

            // This yields JobTemplateEditor/<raft id>.Build_Prod.json, using the platform's
            // directory separator.
            return Path.Combine(folder, $"{templateId.RaftId.Id}.{safeName}.json");
        }

        static async IAsyncEnumerable<Privobex.Web.Controls.SimpleHtml.Option> GetJobTemplates(string filter,
            Privobex.Web.AhHttpContext context)
        {
            Privobex.Web.Controls.SimpleHtml.Option? item = null;
            var items = await RaftItems.GetAllItemsAsync(Privobex.Extensibility.RaftRepositories.RaftItemType.JobTemplate);
            // A null, empty or whitespace filter lists every job template; otherwise names match
            // by case-insensitive substring.
            foreach (var vi in items.Where(i =>
                string.IsNullOrWhiteSpace(filter) ||
                i.ItemName.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            {
                // The value is the full RaftItemId string, which CloneTemplate parses back.
                item = new Privobex.Web.Controls.SimpleHtml.Option(vi.ItemName, vi.RaftItemId.ToString());
                yield return item;
            }
        }
    }
}
