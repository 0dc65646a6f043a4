/*
 * Header row whose cells are AhTableHeaderCell; the content constructors wrap plain content in
 * header cells rather than data cells.
 */
using System.Collections.Generic;
using Privobex.Web.Controls.ToPrivobexLib;

namespace Privobex.Web.Controls
{
    public class AhTableHeaderRow : AhTableRow
    {
        public AhTableHeaderRow()
        {
            
        }
        public AhTableHeaderRow(object content) : base(ExpandToCells(content, c => new AhTableHeaderCell(c)))
        {
            
        }

        public AhTableHeaderRow(params object[] content) : base(ExpandToCells(content, c => new AhTableHeaderCell(c)))
        {
            
        }
        public new IList<AhTableHeaderCell> Cells => AhControls.UnwrapCollection<AhTableHeaderCell>(this.Controls);
        protected override System.Web.UI.ControlCollection CreateControlCollection() => AhControls.WrapCollection<AhTableHeaderCell>(new SimpleControlCollection<AhTableHeaderCell>(this, false));

        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            // When the parent table allows selecting, a leading header cell with a checkbox is
            // written first, so the header lines up with the checkbox cell added to each body row.
            if (this.ParentTable?.AllowSelecting == true)
            {
                ISimpleControl cb = new AhTableHeaderCell(new LiteralHtml("<input type=\"checkbox\" />"));
                cb.WriteHtml(writer);
            }

            foreach (ISimpleControl cell in this.Cells)
            {
                cell.WriteHtml(writer);
            }
        }
    }
}
