/*
 * Renders a styled table inside a container div, with a title bar written ahead of the table
 * markup. Each constructor inserts the bar as the first child control and keeps a reference to it,
 * so Write can pull it out and render it separately, above the table.
 */
using System.Web.UI;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Controls.Layout
{
    public class TitledTable : StyledTable
    {
        private TitledTableBar titleBar;

        public TitledTable(TitledTableBar bar)
        {
            this.Controls.AddAt(0, bar);
            titleBar = bar;
        }
        public TitledTable(TitledTableBar bar, object content)
            : base(content)
        {
            this.Controls.AddAt(0, bar);
            titleBar = bar;
        }
        public TitledTable(TitledTableBar bar, params object[] content)
            : base(content)
        {
            this.Controls.AddAt(0, bar);
            titleBar = bar;
        }

        protected override void Write (HtmlTextWriter writer, System.Action<HtmlTextWriter> innerStrategy)
        {
            // The bar is taken out of the child controls so that it is written only once, above
            // the table, and not among the table's children.
            this.Controls.Remove(titleBar);

            writer.WriteLine("<div class=\"titled-table-container\">");

            writer.Indent++;
            // With a page, the bar goes through the normal control render path; without one, its
            // own WriteHtml is used.
            if (this.Page != null)
            {
                titleBar.RenderControl(writer);
            }
            else
            {
                titleBar.WriteHtml(writer);
            }

            base.Write(writer, innerStrategy);

            writer.Indent--;

            writer.WriteLine("</div>");
        }
    }
}
