/*
 * Writes StyleText inside a style element, both when rendered as a control and through WriteHtml.
 */
using System.Web.UI;

namespace Privobex.Web.Controls
{
    [Undisclosed]
    public sealed class StyleBlock : Control, ISimpleControl
    {
        public StyleBlock()
        {
        }
        public StyleBlock(string styleText)
        {
            this.StyleText = styleText;
        }

        public string StyleText { get; set; }

        public void WriteHtml(HtmlTextWriter writer)
        {
            writer.WriteLine("<style type=\"text/css\">");
            // Written as given, with no encoding or checking of its content.
            writer.WriteLine(this.StyleText);
            writer.WriteLine("</style>");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            this.WriteHtml(writer);
        }
    }
}
