using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// The buttons at the foot of a FlexPopupEditor.
    /// </summary>
    public class FlexActionButtonContainer : Div
    {
        public FlexActionButtonContainer(params object[] content)
            : base(content)
        {
            this.Classes.Add("flex-action-button-container");
        }
    }
}
