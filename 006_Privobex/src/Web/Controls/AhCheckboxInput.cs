using System.Collections.Specialized;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A checkbox with its label; an unchecked box posts nothing, so a post without its name
    /// unchecks it.
    /// </summary>
    public class AhCheckboxInput : Element, ISimplePostControl
    {
        public AhCheckboxInput()
            : base("input")
        {
            // An id is required because the label's "for" points at ClientID.
            this.IsIdRequired = true;
        }
        public AhCheckboxInput(string labelText)
            : this()
        {
            this.LabelText = labelText;
        }

        public bool Checked { get; set; }
        public bool Disabled { get; set; }
        public string LabelText { get; set; }
        public NameValueCollection LabelAttributes { get; } = new();

        string ISimplePostControl.Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }

        /// <summary>
        /// Browsers do not post disabled inputs, so a disabled box stays out of the post instead of
        /// being unchecked.
        /// </summary>
        bool ISimplePostControl.IsParticipatingInPost => !this.Disabled;
        /// <summary>
        /// Any posted value, even an empty one, checks the box; a missing name unchecks it.
        /// </summary>
        void ISimplePostControl.SetValue(string value) => this.Checked = value != null;

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // An invisible box writes nothing, not even its label.
            if (!this.Visible)
                return;

            // The id must exist before the label refers to it.
            this.EnsureID();
            this.Attributes["type"] = "checkbox";
            // A checked box posts "true" under its name.
            this.Attributes["value"] = "true";
            this.Attributes["checked"] = this.Checked ? "checked" : null;
            this.Attributes["disabled"] = this.Disabled ? "disabled" : null;
            base.WriteHtml(writer);

            if (string.IsNullOrEmpty(this.LabelText))
                return;

            writer.WriteStartTag("label");
            writer.WriteAttribute("for", this.ClientID);
            foreach (var key in this.LabelAttributes.AllKeys)
                writer.WriteAttribute(key, this.LabelAttributes[key]);
            // The label text is encoded; the label attributes above are written as given.
            writer.WriteEncodedText(this.LabelText);
            writer.WriteEndTag();
        }
    }
}
