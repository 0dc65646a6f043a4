/*
 * Table data cell rendered as td, with protected constructors that let subclasses such as the
 * header cell choose another tag while keeping the colspan handling.
 */
namespace Privobex.Web.Controls
{
    public class AhTableCell : Element
    {
        public AhTableCell() : base("td")
        {
            
        }
        public AhTableCell(object content) : base("td", content)
        {
            
        }
        public AhTableCell(params object[] content) : base("td", content)
        {
            
        }
        protected AhTableCell(string elementType) : base(elementType)
        {
            
        }
        protected AhTableCell(string elementType, object content) : base(elementType, content)
        {
            
        }
        protected AhTableCell(string elementType, params object[] content) : base(elementType, content)
        {
            
        }
        public int? ColumnSpan
        {
            get => AH.ParseInt(this.Attributes["colspan"]);
            set => this.Attributes["colspan"] = value?.ToString();
        }

        /// <summary>
        /// Walks three levels up, from cell to row to head or body to table, and gives null if any
        /// link is missing or the top control is not an AhTable.
        /// </summary>
        public AhTable ParentTable => this.Parent?.Parent?.Parent as AhTable;
    }
}
