using System;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Adds extension methods to any StyledTable.
    /// </summary>
    public static class TableExtensions
    {
        /// <summary>
        /// Adds a header row to the end of this table.
        /// </summary>
        /// <typeparam name="T"><see cref="StyledTable"/></typeparam>
        public static T AddHeaderRow<T>(this T table) where T : StyledTable
        {
            // The table is returned as its own type T so that a chain keeps access to members of
            // the derived table.
            table.Rows.Add(new StyledTableHeaderRow());
            return table;
        }
        /// <summary>
        /// Adds A Header cell using passed controls.
        /// </summary>
        /// <typeparam name="TTable"><see cref="StyledTable"/></typeparam>
        public static TTable AddHeaderCell<TTable>(this TTable table, params Control[] contents) where TTable : StyledTable
        {
            // An empty table throws here, before any cell is built.
            if (table.Rows.Count == 0)
                throw new InvalidOperationException("There are no rows.");

            // Cells always go into the last row of the table, whatever kind it is. A chain must
            // call AddHeaderRow or AddRow first, or this throws.
            table.Rows[table.Rows.Count - 1].Cells.Add(table.NewTableCell(true, contents));
            return table;
        }
        /// <summary>
        /// Adds A Header cell using passed text.
        /// </summary>
        /// <typeparam name="TTable"><see cref="StyledTable"/></typeparam>
        public static TTable AddHeaderCell<TTable>(this TTable table, string cellText) where TTable : StyledTable
        {
            // This sends the text through the control overload, so it follows the same last-row
            // rule and throws on an empty table.
            return table.AddHeaderCell(new LiteralHtml(cellText, true));
        }
        /// <summary>
        /// Adds a blank, non-header row to the end of this table.
        /// </summary>
        /// <typeparam name="TTable"><see cref="StyledTable"/></typeparam>
        public static TTable AddRow<TTable>(this TTable table) where TTable : StyledTable
        {
            table.Rows.Add(new StyledTableRow());
            return table;
        }
        /// <summary>
        /// Adds a cell (to the last row in this table) using the passed contents.
        /// </summary>
        /// <typeparam name="TTable"><see cref="StyledTable"/></typeparam>
        public static TTable AddCell<TTable>(this TTable table, params Control[] contents) where TTable : StyledTable
        {
            if (table.Rows.Count == 0)
                throw new InvalidOperationException("No Rows.");
            // The cell is added to the last row even when that row is a header row, so AddCell
            // after AddHeaderRow puts a non-header cell into the header row.
            table.Rows[table.Rows.Count - 1].Cells.Add(table.NewTableCell(false, contents));
            return table;
        }
        /// <summary>
        /// Adds a cell (to the last row in this table) using the passed text.
        /// </summary>
        /// <typeparam name="TTable"><see cref="StyledTable"/></typeparam>
        public static TTable AddCell<TTable>(this TTable table, string cellText) where TTable : StyledTable
        {
            return table.AddCell(new LiteralHtml(cellText, true));
        }
        /// <summary>
        /// Gets the last cell in this table, or null if there are no cells.
        /// </summary>
        /// <typeparam name="TTable"><see cref="StyledTable"/></typeparam>
        public static StyledTableCell GetLastCell<TTable>(this TTable table) where TTable : StyledTable
        {
            var row = GetLastRow(table);
            // An existing row that has no cells also yields null, the same as an empty table.
            if (row != null && row.Cells.Count > 0)
                return row.Cells[row.Cells.Count - 1];
            return null;
        }
        /// <summary>
        /// Gets the last row in this table, or null if there are no rows.
        /// </summary>
        /// <typeparam name="TTable"><see cref="StyledTable"/></typeparam>
        public static StyledTableRow GetLastRow<TTable>(this TTable table) where TTable : StyledTable
        {
            if (table.Rows.Count > 0)
                return table.Rows[table.Rows.Count - 1];
            return null;
        }
        /// <summary>
        /// Allows user to manipulate the last cell in the table.  This is mostly a convenience method
        /// so you don't have to break the chain of methods to call a custom method.
        /// </summary>
        /// <typeparam name="TTable"><see cref="StyledTable"/></typeparam>
        public static TTable EditLastCell<TTable>(this TTable table, Action<StyledTableCell> editLastCellMethod) where TTable : StyledTable
        {
            // The delegate is checked before anything runs, so a null delegate throws even when
            // the table is empty.
            if (editLastCellMethod == null)
                throw new ArgumentNullException("editLastCellMethod");

            // With no rows, or a last row without cells, GetLastCell returns null and the delegate
            // receives null, so a delegate that touches its argument must check for it first.
            editLastCellMethod(table.GetLastCell());
            return table;
        }
        /// <summary>
        /// Creates a non-header <see cref="StyledTableCell"/> using the specified controls as contents.
        /// </summary>
        public static StyledTableCell NewTableCell(this StyledTable table, params Control[] contents)
        {
            // This overload always builds a non-header cell.
            return table.NewTableCell(false, contents);
        }
        /// <summary>
        /// Creates a <see cref="StyledTableCell"/> using the specified controls as contents.
        /// </summary>
        public static StyledTableCell NewTableCell(this StyledTable table, bool header, params Control[] contents)
        {
            // The header flag chooses the cell type. The contents go into that cell in the order
            // given.
            StyledTableCell cell = header ? new StyledTableHeaderCell() : new StyledTableCell();
            cell.Controls.Add(contents);
            return cell;
        }
    }
}
