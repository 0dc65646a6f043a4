/*
 * Div that adds the "border-box" CSS class just before writing itself, and otherwise renders
 * exactly like its base.
 */
using System.Web;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public class BorderBox : Div
    {
        public BorderBox()
        {
        }
        public BorderBox(object content)
            : base(content)
        {
        }
        public BorderBox(params object[] content)
            : base(content)
        {
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.Classes.Add("border-box");
   
            base.WriteHtml(writer);
        }
    }
}
