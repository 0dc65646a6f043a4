/*
 * Modal page that accepts an extension package file upload. On Upload, it writes the file into the
 * configured extensions folder, replacing any file with the same name. It then restarts the
 * service nodes and this process so the file is picked up, and finally closes the modal.
 */
using System.IO;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Extensions;

[ModalPage]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[CanonicalUrl("/administration/security/extensions/upload")]
[PageTitle("Upload Custom Extension")]
internal sealed class UploadExtensionPage : OtterSimplePage
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<UploadExtensionPage>();
    }

    protected override void CreateChildControls()
    {
        var ctlUpload = new AhFileUpload();

        var btnUploadFile = new PostBackButtonLink
        {
            InnerText = "Upload",
            ClickAsync = async () =>
            {
                // Only the file-name part of the client-supplied name is kept, so the file lands
                // directly in the extensions folder.
                string destPath = PathEx.Combine(OtterConfig.Extensions.ExtensionsPath, PathEx.GetFileName(ctlUpload.FileName));

                // A file with the same name is deleted first; FileMode.Create then creates the
                // file anew.
                if (FileEx.Exists(destPath))
                    FileEx.Delete(destPath);

                using (FileStream destination = new(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    await ctlUpload.UploadedFile.CopyToAsync(destination).ConfigureAwait(false);

                // The restart runs only after the using block has disposed the stream, so the file
                // is fully written and closed first.
                OtterServiceMessenger.RestartNodes();
                RestartMan.RestartProcess();

                this.CloseModalWindow(true);
            }
        };

        this.MainContent.AhAdd(
            new SlimFormField("Extension file:", ctlUpload),
            new ActionButtonContainer(
                btnUploadFile,
                new CloseModalButtonLink()
            )
        );
    }
}
