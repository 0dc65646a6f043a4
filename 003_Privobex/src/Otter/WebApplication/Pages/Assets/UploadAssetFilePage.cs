/*
 * Uploads one file into a raft as a File item from a modal form, then commits the change under the
 * current user. The raft is opened by ID when Upload is clicked. For a pipeline raft, the optional
 * RaftEnvironment selects the environment to work in. Any failure, including a missing or
 * read-only raft, is shown as a message in the error box and leaves the modal open; success closes
 * it.
 */
using Privobex.Otter.Web.Security;
using System;
using System.IO;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Elements = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Pages.Assets
{
    [CanonicalUrl("/assets/upload-file")]
    [ModalPage]
    [PageTitle("Upload Asset File")]
    [SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
    internal sealed class UploadAssetFilePage : OtterSimplePageBase
    {
        [QueryStringArgument]
        public int RaftId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string RaftEnvironment { get; set; }

        public static string BuildUrl(int raftId, string raftEnvironment = null) => HttpArgumentProvider.BuildUrl<UploadAssetFilePage>(Arg(nameof(RaftId), raftId), Arg(nameof(RaftEnvironment), raftEnvironment));

        protected override void CreateChildControls()
        {
            var ctlUpload = new SimpleFileUpload();
            // Hidden until an upload fails; the exception message is then appended beneath the
            // heading.
            var ctlError = new InfoBox(new Elements.P("There was an error uploading the asset: ")) { BoxType = InfoBoxType.Error, Visible = false };
            var btnSubmit = new PostBackButtonLink
            {
                InnerText = "Upload",
                ClickAsync = async () =>
                {
                    try
                    {
                        using (var raft = Factory.CreateRaft(this.RaftId, OpenRaftOptions.None))
                        {
                            // The environment is set only when one was passed; otherwise the
                            // pipeline raft is used as created.
                            if (raft is PipelineRaftRepository && !string.IsNullOrEmpty(this.RaftEnvironment))
                                ((PipelineRaftRepository)raft).SetEnvironment(this.RaftEnvironment);

                            if (raft == null)
                                throw new InvalidOperationException($"The specified raft (ID={this.RaftId}) was not found.");
                            else if (raft.IsReadOnly)
                                throw new InvalidOperationException("The raft " + raft.RaftName + " is read only.");

                            // Only the file-name part of the uploaded name becomes the item name,
                            // so any path the client sent is dropped.
                            using (var item = await raft.OpenRaftItemAsync(RaftItemType.File, Privobex.IO.PathEx.GetFileName(ctlUpload.FileName), FileMode.Create, FileAccess.Write))
                                await ctlUpload.UploadedFile.CopyToAsync(item);

                            // The commit follows the write and is skipped if opening or copying
                            // the item throws.
                            await raft.CommitAsync(WebUserContext.UserInfo);
                        }

                        this.CloseModalWindow();
                    }
                    catch (Exception ex)
                    {
                        ctlError.Controls.Add(new Elements.P(ex.Message));
                        ctlError.Visible = true;
                    }
                }
            };

            this.MainContent.Add(
                ctlError,
                new SlimFormField("File:", ctlUpload),
                new ActionButtonContainer(
                    btnSubmit,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
