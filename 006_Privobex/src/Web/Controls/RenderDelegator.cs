using System.Web.UI;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Provides a mechanism to write content to the output HTML stream without wrapping content in tags.
    /// </summary>
    [Undisclosed]
    public class RenderDelegator : Control, ISimpleControl
    {
        private RenderHandler renderDelegate = null;

        public RenderDelegator(RenderHandler renderHandler)
        {
            if (renderHandler == null)
                throw new System.ArgumentNullException("renderHandler");

            this.renderDelegate = renderHandler;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Visibility is checked here because WriteHtml calls Render directly and would bypass
            // the framework's own visibility check.
            if (this.Visible)
                this.renderDelegate(writer);
        }

        /// <summary>
        /// Routes through Render, so subclasses that override Render also wrap WriteHtml output.
        /// </summary>
        void ISimpleControl.WriteHtml(HtmlTextWriter writer)
        {
            this.Render(writer);
        }

        public delegate void RenderHandler(HtmlTextWriter writer);
    }
}
