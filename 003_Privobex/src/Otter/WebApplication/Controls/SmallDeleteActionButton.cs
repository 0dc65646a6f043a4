/*
 * Text-less action link styled as a small delete icon, with an optional confirmation message.
 */
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Controls
{
    public class SmallDeleteActionButton : ActionHyperLink
    {
        public SmallDeleteActionButton(ActionHandlerDirective actionHandler) : this(actionHandler, null) { }
        /// <summary>
        /// Empty text leaves only the icon classes to show; a null confirmation message is passed
        /// through unchanged.
        /// </summary>
        public SmallDeleteActionButton(ActionHandlerDirective actionHandler, string confirmationMessage) : base(actionHandler, "")
        {
            this.ConfirmationMessage = confirmationMessage;

            this.Classes.Add("icon");
            this.Classes.Add("delete");
        }
    }
}
