/*
 * Renders a button with class "button" whose data-bind gains "DP: Post", followed by any extra
 * attributes and the given text as content.
 */
namespace Privobex.Web.Controls
{
    public sealed class DpPostButton : Element
    {
        public DpPostButton(string buttonText) : this(buttonText, new ElementAttribute[0])
        {
        }
        public DpPostButton(string buttonText, params ElementAttribute[] additionalAttribs) : base("button",
            KoBind.DP("Post"),
            SimpleHtml.Attr.Class("button"),
            additionalAttribs,
            buttonText
        )
        {
        }
    }
}
