/*
 * Modal form that adds an empty PowerShell or shell script to a raft and commits it under the
 * current user. Callers build its URL with BuildUrl, optionally preselecting an extension and
 * naming an environment. All raft work runs in the Save callback, and any exception there is
 * caught and its message shown in an error box instead of closing the modal.
 */
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Assets
{
    [ModalPage]
    [CanonicalUrl("/assets/create-script")]
    [PageTitle("Create Script")]
    [SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
    internal sealed class CreateScriptPage : OtterSimplePageBase
    {
        [QueryStringArgument]
        public int RaftId { get; set; }
        /// <summary>
        /// Compared against ".ps1" and ".sh" to preselect the dropdown; any other value leaves
        /// neither option flagged as selected.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string ScriptType { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string RaftEnvironment { get; set; }

        public static string BuildUrl(int raftId, string scriptType = null, string raftEnvironment = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateScriptPage>(
                Arg("RaftId", raftId),
                Arg("ScriptType", scriptType),
                Arg("RaftEnvironment", raftEnvironment)
            );
        }

        protected override void CreateChildControls()
        {
            // Option values are the extensions themselves, so SelectedValue is appended straight
            // onto the name.
            var ddlType = new Select(
                new Option("PowerShell", ".ps1", this.ScriptType == ".ps1"),
                new Option("Shell (bash)", ".sh", this.ScriptType == ".sh")
            );

            var txtName = new ValidatingTextBox { Required = true };
            var txtPath = new ValidatingTextBox();
            var ctlError = new InfoBox(new P("There was an error creating the script asset: ")) { BoxType = InfoBoxType.Error, Visible = false };

            var createButton = new PostBackButtonLink
            {
                InnerText = "Save",
                ClickAsync = async () =>
                {
                    try
                    {
                        using (var raft = this.Factory.CreateRaft(this.RaftId, default(OpenRaftOptions)))
                        {
                            // The type test is false for a null raft, so running this before the
                            // null check cannot fail; an empty environment skips SetEnvironment.
                            if (raft is PipelineRaftRepository && !string.IsNullOrEmpty(this.RaftEnvironment))
                                ((PipelineRaftRepository)raft).SetEnvironment(this.RaftEnvironment);

                            if (raft == null)
                                throw new System.InvalidOperationException($"The specified raft (ID={this.RaftId}) was not found.");

                            if (raft.IsReadOnly)
                                throw new System.InvalidOperationException("The raft " + raft.RaftName + " is read only.");

                            // The extension is appended only when missing, compared
                            // case-sensitively: "deploy" becomes "deploy.ps1", "deploy.ps1" stays,
                            // but "deploy.PS1" becomes "deploy.PS1.ps1".
                            var fileName = txtName.Text.EndsWith(ddlType.SelectedValue) ? txtName.Text : txtName.Text + ddlType.SelectedValue;
                            // Opened with FileMode.CreateNew and disposed without a write, so the
                            // script starts empty; its path joins the Path box text with the file
                            // name.
                            using (var stream = await raft.OpenRaftItemAsync(RaftItemType.Script, RaftPathUtil.MakeCanonical(txtPath.Text, fileName), System.IO.FileMode.CreateNew, System.IO.FileAccess.Write))
                            {
                            }

                            await raft.CommitAsync(WebUserContext.UserInfo);

                            // Reached only after the commit returns; a failure anywhere above
                            // skips it and leaves the form open.
                            this.CloseModalWindow();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Every failure adds one more paragraph beneath the fixed lead-in text.
                        ctlError.Controls.Add(new P(ex.Message));
                        ctlError.Visible = true;
                    }
                }
            };

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Script type:", ddlType),
                new SlimFormField("Name:", txtName),
                new SlimFormField("Path:", txtPath),
                new ActionButtonContainer(
                    createButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
