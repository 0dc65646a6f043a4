using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// A div with the class action-button-container, empty or around the given content.
    /// </summary>
    public class ActionButtonContainer : Div
    {
        public ActionButtonContainer()
        {
            this.Classes.Add("action-button-container");
        }
        public ActionButtonContainer(params object[] content)
            : base(content)
        {
            this.Classes.Add("action-button-container");
        }
    }
}
