using System.Collections.Generic;
using System.Web;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A text area turned into a code editor in the browser; the edited text is posted back.
    /// </summary>
    public class SimpleCodeEditor : Element, ISimplePostControl
    {
        public SimpleCodeEditor()
            : base("textarea")
        {
            // The editor script finds the text area by client ID, so an ID is always needed.
            this.IsIdRequired = true;
        }

        public string Text { get; set; }
        /// <summary>
        /// The language of the text, such as "json", "powershell" or "otterscript".
        /// </summary>
        public string Mode { get; set; }
        public bool ReadOnly { get; set; }
        public bool DarkMode { get; set; }
        public bool ShowLineNumbers { get; set; } = true;
        public CssUnit? Width { get; set; }
        public CssUnit? Height { get; set; }

        /// <summary>
        /// The post key is the name attribute, so the posted field carries this name.
        /// </summary>
        string ISimplePostControl.Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }

        void ISimplePostControl.SetValue(string value) => this.Text = value;

        protected override IEnumerable<ClientResource> GetClientResources() => new[] { PrivobexLibWebCR.inedojq_codeeditor };

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            this.EnsureID();
            this.AddClass("code-editor");
            if (this.ReadOnly)
                this.Attributes["readonly"] = "readonly";
            // Width and Height go ahead of any existing style. Width 300 with Style "color: red;"
            // gives "width: 300px;color: red;".
            this.Style = (this.Width != null ? $"width: {this.Width};" : null) + (this.Height != null ? $"height: {this.Height};" : null) + this.Style;
            base.WriteHtml(writer);

            writer.WriteStartTag("script");
            writer.WriteAttribute("type", "text/javascript");
            writer.Write("$(function(){$('#" + this.ClientID + "').inedojq_codeeditor({");
            // Written as a quoted JavaScript string; defaults to "text" when Mode is null.
            writer.Write("mode:" + HttpUtility.JavaScriptStringEncode(this.Mode ?? "text", true));
            writer.Write(",readOnly:" + (this.ReadOnly ? "true" : "false"));
            writer.Write(",darkMode:" + (this.DarkMode ? "true" : "false"));
            writer.Write(",showLineNumbers:" + (this.ShowLineNumbers ? "true" : "false"));
            writer.Write("});});");
            writer.WriteEndTag();
        }
        /// <summary>
        /// Encoded so markup in the text shows in the editor instead of being parsed.
        /// </summary>
        protected override void WriteInnerHtml(SlimHtmlTextWriter writer) => writer.WriteEncodedText(this.Text);
    }
}
