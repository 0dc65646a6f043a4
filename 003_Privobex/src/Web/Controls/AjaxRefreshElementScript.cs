/*
 * Emits a script that partially re-renders one element on a timer. The delay is kept in the
 * element's data-ahrefresh-interval attribute, which both the C# property and the client script
 * read.
 */
#nullable enable

namespace Privobex.Web.Controls
{
    public sealed class AjaxRefreshElementScript : SimplePageControl
    {
        private readonly Element controlToRefresh;

        public AjaxRefreshElementScript(Element controlToRefresh)
        {
            this.controlToRefresh = controlToRefresh;
            // The emitted script finds the element by its ID, so an ID must be rendered.
            this.controlToRefresh.IsIdRequired = true;

            this.RefreshInterval = 5000;
        }

        public int RefreshInterval
        {
            // Falls back to 5000 milliseconds when the attribute is missing or not an integer.
            get => AH.ParseInt(this.controlToRefresh.Attributes["data-ahrefresh-interval"]) ?? 5000;
            set => this.controlToRefresh.Attributes["data-ahrefresh-interval"] = value.ToString();
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("script");
            writer.WriteAttribute("type", "text/JavaScript");

            writer.Write("$(function () {");

            writer.Write("function refresh() {");

            writer.Write("var el = document.getElementById('" + this.controlToRefresh.ID + "');");
            writer.Write("var interval = parseInt(el.getAttribute('data-ahrefresh-interval')) || 5000;");
            // The timer is re-armed after each render and re-reads the attribute every cycle; a
            // value of "0" parses to 0, which is falsy, so it becomes 5000.
            writer.Write("setTimeout(function(){ AhWeb.PartialRender(el); refresh(); }, interval);");

            writer.Write("} ");

            writer.Write("refresh();");
            writer.Write("});");

            writer.WriteEndTag();
        }
    }
}
