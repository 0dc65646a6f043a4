using System.Web.UI;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Provides a mechanism to write content to the output HTML stream within a pair of script tags.
    /// </summary>
    public class RenderClientScriptDelegator : RenderDelegator
    {
        public RenderClientScriptDelegator(RenderHandler renderHandler) : base(renderHandler) { }

        protected override void Render(HtmlTextWriter writer)
        {
            // Checked before the tags are written so a hidden control emits no empty script block.
            if (!this.Visible)
                return;

            writer.Write("<script type=\"text/javascript\">");
            base.Render(writer);
            writer.Write("</script>");
        }
    }
}
