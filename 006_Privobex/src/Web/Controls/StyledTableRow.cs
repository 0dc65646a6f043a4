using System;
using System.Collections;
using System.Collections.Generic;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A table row: content that is not already a cell goes into a cell of its own.
    /// </summary>
    public class StyledTableRow : Tr
    {
        public StyledTableRow()
        {
        }
        public StyledTableRow(object content)
            : base(ToCells(content, c => new StyledTableCell(c)))
        {
        }
        public StyledTableRow(params object[] content)
            : base(ToCells(content, c => new StyledTableCell(c)))
        {
        }
        private protected StyledTableRow(IEnumerable<StyledTableCell> cells)
            : base(cells)
        {
        }

        public ControlList<StyledTableCell> Cells => new ControlList<StyledTableCell>(this.Controls);

        /// <summary>
        /// Strings and controls are single values; other enumerables are expanded, and null gives
        /// an empty cell.
        /// </summary>
        private protected static IEnumerable<StyledTableCell> ToCells(object content, Func<object, StyledTableCell> createCell)
        {
            if (content is StyledTableCell cell)
            {
                yield return cell;
            }
            else if (content is IEnumerable items && content is not string && content is not ISimpleControl)
            {
                foreach (var item in items)
                {
                    foreach (var c in ToCells(item, createCell))
                        yield return c;
                }
            }
            else
            {
                yield return createCell(content);
            }
        }
    }
}
