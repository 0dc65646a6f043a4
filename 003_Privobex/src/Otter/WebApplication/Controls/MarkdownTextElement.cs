/*
 * Renders Markdown source as text inside a div, then converts it on the client. An inline script
 * replaces the div's content with the output of marked.
 */
using System.Collections.Generic;
using System.Web;
using static Privobex.Otter.WebApplication.Resources.ClientResources;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls
{
    public sealed class MarkdownTextElement : SimplePageControl, IMandatoryClientIdPolicyContainer
    {
        public MarkdownTextElement(string content)
        {
            this.MarkdownText = content;
        }

        public string ID { get; set; }
        public bool? IsIdRequired => true;

        public string MarkdownText { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("div");
            writer.WriteAttribute("id", this.ID ?? string.Empty);
            // The Markdown is HTML-encoded here; the browser decodes it back, so textContent
            // returns the original Markdown for the client-side conversion.
            writer.WriteEncodedText(this.MarkdownText);
            writer.WriteEndTag();

            writer.WriteStartTag("script");
            // This script is not wrapped in a document-ready handler, so marked must already be
            // defined when the browser reaches it.
            writer.Write("(function(el) { el.innerHTML = marked(el.textContent); })(document.getElementById(");
            writer.Write(HttpUtility.JavaScriptStringEncode(ID, true));
            writer.Write("));");
            writer.WriteEndTag();
        }
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            return new[]
            {
                Marked.marked_js
            };
        }
    }
}
