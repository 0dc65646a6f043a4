/*
 * Inlines a Knockout HTML template into the page as a script block of type text/html, keyed by Id
 * and with no dependencies. Render writes the opening tag with the encoded Id, copies the template
 * text from GetTemplateStream, then closes the tag. The template body itself is written without
 * encoding.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;

namespace Privobex.Web.ClientResources
{
    public sealed class KnockoutTemplateResource : ClientResource, IClientResource
    {
        public KnockoutTemplateResource()
        {
        }
        public KnockoutTemplateResource(Assembly embeddedIn, string relativePath)
            : base(embeddedIn, relativePath)
        {
        }

        public string Id { get; set; }

        public string FileName { get; set; }
        public string ResourceName { get; set; }
        public Assembly ResourceAssembly { get; set; }

        string IClientResource.GetKey(IClientResourceManager resourceManager)
        {
            return this.Id;
        }
        IEnumerable<IClientResource> IClientResource.GetDependencies(IClientResourceManager resourceManager)
        {
            return Enumerable.Empty<IClientResource>();
        }
        void IClientResource.Render(HtmlTextWriter writer, IClientResourceManager resourceManager)
        {
            writer.Write(@"<script id=""{0}"" type=""text/html"">", HttpUtility.HtmlAttributeEncode(this.Id));
            // Both the reader and the stream are disposed when the copy ends or throws.
            using (var stream = this.GetTemplateStream())
            using (var reader = new StreamReader(stream))
            {
                // Copies in 4096-character chunks until Read returns 0, so a large template is
                // never loaded whole.
                var buffer = new char[4096];
                int charactersRead = reader.Read(buffer, 0, buffer.Length);
                while (charactersRead > 0)
                {
                    writer.Write(buffer, 0, charactersRead);
                    charactersRead = reader.Read(buffer, 0, buffer.Length);
                }
            }
            writer.Write("</script>");
        }

        private Stream GetTemplateStream()
        {
            // A file name wins over an embedded resource, and with neither, Stream.Null gives an
            // empty script block. If the assembly lacks the named resource,
            // GetManifestResourceStream returns null and the StreamReader constructor throws.
            if (!string.IsNullOrEmpty(this.FileName))
                return new FileStream(this.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            else if (!string.IsNullOrEmpty(this.ResourceName) && this.ResourceAssembly != null)
                return this.ResourceAssembly.GetManifestResourceStream(this.ResourceName);
            else
                return Stream.Null;
        }
    }
}
