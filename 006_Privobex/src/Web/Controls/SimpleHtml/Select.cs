using System.Linq;

namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// A drop-down list posting the value of its selected option; options with an OptGroup are
    /// written in groups after the others.
    /// </summary>
    public class Select : Element, ISimplePostControl
    {
        public Select()
            : base("select")
        {
        }
        public Select(params object[] content)
            : base("select", content)
        {
        }

        /// <summary>
        /// Each access builds a new typed view over Controls; the options are the Option children.
        /// </summary>
        public ControlList<Option> Items => new(this.Controls);
        public string SelectedValue { get; set; }

        public string this[string attributeName]
        {
            get => this.Attributes[attributeName];
            set => this.Attributes[attributeName] = value;
        }

        string ISimplePostControl.Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }

        /// <summary>
        /// The posted value only sets SelectedValue; the options' Selected flags change when the
        /// HTML is written.
        /// </summary>
        void ISimplePostControl.SetValue(string value) => this.SelectedValue = value;

        public Select SetStyle(string style)
        {
            this.Style = style;
            return this;
        }

        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            var options = this.Items.ToList();
            // When set, SelectedValue overrides any Selected flags already on the options; null
            // leaves them as they are.
            if (this.SelectedValue != null)
            {
                foreach (var option in options)
                    option.Selected = option.Value == this.SelectedValue;
            }

            // Ungrouped options (empty key) sort first. Groups keep the order in which they first
            // appear, because GroupBy and OrderBy are stable.
            foreach (var group in options.GroupBy(o => o.OptGroup ?? string.Empty).OrderBy(g => g.Key.Length == 0 ? 0 : 1))
            {
                if (group.Key.Length > 0)
                {
                    writer.WriteStartTag("optgroup");
                    writer.WriteAttribute("label", group.Key);
                }

                // The cast reaches WriteHtml through ISimpleControl, which exposes it publicly.
                foreach (ISimpleControl option in group)
                    option.WriteHtml(writer);

                if (group.Key.Length > 0)
                    writer.WriteEndTag();
            }
        }
    }
}
