namespace Privobex.Web.Controls
{
    public class StyledTableHeaderCell : StyledTableCell
    {
        /// <summary>
        /// Same as StyledTableCell, but the tag is th.
        /// </summary>
        public StyledTableHeaderCell()
            : base("th", null)
        {
        }
        public StyledTableHeaderCell(object content)
            : base("th", content)
        {
        }
    }
}
