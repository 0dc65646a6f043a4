using Microsoft.AspNetCore.Http;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A file input; after a post, UploadedFile is the file sent under its key.
    /// </summary>
    public class AhFileUpload : Element, ISimplePostControl
    {
        public AhFileUpload()
            : base("input")
        {
        }

        public IFormFile UploadedFile
        {
            get
            {
                // With no current context, or a request that is not a form post, this is null;
                // reading Form on other content types throws.
                var request = AhHttpContext.Current?.NativeContext.Request;
                var key = ((ISimplePostControl)this).Key;
                // GetFile returns the first file posted under the key, or null when there is none.
                return request?.HasFormContentType == true && key != null ? request.Form.Files.GetFile(key) : null;
            }
        }
        public string FileName => this.UploadedFile?.FileName;

        string ISimplePostControl.Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.Attributes["type"] = "file";
            base.WriteHtml(writer);
        }
    }
}
