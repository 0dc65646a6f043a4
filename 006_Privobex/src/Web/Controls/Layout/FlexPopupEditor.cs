using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// Fills a popup with an editor that grows to the space left by the content around it.
    /// </summary>
    public class FlexPopupEditor : Div
    {
        public FlexPopupEditor(params object[] content)
            : base(content)
        {
            this.Classes.Add("flex-popup-editor");
        }
    }
}
