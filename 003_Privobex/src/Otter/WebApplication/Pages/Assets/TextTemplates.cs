/*
 * Three pages work with text-template items stored in a raft: a modal form that creates an empty
 * template, a popup editor that loads and saves one template's text, and a listing page with links
 * to edit, version history and delete. Each page opens its own raft through this.Factory and
 * disposes it before the page finishes. Changes are written through OpenRaftItemAsync and then
 * kept with CommitAsync under the current user. An optional environment string travels in the
 * query string from the listing page to the other two, and is applied only when the raft is a
 * PipelineRaftRepository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.WebApplication;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Tabs;
using Privobex.Otter.WebApplication.Pages;
using Privobex.Otter.WebApplication.Pages.Administration.Rafts;
using Privobex.Otter.WebApplication.Pages.Plans;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Assets
{
    /// <summary>
    /// Modal form that creates an empty text template named by the user, optionally under a path,
    /// in the raft given by RaftId.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/assets/create-text-template")]
    [PageTitle("Create Text Template")]
    [SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
    internal sealed class CreateTextTemplatePage : OtterSimplePageBase
    {
        [QueryStringArgument]
        public int RaftId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string RaftEnvironment { get; set; }

        /// <summary>
        /// raftEnvironment may be null; the create handler applies it only when it is non-empty.
        /// </summary>
        public static string BuildUrl(int raftId, string raftEnvironment = null) => HttpArgumentProvider.BuildUrl<CreateTextTemplatePage>(Arg(nameof(RaftId), raftId), Arg(nameof(RaftEnvironment), raftEnvironment));

        protected override void CreateChildControls()
        {
            var txtName = new ValidatingTextBox { Required = true };
            var txtPath = new ValidatingTextBox();
            // Hidden until the save handler fails; each failure appends the exception message as
            // another paragraph under the fixed prefix.
            var ctlError = new InfoBox(new P("There was an error creating the text template: ")) { BoxType = InfoBoxType.Error, Visible = false };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save and Edit",
                ClickAsync = async () =>
                {
                    // Every failure is shown in ctlError instead of propagating, including a
                    // missing or read-only raft, so the modal stays open on error.
                    try
                    {
                        using (var raft = this.Factory.CreateRaft(this.RaftId, OpenRaftOptions.None))
                        {
                            // The environment is set before the null check; a null raft simply
                            // fails the type pattern, so this line cannot dereference null.
                            if (raft is PipelineRaftRepository pipelineRaft && !string.IsNullOrEmpty(this.RaftEnvironment))
                                pipelineRaft.SetEnvironment(this.RaftEnvironment);

                            if (raft == null)
                                throw new InvalidOperationException($"The specified raft (ID={this.RaftId}) was not found.");
                            else if (raft.IsReadOnly)
                                throw new InvalidOperationException("The raft " + raft.RaftName + " is read only.");

                            string assetName = txtName.Text;
                            // Opening the item with FileMode.CreateNew and disposing it at once,
                            // with nothing written, is how an empty template is created; txtPath
                            // and txtName are combined by RaftPathUtil.MakeCanonical into the item
                            // name.
                            using (await raft.OpenRaftItemAsync(RaftItemType.TextTemplate, RaftPathUtil.MakeCanonical(txtPath.Text, assetName), FileMode.CreateNew, FileAccess.Write)) {}
                            // The commit runs only after the item stream is disposed, and the
                            // modal closes only after the commit succeeds.
                            await raft.CommitAsync(WebUserContext.UserInfo);
                            this.CloseModalWindow();
                        }
                    }
                    catch (Exception ex)
                    {
                        ctlError.Controls.Add(new P(ex.Message));
                        ctlError.Visible = true;
                    }
                }
            };

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Name:", txtName),
                new SlimFormField("Path:", txtPath),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }

    /// <summary>
    /// Popup editor for one text template; it shows the text read-only and hides the save button
    /// when the raft reports itself read-only.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/assets/edit-text-template")]
    [SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
    internal sealed class EditTextTemplatePage : OtterSimplePageBase
    {
        [QueryStringArgument]
        public int RaftId { get; set; }

        [QueryStringArgument]
        public string TemplateName { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string Version { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string Environment { get; set; }

        public static string BuildUrl(int raftId, string templateName, string version = null, string environment = null) =>
            HttpArgumentProvider.BuildUrl<EditTextTemplatePage>(Arg(nameof(RaftId), raftId), Arg(nameof(TemplateName), templateName), Arg(nameof(Version), version), Arg(nameof(Environment), environment));

        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

        /// <summary>
        /// The template is read through a cached, read-only raft, and a separate writable raft is
        /// opened only when Save is clicked.
        /// </summary>
        protected override async Task CreateChildControlsAsync()
        {
            this.Title = "Edit " + this.TemplateName + " Text Template";
            bool isReadOnly;

            SimpleCodeEditor txtTemplate;
            using (var raft = this.Factory.CreateRaft(this.RaftId, OpenRaftOptions.ReadOnly | OpenRaftOptions.OptimizeLoadTime | OpenRaftOptions.Cached))
            {
                if (raft == null)
                    throw new InvalidOperationException("Raft not found.");

                // This flag, captured while loading, sets both the editor's ReadOnly state and
                // whether the save button is visible.
                isReadOnly = raft.IsReadOnly;

                // Unlike the create page, Environment is applied here even when it is null or
                // empty.
                if (raft is PipelineRaftRepository pipelineRaft)
                    pipelineRaft.SetEnvironment(this.Environment);

                // Version is optional; when given, it is passed to OpenRaftItemAsync so that a
                // specific version of the template is opened.
                using (var stream = await raft.OpenRaftItemAsync(RaftItemType.TextTemplate, this.TemplateName, FileMode.Open, FileAccess.Read, this.Version))
                {
                    // A null stream is treated as "not found": the page shows only an error and a
                    // close button, and no editor or save button is built.
                    if (stream == null)
                    {
                        this.MainContent.Add(
                            InfoBox.Error("Text template " + this.TemplateName + " was not found in raft " + raft.RaftName + "."),
                            new ActionButtonContainer(new CloseModalButtonLink())
                        );

                        return;
                    }

                    // The text is decoded with PrivobexLib.UTF8Encoding, the same encoding the
                    // save handler writes with.
                    txtTemplate = new SimpleCodeEditor
                    {
                        ReadOnly = isReadOnly,
                        Text = new StreamReader(stream, PrivobexLib.UTF8Encoding).ReadToEnd()
                    };
                }
            }

            var saveButton = new PostBackButtonLink
            {
                InnerText = "Save Template",
                ClickAsync = async () =>
                {
                    // The raft used for loading was disposed when the page was built, so a new
                    // raft is opened with OpenRaftOptions.None to write.
                    using (var raft = this.Factory.CreateRaft(this.RaftId, OpenRaftOptions.None))
                    {
                        if (raft == null)
                            throw new InvalidOperationException("Raft not found.");

                        if (raft is PipelineRaftRepository pipelineRaft)
                            pipelineRaft.SetEnvironment(this.Environment);

                        // FileMode.Create opens the existing item for replacement, and the writer
                        // is disposed when the write ends, before CommitAsync runs.
                        using (var stream = await raft.OpenRaftItemAsync(RaftItemType.TextTemplate, this.TemplateName, FileMode.Create, FileAccess.Write))
                        using (var writer = new StreamWriter(stream, PrivobexLib.UTF8Encoding))
                            await writer.WriteAsync(txtTemplate.Text);

                        await raft.CommitAsync(WebUserContext.UserInfo);
                    }

                    this.CloseModalWindow();
                },
                Visible = !isReadOnly
            };

            this.MainContent.Add(
                new FlexPopupEditor(
                    txtTemplate,
                    new FlexActionButtonContainer(
                        saveButton,
                        new CloseModalButtonLink()
                    )
                )
            );
        }
    }

    /// <summary>
    /// Lists the text templates of the selected raft in a four-column table; create and delete
    /// controls appear only for users who may manage assets on a raft that is not read-only.
    /// </summary>
    [PageTitle("Template Assets")]
    [CanonicalUrl("/assets/text-templates")]
    internal sealed class TextTemplatesOverviewPage : RaftContentsPageBase<TextTemplatesOverviewPage>
    {
        /// <summary>
        /// Limits the base page's raft listing to text-template items.
        /// </summary>
        protected override RaftItemType? ItemType => RaftItemType.TextTemplate;

        /// <summary>
        /// Ajax endpoint behind each row's delete button; it requires Assets_Manage and deletes the
        /// named text template in the given environment.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
        private static Task DeletePlan(int raftId, string templateName, string environmentName) => DeleteItemAsync(raftId, RaftItemType.TextTemplate, templateName, environmentName);

        protected override Banner CreateBanner() => new Banner("Assets");

        protected override IEnumerable<Element> CreateBodyContent(int raftId, IList<RaftItem> items)
        {
            // Users without Assets_View get only a warning, with no table and no create button.
            if (!WebUserContext.CanPerformTask(OtterSecuredTask.Assets_View))
            {
                return new Element[]
                {
                    InfoBox.Warning($"The current user ({WebUserContext.UserInfo.DisplayName}) does not have permission to view assets.")
                };
            }

            // Computed once and used for both the per-row delete buttons and the create button
            // below.
            var canManage = !this.RaftInfo.ReadOnly && WebUserContext.CanPerformTask(OtterSecuredTask.Assets_Manage);

            return new Element[]
            {
                new StyledTable(
                    new StyledTableHeaderRow("Name", "Version", "Last Modified", ""),
                    GetTableRows(items, 4, (p, name) => new StyledTableRow(
                        new PopupHyperlink { Href = EditTextTemplatePage.BuildUrl(raftId, p.ItemName, environment: this.RaftEnvironment), InnerText = p.ItemName },
                        new A(RaftItemVersionsPage.BuildUrl(raftId, p.ItemType, p.ItemName, null), AH.CoalesceString(p.ItemVersion, "N/A")) { Attributes = { { "title", "Click to view version history..." } } },
                        FormatRaftItemDate(p.LastWriteTime.UtcDateTime),
                        new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync(DeletePlan, raftId, p.ItemName, this.RaftEnvironment), "Are you sure you want to delete this template?\n\n This cannot be undone.") { RefreshOnClose = true }) { Visible = canManage }
                    )),
                    new StyledTableRow(new StyledTableCell("There are no text templates.") { ColumnSpan = 4 }) { Visible = items.Count == 0 }
                ),
                new ActionButtonContainer(
                    new OpenModalButtonLink(
                        CreateTextTemplatePage.BuildUrl(raftId, this.RaftEnvironment),
                        "Create Text Template"
                    )
                    {
                        RefreshOnClose = true
                    }
                )
                {
                    Visible = canManage
                }
            };
        }

        /// <summary>
        /// Marks the text-templates tab as selected in the asset tabs for this raft.
        /// </summary>
        protected override ISimpleControl CreateUnderlinedTabs() => new AssetTabs(this.RaftId, AssetTabs.SelectedTab.TextTemplates);
    }
}
