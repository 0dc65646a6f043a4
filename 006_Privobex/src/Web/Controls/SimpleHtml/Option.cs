namespace Privobex.Web.Controls.SimpleHtml
{
    public class Option : Element
    {
        public Option()
            : base("option")
        {
        }
        public Option(string text)
            : base("option", text)
        {
        }
        public Option(string text, string value)
            : this(text)
        {
            this.Value = value;
        }
        public Option(string text, string value, bool selected)
            : this(text, value)
        {
            this.Selected = selected;
        }

        /// <summary>
        /// The value posted for the option; without a value attribute, its text.
        /// </summary>
        public string Value
        {
            get => this.Attributes["value"] ?? this.InnerText;
            set => this.Attributes["value"] = value;
        }
        public bool Selected
        {
            get => this.Attributes["selected"] != null;
            set => this.Attributes["selected"] = value ? "selected" : null;
        }
        /// <summary>
        /// The label of the group the option is shown in.
        /// </summary>
        public string OptGroup { get; set; }
    }
}
