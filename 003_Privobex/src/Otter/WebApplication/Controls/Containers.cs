/*
 * Page layout elements that wrap their content in fixed div markup: a content container, a banner
 * made of sections, and sections with an optional label. Each adds its CSS class just before its
 * attributes are rendered. The container and the banner write extra outer divs around the
 * element's own div and write nothing when not visible. A banner built from a title puts an H1 of
 * that title in a section of its own.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls
{
    #region ContentContainer

    internal sealed class ContentContainer : Element
    {
        public ContentContainer()
            : base("div")
        {
        }
        public ContentContainer(object content)
            : base("div", content)
        {
        }
        public ContentContainer(params object[] content)
            : base("div", content)
        {
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            this.AddClass("content", true);
            base.AddAttributesToRender(writer);
        }

        protected override void Write(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            // Returning here when hidden also stops the outer wrapper div from being written, not
            // just the element itself.
            if (!this.Visible) return;

            // The element's own div, with class content, is written inside this wrapper, so the
            // output is two nested divs. Indent is raised and then restored so the inner markup
            // sits one level deeper.
            writer.WriteLine("<div class=\"content-container\">");
            writer.Indent++;
            base.Write(writer, innerStrategy);
            writer.Indent--;
            writer.WriteLine("</div>");
        }
    }

    #endregion
    #region BannerSection

    internal sealed class BannerSection : Element
    {
        public BannerSection()
            : base("div")
        {
        }
        public BannerSection(params object[] content)
            : base("div", content)
        {
        }
        public BannerSection(object content)
            : base("div", content)
        {
        }

        /// <summary>
        /// A single string argument binds to this overload rather than the object one, so new
        /// BannerSection("Text") sets a label instead of adding content.
        /// </summary>
        public BannerSection(string label)
            : base("div")
        {
            this.Label = label;
        }
        public BannerSection(string label, params object[] content)
            : base("div", content)
        {
            this.Label = label;
        }
        public BannerSection(string label, object content)
            : base("div", content)
        {
            this.Label = label;
        }
        public string Label { get; set; }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            this.AddClass("banner-section", true);
            base.AddAttributesToRender(writer);
        }
        protected override void WriteInner(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            // The label is HTML-encoded and written before the section's content. A null or empty
            // label writes no label tag.
            if (!String.IsNullOrEmpty(this.Label))
            {
                writer.Write("<label>");
                writer.WriteEncodedText(this.Label);
                writer.WriteLine("</label>");
            }

            base.WriteInner(writer, innerStrategy);
        }
    }

    #endregion
    #region Banner

    internal sealed class Banner : Element
    {
        public Banner()
            : base("div")
        {
        }
        public Banner(string titleSection)
            : base("div", new BannerSection(new H1(titleSection)))
        {
        }
        /// <summary>
        /// The title section is passed to the base constructor ahead of the given sections.
        /// </summary>
        public Banner(string titleSection, params BannerSection[] content)
            : base("div", new BannerSection(new H1(titleSection)), content)
        {
        }
        public Banner(string titleSection, IEnumerable<BannerSection> content)
            : base("div", new BannerSection(new H1(titleSection)), content)
        {
        }
        public Banner(params BannerSection[] content)
            : base("div", content)
        {
        }
        public Banner(IEnumerable<BannerSection> content)
            : base("div", content)
        {
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            this.AddClass("content", true);
            base.AddAttributesToRender(writer);
        }

        protected override void Write(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            if (!this.Visible) return;

            // Writes two wrapper divs, an outer one with an id and an inner content-container
            // banner, around the element's own div. Each Indent increment is matched by a
            // decrement before its closing tag.
            writer.WriteLine("<div id=\"banner-wrapper\">");
            writer.Indent++;
            writer.WriteLine("<div class=\"content-container banner\">");
            writer.Indent++;

            base.Write(writer, innerStrategy);

            writer.Indent--;
            writer.Write("</div>");
            writer.Indent--;
            writer.Write("</div>");
        }
    }

    #endregion
}
