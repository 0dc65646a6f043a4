/*
 * Table row that turns any content into cells and, when its table allows selecting, writes a
 * leading checkbox cell before them. ExpandToCells flattens the content: cells pass through
 * unchanged, strings and controls are wrapped by the factory, and other enumerables are walked
 * recursively. Anything else, including null, becomes one wrapped cell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.Web.Controls
{
    public class AhTableRow : Element
    {
        public AhTableRow() : base("tr")
        {
        }
        public AhTableRow(object content) : base("tr", ExpandToCells(content, c => new AhTableCell(c)))
        {

        }
        public AhTableRow(params object[] content) : base("tr", ExpandToCells(content, c => new AhTableCell(c)))
        {
            
        }

        public bool Selected { get; set; }
        public string DataId { get; set; }

        /// <summary>
        /// A row's parent is the head or body, whose parent is the table; this is null when the row
        /// is not placed inside an AhTable.
        /// </summary>
        public AhTable ParentTable => this.Parent?.Parent as AhTable;

        /// <summary>
        /// Adding also goes through ExpandToCells, so adding a list appends one cell per item.
        /// </summary>
        public override void Add(object content) => this.Controls.AddRange(ExpandToCells(content, c => new AhTableCell(c)));

        public IList<AhTableCell> Cells => AhControls.UnwrapCollection<AhTableCell>(this.Controls);
        protected override System.Web.UI.ControlCollection CreateControlCollection() => AhControls.WrapCollection<AhTableCell>(new SimpleControlCollection<AhTableCell>(this, false));
        /// <summary>
        /// Strings are tested before IEnumerable because a string is enumerable and would otherwise
        /// split into one cell per character; e.g. new object[] {"a", new[] {"b", "c"}} yields
        /// three cells: a, b and c.
        /// </summary>
        protected static IEnumerable<AhTableCell> ExpandToCells(object content, Func<object, AhTableCell> cellFactory)
        {
            if (content == null)
                yield return cellFactory(null);
            else if (content is AhTableCell cell)
                yield return cell;
            else if (content is string || content is ISimpleControl)
                yield return cellFactory(content);
            else if (content is IEnumerable c)
            {
                foreach (var con in c)
                {
                    foreach (var cell2 in ExpandToCells(con, cellFactory))
                    {
                        yield return cell2;
                    }
                }
            }
            else
                yield return cellFactory(content);
        }

        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            if (this.ParentTable?.AllowSelecting == true)
            {
                // The checkbox value is DataId, so posted selections are matched to rows by
                // DataId.
                var input = new Element("input")
                {
                    IsIdRequired = true,

                    Attributes =
                    {
                        {"type", "checkbox"},
                        {"name", this.Attributes["name"]},
                        {"value", this.DataId}
                    }
                };
                // When the table's SelectedValues is set it decides the checked state alone; the
                // row's own Selected flag is used only when SelectedValues is null.
                if (this.ParentTable?.SelectedValues?.Contains(this.DataId) ?? this.Selected)
                    input.Attributes.Add("checked", "checked");

                ISimpleControl cb = new AhTableCell(input);
                cb.WriteHtml(writer);
            }

            foreach (ISimpleControl cell in this.Cells)
            {
                cell.WriteHtml(writer);
            }
        }
    }
}
