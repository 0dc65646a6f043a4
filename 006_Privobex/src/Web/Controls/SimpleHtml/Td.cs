namespace Privobex.Web.Controls.SimpleHtml
{
    public class Td : Element
    {
        public Td()
            : base("td")
        {
        }
        public Td(object content)
            : base("td", content)
        {
        }
        public Td(params object[] content)
            : base("td", content)
        {
        }

        public int? ColumnSpan
        {
            // The value is stored as text: 3 stores "3", and null stores null for colspan.
            get => AH.ParseInt(this.Attributes["colspan"]);
            set => this.Attributes["colspan"] = value?.ToString();
        }
    }
}
