namespace Privobex.Web.Controls
{
    public class AhHiddenInput : Element, ISimplePostControl
    {
        public AhHiddenInput()
            : base("input")
        {
        }
        public AhHiddenInput(string value)
            : this()
        {
            this.Value = value;
        }

        /// <summary>
        /// The value lives in the value attribute, so a post replaces what is written.
        /// </summary>
        public string Value
        {
            get => this.Attributes["value"];
            set => this.Attributes["value"] = value;
        }

        string ISimplePostControl.Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }

        void ISimplePostControl.SetValue(string value) => this.Value = value;

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The type is set at write time, overriding any type attribute set earlier.
            this.Attributes["type"] = "hidden";
            base.WriteHtml(writer);
        }
    }
}
