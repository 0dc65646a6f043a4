/*
 * A client resource that writes its script text inline inside a script tag, instead of referencing
 * a file.
 */
using System.Reflection;
using Privobex.Web.ClientResources;

namespace Privobex.Otter.WebApplication.Controls
{
	public class InlineJavascriptResource : ClientResource
	{
		public InlineJavascriptResource(Assembly embeddedIn, string relativePath, string scriptText, params ClientResource[] dependencies)
			: base(embeddedIn, relativePath, dependencies)
		{
			this.ScriptText = scriptText;
		}

		public string ScriptText { get; }

		protected override void WriteHtml(Privobex.Web.SlimHtmlTextWriter writer, ClientResourceManager resourceManager)
		{
			writer.Write("<script type=\"text/javascript\">");
			// ScriptText is written unencoded, so it must not contain a closing script tag.
			writer.Write(this.ScriptText);
			writer.Write("</script>");
		}
	}
}
