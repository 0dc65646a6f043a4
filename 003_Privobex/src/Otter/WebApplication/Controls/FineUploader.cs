/*
 * Wraps a client-side uploader: an empty div with an id for the upload UI, plus a Knockout
 * container that starts the script entry point FineUploaderControl.Init. The arguments lambda
 * reads the endpoint, part size, upload container id and the button, path and raft control ids
 * from this object only when it is invoked, so the properties can be set after construction.
 */
using Privobex.Otter.WebApplication.Resources;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls;

internal sealed class FineUploader : Div
{
    public FineUploader()
    {
        var ctlUploadContainer = new Div { IsIdRequired = true };

        var ctlKnockoutContainer = new KnockoutContainer(typeof(FineUploader))
        {
            EntryPoint = "FineUploaderControl.Init",
            GetInputArguments = c => new
            {
                this.Endpoint,
                this.PartSize,
                ContainerId = ctlUploadContainer.ID,
                this.UploadButtonId,
                this.PathControlId,
                this.RaftControlId
            }
        };

        this.Controls.Add(ctlKnockoutContainer, ctlUploadContainer);
    }

    public string Endpoint { get; set; }
    public int? PartSize { get; set; }
    public string UploadButtonId { get; set; }
    public string PathControlId { get; set; }
    public string RaftControlId { get; set; }

    protected override IEnumerable<ClientResource> GetClientResources()
    {
        yield return ClientResources.fine_uploader.fine_uploader_js;
        yield return this.GetSideBySideJavascriptResource();
        yield return this.GetSideBySideStyleSheetResource();

        // The dark-mode stylesheet is added only for users with dark mode on, after the regular
        // side-by-side stylesheet.
        if (Otter.Users.UserConfig.DarkMode)
            yield return this.GetSideBySideDarkModeStyleSheetResource();
    }
}
