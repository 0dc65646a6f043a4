/*
 * Renders the job template list for one folder of raft items, with a breadcrumb banner built from
 * the Path query argument, folder and template management buttons, onboarding controls and a table
 * of templates. It loads temporary files and job history first, then hands a row factory to
 * RaftItemsUtil.CreateRaftItemsTable, which calls it once per template item. Each row checks the
 * loaded history and temporary files to show the latest run and a draft marker.
 * CreateExecutionLatest turns one history record into a coloured, linked status block and is
 * internal static so other pages can reuse it.
 */
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates;
using Privobex.Otter.WebApplication.Pages.Rafts;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs;

[PageTitle("Jobs Templates")]
[CanonicalUrl("/jobs")]
internal sealed class ListJobTemplatesPage : OtterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Optional slash-separated folder path inside the raft; null means the top level.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Path { get; set; }
    [IdQueryStringArgument(IsOptional = true)]
    public RaftId RaftId { get; set; }

    public static string BuildUrl() => BuildUrlBase<ListJobTemplatesPage>();
    /// <summary>
    /// Passed as a method group to CreateRaftItemsTable and used for breadcrumb links, so any
    /// folder link keeps the current RaftId.
    /// </summary>
    private static string BuildUrl(string? path, RaftId raftId)
    {
        return BuildUrlBase<ListJobTemplatesPage>(
            Arg(nameof(Path), path),
            Arg(nameof(RaftId), raftId)
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    protected override async Task CreateChildControlsAsync()
    {
        var canManage = WebUserContext.CanPerformTask(OtterSecuredTask.Jobs_Manage);
        var canCreateJobs = WebUserContext.CanPerformTask(OtterSecuredTask.Jobs_Manage);

        var temporaryFiles = DB.TemporaryFiles_GetFiles(null);
        // Keyed by the template name recorded on each history row and looked up below by the
        // item's scoped id string; a repeated name would make ToDictionary throw.
        var jobHistory = DB.Jobs_GetJobHistoryForTemplates().ToDictionary(k => k.TriggeredBy_Template_Name!);

        using var raftItems = new RaftItemSource();
        // A null Path yields no breadcrumb segments; for example "ops/db" becomes ["ops", "db"].
        var path = this.Path?.Split('/') ?? Array.Empty<string>();
        var banner = new OtterBanner(this.Title);

        for (int i = 0; i < path.Length; ++i)
        {
            // Each crumb links to the path up to and including that segment, so "ops/db" gives
            // "ops" → "ops" and "db" → "ops/db".
            banner.Add(path[i], BuildUrl(string.Join('/', path[..(i + 1)]), this.RaftId));
        }

        this.MainContent.Add(
            banner,
            new ContentContainer(
                new TabsAndButtonContainer(
                    new JobTabs(this),
                    new MultiButtonLink(
                        new A(CreateJobTemplatePage.BuildUrl(this.Path, this.RaftId), "Create Job Template").ToModalLink(),
                        new ModalHyperLink(EditRaftFolderPage.BuildUrl(RaftItemType.JobTemplate, this.Path ?? "/", this.RaftId.Valid ? this.RaftId : RaftId.DefaultRaftId), "Edit Folder") { Visible = !string.IsNullOrEmpty(this.Path) },
                        new A(CreateRaftFolderPage.BuildUrl(RaftItemType.JobTemplate, this.Path, this.RaftId), "Create Folder").ToModalLink(),
                        new ModalHyperLink(DeleteRaftFolderPage.BuildUrl(RaftItemType.JobTemplate, this.Path ?? "/", this.RaftId.Valid ? this.RaftId : RaftId.DefaultRaftId), "Delete Folder") { Visible = !string.IsNullOrEmpty(this.Path) }
                    )
                    {
                        // The whole group of create/edit/delete buttons is hidden from users
                        // without the Jobs_Manage task.
                        Visible = canManage
                    }
                ),
                new OnboardingUtil(this).CreateOnboardingControls(),
                new TitledContainer(
                    new TitledContainerHeading("Job Templates"),
                    RaftItemsUtil.CreateRaftItemsTable(
                        "job templates",
                        this.Path,
                        this.RaftId,
                        await raftItems.GetAllItemsAsync(RaftItemType.JobTemplate),
                        new StyledTableHeaderRow("Name", "Last Run", "Last Modified", ""),
                        BuildUrl,
                        (raftItem, basePath, tblRaftItems) =>
                        {
                            // Strips the folder prefix so only the item's own name shows; if
                            // basePath is "ops/" and the item is "ops/backup", the cell shows
                            // "backup".
                            var name = raftItem.ItemName.Substring(basePath.Length);
                            var jobTemplateLoadResults = JobTemplate.LoadFromRaftItem(raftItem);

                            // A template that fails to load still gets a row, showing the load
                            // error as a tooltip, an empty Last Run cell and, for managers, a
                            // delete button.
                            if (!jobTemplateLoadResults.Valid)
                            {
                                return new StyledTableRow(
                                    InfoBlock.Error(new Span(name) { Attributes = { { "title", "Error: " + jobTemplateLoadResults.Error } } }),
                                    "",
                                    new ActionButtonContainer(
                                        new SmallDeleteButton { Href = DeleteJobTemplatePage.BuildUrl(jobTemplateLoadResults.JobTemplateId), Visible = canManage }
                                    )
                                );
                            }

                            // A template counts as a draft when a temporary file exists at its
                            // editor working-file path.
                            bool isDraft = temporaryFiles.Any(f => JobTemplateEditorPage.GetWorkingFilePath(raftItem.RaftItemId) == f.File_Name);

                            var jobConfiguration = jobTemplateLoadResults.JobTemplate.JobConfiguration;
                            // The name becomes a link to create a job only when the user may
                            // create jobs and the template's usage flags include JobScheduling;
                            // otherwise it is plain text.
                            bool templateUsableForJobs = canCreateJobs && jobTemplateLoadResults.JobTemplate.TemplateUsage.HasFlag(JobTemplateUsage.JobScheduling);

                            Element executionLatest = new I("not used");
                            // Templates with no history entry keep the "not used" placeholder.
                            if (jobHistory.TryGetValue(raftItem.RaftItemId.ToScopedString(), out var executionJob))
                            {
                                executionLatest = CreateExecutionLatest(executionJob);
                            }

                            return new StyledTableRow(
                                new StyledTableCell(
                                    new Span("🖉 ") { Visible = isDraft, Title = "Draft in Progress" },
                                    new ModalHyperLink(CreateJobFromTemplatePage.BuildUrl(raftItem.RaftItemId), name) { Visible = templateUsableForJobs },
                                    new Span(name) { Visible = !templateUsableForJobs },
                                    new Div(jobTemplateLoadResults.JobTemplate?.Description ?? "") { Class = "description" }
                                ),
                                executionLatest,
                                raftItem.SupportsVersioning
                                    ? new A(ListRaftItemVersionsPage.BuildUrl(raftItem.RaftItemId, ListRaftItemVersionsViewSource.Scripting), WUtil.FormatFriendlyUserActionTime(raftItem.ModifiedByUser, raftItem.LastWriteTime.UtcDateTime))
                                    : WUtil.FormatFriendlyUserActionTime(raftItem.ModifiedByUser, raftItem.LastWriteTime.UtcDateTime),
                                new ActionButtonContainer(
                                    new A(JobTemplateOverviewPage.BuildUrl(raftItem.RaftItemId), "edit")
                                )
                            );
                        }
                    )
                )
            )
        );
    }

    internal static Div CreateExecutionLatest(Jobs_Extended e)
    {
        InfoBlockType blockType;
        // The checks run in order: a missing execution gives Unknown, and run state "X" gives
        // Cancelled before the status codes are looked at. For example, run state "X" with status
        // "S" shows Cancelled, not Success.
        if (e.Latest_Execution_Id == null)
        {
            blockType = InfoBlockType.Unknown;
        }
        else if (e.Latest_ExecutionRunState_Code == "X")
        {
            blockType = InfoBlockType.Cancelled;
        }
        else if (e.Latest_ExecutionStatus_Code == "S")
        {
            blockType = InfoBlockType.Success;
        }
        else if (e.Latest_ExecutionStatus_Code == "E")
        {
            blockType = InfoBlockType.Error;
        }
        else if (e.Latest_ExecutionStatus_Code == "W")
        {
            blockType = InfoBlockType.Warning;
        }
        else
        {
            // Any other status code, including one not yet set, gets the neutral Transparent
            // style.
            blockType = InfoBlockType.Transparent;
        }

        // The link goes to the job list when there is no execution, to the details page when the
        // run state is "C", and to the in-progress page for any other run state. The text falls
        // back to "not yet run" when the formatter returns null.
        var blockContent = new A
        {
            Href = e.Latest_Execution_Id != null
                ? e.Latest_ExecutionRunState_Code == "C"
                    ? ExecutionDetailsPage.BuildUrl(e.Latest_Execution_Id.GetValueOrDefault(), true)
                    : ExecutionInProgressPage.BuildUrl(e.Latest_Execution_Id.GetValueOrDefault())
                : ListJobsPage.BuildUrl(),
            InnerText = WUtil.FormatUtcDateTime(e.Latest_Execution_Start_Date) ?? "not yet run"
        };

        return new Div(
            new InfoBlock(blockContent)
            {
                BlockType = blockType,
                Solid = false
            }
        );
    }
}
