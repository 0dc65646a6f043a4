/*
 * Builds a modal form for uploading files into a raft, optionally under a subdirectory. The
 * optional Path and RaftId arguments prefill the form. With a valid RaftId, the raft travels in a
 * hidden input and the raft field is hidden. Otherwise a dropdown supplies the raft, and it is
 * shown only when more than one raft exists. The uploader control posts to
 * "/handlers/fine-uploader" and finds the path and raft values through the control IDs it is
 * given, so those IDs must stay fixed.
 */
using System.Linq;
using Privobex.Data;
using Privobex.Otter.Data;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Scripts
{
    [CanonicalUrl("/scripts/upload-scripts")]
    [ModalPage(MinimumWidth = 700, MinimumHeight = 550)]
    [PageTitle("Upload Scripts and Script Assets")]
    [SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
    internal sealed class UploadScriptsPage : OtterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public string Path { get; set; }

        [IdQueryStringArgument(IsOptional = true)]
        public RaftId RaftId { get; set; }

        public static string BuildUrl(string path, RaftId raftId) => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<UploadScriptsPage>(
            SimplePageBase.Arg("Path", path),
            SimplePageBase.Arg("RaftId", raftId)
        );

        protected override void CreateChildControls()
        {
            var rafts = DB.Rafts_GetRafts();

            // An option is preselected when its raft id equals the RaftId argument's Id.
            var ddlRafts = new Select(
                from r in rafts
                select new Option(r.Raft_Name, r.Raft_Id.ToString(), r.Raft_Id == RaftId.Id)
            )
            { ID = "ddlRafts" };
            var txtSourceDirectory = new AhTextInput
            {
                Value = this.Path,
                ID = "txtSubdirectory"
            };

            // When RaftId is not valid, the hidden input is empty and not visible, and the
            // dropdown takes its place as the raft source.
            var hdnRaftId = new AhHiddenInput
            {
                ID = "txtHiddenRaftId",
                Value = this.RaftId.Valid ? this.RaftId.Id.ToString() : string.Empty,
                Visible = this.RaftId.Valid
            };

            var btnUpload = new ButtonLink("#", "Upload")
            {
                Color = ButtonColor.Primary,
                Solid = true,
                IsIdRequired = true,
                ID = "uploadFiles"
            };
            btnUpload.Classes.Add("show-when-busy");

            // RaftControlId points at the hidden input for a valid RaftId and at the dropdown
            // otherwise. This is the same condition that decides which of the two is shown.
            var fineUploader = new FineUploader
            {
                Endpoint = "/handlers/fine-uploader",
                UploadButtonId = btnUpload.ID,
                PathControlId = txtSourceDirectory.ID,
                RaftControlId = this.RaftId.Valid ? hdnRaftId.ID : ddlRafts.ID
            };

            this.MainContent.Add(
                hdnRaftId,
                new SlimFormField("Raft:", ddlRafts) { Visible = !this.RaftId.Valid && (rafts.Count > 1) },
                new SlimFormField("Subdirectory:", txtSourceDirectory) { Style = "margin-bottom: 10px;" },
                fineUploader,
                new ActionButtonContainer(
                    btnUpload,
                    new CloseModalButtonLink { ID = "btn-close-dialog", TriggerRefresh = true }
                )
            );
        }
    }
}
