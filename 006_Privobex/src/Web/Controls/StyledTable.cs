using System.Collections.Generic;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A table whose content is rows.
    /// </summary>
    public class StyledTable : Element
    {
        public StyledTable()
            : base("table")
        {
        }
        public StyledTable(object content)
            : base("table", content)
        {
        }
        public StyledTable(params object[] content)
            : base("table", content)
        {
        }

        /// <summary>
        /// Each access builds a new typed view over Controls; the rows are the children.
        /// </summary>
        public ControlList<StyledTableRow> Rows => new ControlList<StyledTableRow>(this.Controls);
    }
}
