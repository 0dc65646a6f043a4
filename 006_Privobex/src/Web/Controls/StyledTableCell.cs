namespace Privobex.Web.Controls
{
    public class StyledTableCell : Element
    {
        public StyledTableCell()
            : base("td")
        {
        }
        public StyledTableCell(object content)
            : base("td", content)
        {
        }
        public StyledTableCell(params object[] content)
            : base("td", content)
        {
        }
        /// <summary>
        /// Lets a subclass choose the tag, as header cells do with th.
        /// </summary>
        private protected StyledTableCell(string elementType, object content)
            : base(elementType, content)
        {
        }

        public int? ColumnSpan
        {
            get => AH.ParseInt(this.Attributes["colspan"]);
            set => this.Attributes["colspan"] = value?.ToString();
        }
        /// <summary>
        /// The width in pixels.
        /// </summary>
        public int? Width
        {
            // The value is stored as attribute text, so 120 gives "120".
            get => AH.ParseInt(this.Attributes["width"]);
            set => this.Attributes["width"] = value?.ToString();
        }
    }
}
