/*
 * Writes an element as a pair of HTML comments around its inner content instead of tags; for
 * example, data-bind "if: x" opens with <!-- ko if: x --> and closes with <!-- /ko -->.
 */
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    public sealed class KoElement : Element
    {
        public KoElement(params object[] content)
            : base("ko", content)
        {
        }
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.Write("<!-- " + this.ElementType + " " + this.Attributes["data-bind"] + " -->");
            writer.WriteLine();

            this.WriteInnerHtml(writer);

            writer.WriteLine("<!-- /" + this.ElementType + " -->");
        }
    }
}
