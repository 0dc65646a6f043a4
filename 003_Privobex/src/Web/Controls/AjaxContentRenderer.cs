/*
 * Div that renders in two passes. On a full page render it writes only a loading placeholder and a
 * script that calls AhWeb.PartialRender with its ID. On a partial render it initializes, prepares
 * and writes its real content. A positive RefreshInterval makes the script repeat that partial
 * render on a timer.
 */
using System.Threading.Tasks;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public sealed class AjaxContentRenderer : Element
    {
        public ISimpleControl LoadingContent { get; set; } = new InfoBlock("Loading...") { BlockType = InfoBlockType.Working, Solid = false };

        public AjaxContentRenderer() : base("div") => base.IsIdRequired = true;
        public AjaxContentRenderer(object content) : base("div", content) => base.IsIdRequired = true;
        public AjaxContentRenderer(params object[] content) : base("div", content) => base.IsIdRequired = true;

        public int RefreshInterval
        {
            // The interval lives in a data attribute so the client script can read it. Setting
            // zero or a negative value removes the attribute, and reading it back then gives 0.
            get => AH.ParseInt(base.Attributes["data-ahrefresh-interval"]) ?? 0;
            set => base.Attributes["data-ahrefresh-interval"] = value > 0 ? value.ToString() : null;
        }

        protected override Task InitializeAsync()
        {
            // On a full render the base initialization is skipped, so the child content's work is
            // deferred to the partial-render request.
            if (this.Page.IsPartialRender())
                return base.InitializeAsync();
            else
                return Task.CompletedTask;
        }
        protected override Task BeforeWriteHtmlAsync()
        {
            if (this.Page.IsPartialRender())
                return base.BeforeWriteHtmlAsync();
            else
                return Task.CompletedTask;
        }

        protected override void WriteHtml(Privobex.Web.SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            base.WriteHtml(writer);

            // With no page this counts as a partial render, so the content is written without the
            // loader script.
            if (this.Page?.IsPartialRender() ?? true)
                return;

            writer.Write("<script type=\"text/javascript\">$(function(){");
            
            writer.Write("AhWeb.PartialRender('" + this.ID + "');");

            if (this.RefreshInterval > 0)
            {
                // The attributes are re-read on each tick. If data-ahredirect is present the
                // browser navigates instead of refreshing, and an interval that is missing or not
                // positive stops the loop.
                writer.Write("function refresh() {");
                    writer.Write("var el = document.getElementById('" + this.ID + "');");
                    writer.Write("var redirect = el.getAttribute('data-ahredirect');");
                    writer.Write("var interval = parseInt(el.getAttribute('data-ahrefresh-interval'));");
                    writer.Write("if (redirect) window.location = redirect;");
                    writer.Write("else if (interval > 0) setTimeout(function(){ AhWeb.PartialRender(el); refresh(); }, interval);");
                writer.Write("} ");
                writer.Write("refresh();");
            }
            
            writer.Write("});</script>");
        }
        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            // A missing page is treated as a partial render here too, so the real content is
            // written instead of the placeholder.
            if (this.Page?.IsPartialRender() ?? true)
                base.WriteInnerHtml(writer);
            else
                this.LoadingContent?.WriteHtml(writer);
        }
    }
}
