/*
 * Renders a labelled form field as a div with the slim-form-field class, holding an encoded label
 * div, an optional help div and a content div around the child content. The label is stored as
 * plain text and encoded only at render time. Because of this, a raw LiteralHtml label is decoded
 * first. The field also requests the form-field client resource and writes Category as a
 * data-category attribute.
 */
using System.Web.UI;
using Privobex.Web.ClientResources;
using System;
using System.Web;

namespace Privobex.Web.Controls
{
    public sealed class SlimFormField : Element
    {
        public SlimFormField(string label)
            : base("div")
        {
            // A null label becomes empty, so WriteInner still writes an empty label div.
            this.Label = label ?? string.Empty;
        }
        public SlimFormField(string label, object content)
            : base("div", content)
        {
            this.Label = label ?? string.Empty;
        }
        public SlimFormField(string label, params object[] content)
            : base("div", content)
        {
            this.Label = label ?? string.Empty;
        }
        public SlimFormField(LiteralHtml label, object content)
            : this(TextOf(label), content)
        {
        }
        public SlimFormField(LiteralHtml label, params object[] content)
            : this(TextOf(label), content)
        {
        }

        public string Label { get; }

        /// <summary>
        /// An encoded LiteralHtml already holds plain text and is kept as it is. A raw one holds
        /// HTML and is decoded so it is not encoded twice: "&amp;amp;" becomes "&amp;" and renders
        /// again as "&amp;amp;". A null label gives null, which the target constructor turns into
        /// empty.
        /// </summary>
        private static string TextOf(LiteralHtml label) => label == null || label.WriteEncoded ? label?.Text : HttpUtility.HtmlDecode(label.Text);
        /// <summary>
        /// The group the field is shown in, written as its data-category attribute.
        /// </summary>
        public string Category
        {
            get => this.Attributes["data-category"];
            set => this.Attributes["data-category"] = value;
        }

        protected override void AddRequiredClientResources(Privobex.Web.ClientResources.IClientResourceHost host)
        {
            host.IncludeClientResource(PrivobexLibCR.inedojq_formfield);
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            // The class is appended rather than replaced, so a caller's classes survive; "wide"
            // becomes "wide slim-form-field".
            if (!string.IsNullOrEmpty(this.Attributes["class"]))
                this.Attributes["class"] += " slim-form-field";
            else
                this.Attributes["class"] = "slim-form-field";

            base.AddAttributesToRender(writer);
        }

        protected override void WriteInner(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            writer.WriteLine(string.Format("<div class=\"label\">{0}</div>", HttpUtility.HtmlEncode(Label)));
            // Written only when HelpText is set and is not HelpText.Empty; the help content
            // renders itself without encoding here.
            if (this.HelpText != null && this.HelpText != HelpText.Empty)
            {
                writer.Write(new string('\t', writer.Indent));
                writer.Write("<div class=\"help\">");
                this.HelpText.Render(writer);
                writer.Write("</div>");
                writer.WriteLine();
            }

            writer.WriteLine("<div class=\"content\">");
            // The indent is raised around innerStrategy so the child content nests inside the
            // content div, and it is restored before the closing tag.
            writer.Indent++;
            innerStrategy(writer);
            writer.Indent--;
            writer.WriteLine("</div>");
        }

        public HelpText HelpText { get; set; }
    }
}
