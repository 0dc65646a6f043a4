/*
 * A Div that adds the "left-aligned" CSS class in every constructor, so buttons placed inside it
 * can be styled as a left-aligned group.
 */
using Privobex.Diagnostics;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    public class LeftAlignedButtonContainer : Div
    {
        public LeftAlignedButtonContainer()
        {
            Classes.Add("left-aligned");
        }

        public LeftAlignedButtonContainer(object content) : base(content)
        {
            Classes.Add("left-aligned");
        }

        public LeftAlignedButtonContainer(params object[] content) : base(content)
        {
            Classes.Add("left-aligned");
        }
    }
}
