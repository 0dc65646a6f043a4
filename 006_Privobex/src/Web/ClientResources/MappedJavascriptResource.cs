/*
 * Renders a script tag for a file under ~/resources/mapped/; for example, ResourcePath "app/x.js"
 * is resolved from "~/resources/mapped/app/x.js", while the key stays the unprefixed path.
 */
using System.Web;
using System.Web.UI;

namespace Privobex.Web.ClientResources
{
    public sealed class MappedJavascriptResource : ScriptFileResource
    {
        public MappedJavascriptResource()
        {
        }

        protected override void Render(HtmlTextWriter writer, IClientResourceManager resourceManager)
        {
            writer.Write(@"<script type=""text/javascript"" src=""{0}""></script>", HttpUtility.HtmlAttributeEncode(resourceManager.ResolveResourcePath("~/resources/mapped/" + this.ResourcePath)));
        }
    }
}
