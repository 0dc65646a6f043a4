/*
 * Writes an element holding loading content plus a script that fetches its real content with
 * jQuery load from a URL created for the given request delegate. The URL is made once in the
 * constructor, and any query string arguments are added when the HTML is written. A positive
 * RefreshInterval schedules the next fetch after each load completes.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

#nullable enable

namespace Privobex.Web.Controls
{
    public class AjaxDelegateRenderer : ISimpleControl, IMandatoryClientIdPolicyContainer
    {
        /// <summary>
        /// The ID is assigned through the mandatory client ID policy and is used for both the
        /// element and the script selectors.
        /// </summary>
        string IMandatoryClientIdPolicyContainer.ID { get; set; } = null!;
        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        public string ElementName { get; set; } = "div";

        private string ajaxUrl;

        public AjaxDelegateRenderer(Action<AhHttpContext> processRequestDelegate) => this.ajaxUrl = Ajax.GetUrl(processRequestDelegate);
        public AjaxDelegateRenderer(Func<AhHttpContext, Task> processRequestAsyncDelegate) => this.ajaxUrl = Ajax.GetUrl(processRequestAsyncDelegate);

        public int RefreshInterval { get; set; }

        public bool ShowLoadingContentOnRefresh { get; set; } = true;

        public ISimpleControl LoadingContent { get; set; } = new InfoBlock("Loading...") { BlockType = InfoBlockType.Working, Solid = false };

        public virtual NameValueCollection QueryStringArguments { get; } = new NameValueCollection();

        void ISimpleControl.WriteHtml(SlimHtmlTextWriter writer)
        {
            var queryString = new System.Text.StringBuilder();
            if (this.QueryStringArguments?.Count > 0)
            {
                // The first key is prefixed with '?' and later ones with '&'. Keys and values are
                // URL-encoded, so {a=1, b="x y"} gives "?a=1&b=x+y".
                char qm = '?';
                foreach (var k in this.QueryStringArguments.AllKeys)
                {
                    queryString.Append($"{qm}{HttpUtility.UrlEncode(k)}={HttpUtility.UrlEncode(this.QueryStringArguments[k])}");
                    qm = '&';
                }
            }

            var id = ((IMandatoryClientIdPolicyContainer)this).ID;

            writer.Write($"<{this.ElementName} id=\"{id}\">");
            this.LoadingContent?.WriteHtml(writer);
            writer.Write("</" + this.ElementName + ">");

            writer.Write("<script type=\"text/javascript\">$(function(){");
            // The initial loading markup is captured before the first load so it can be put back
            // before each refresh.
            writer.Write("var h = $('#{0}').html();", id);
            writer.Write("var fn = function(){");
            // The interval is passed to setTimeout in milliseconds. The timer restarts only from
            // the load callback, so fetches never overlap.
            writer.Write(
                "$('#{0}')" + (this.ShowLoadingContentOnRefresh ? ".html(h)" : "") + ".load('{1}', [], {2});",
                id,
                this.ajaxUrl + queryString,
                this.RefreshInterval > 0 ? "function(){ setTimeout(fn," + this.RefreshInterval.ToString() + ");}" : "null"
            );
            writer.Write("}; fn();");
            writer.Write("});</script>");
        }
    }
}
