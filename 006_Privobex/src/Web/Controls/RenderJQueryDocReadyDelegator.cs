using System.Web.UI;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Provides a mechanism to write content to the output HTML stream.
    /// </summary>
    public class RenderJQueryDocReadyDelegator : RenderDelegator
    {
        public RenderJQueryDocReadyDelegator(RenderHandler renderHandler) : base(renderHandler) { }

        protected override void Render(HtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            writer.Write("<script type=\"text/javascript\">");
            // The handler's output runs inside a jQuery ready callback, so it may rely on the DOM
            // being loaded.
            writer.Write("$(function(){");
            base.Render(writer);
            writer.Write("});");
            writer.Write("</script>");
        }
    }
}
