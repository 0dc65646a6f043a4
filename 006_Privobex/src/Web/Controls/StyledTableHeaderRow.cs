namespace Privobex.Web.Controls
{
    /// <summary>
    /// A table row whose plain content goes into header cells.
    /// </summary>
    public class StyledTableHeaderRow : StyledTableRow
    {
        public StyledTableHeaderRow()
        {
        }
        public StyledTableHeaderRow(object content)
            : base(ToCells(content, c => new StyledTableHeaderCell(c)))
        {
        }
        public StyledTableHeaderRow(params object[] content)
            : base(ToCells(content, c => new StyledTableHeaderCell(c)))
        {
        }
    }
}
