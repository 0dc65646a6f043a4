/*
 * Renders a list of selectable items, each a single link that shows a heading and a description.
 * The list adds its class just before its attributes are rendered, and Items gives a typed view
 * over the list's child controls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.UI;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    public class PickListItem : Li
    {
        public string Href { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string IconUrl { get; set; }
        public bool NavigateParent { get; set; }

        public PickListItem(string href, string title, string description)
        {
            this.Href = href;
            this.Title = title;
            this.Description = description;
        }

        /// <summary>
        /// Writes one anchor as the item's inner content, with href and title as attributes. With
        /// NavigateParent the link targets _top, so it opens in the top-level window rather than
        /// the current frame.
        /// </summary>
        protected override void WriteInner(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            writer.AddAttribute("href", this.Href);
            writer.AddAttribute("title", this.Title);
            if (this.NavigateParent)
                writer.AddAttribute("target", "_top");
            writer.RenderBeginTag(HtmlTextWriterTag.A);
            writer.WriteLine();
            writer.Indent++;
            // Title and description are HTML-encoded here because they are written as raw markup
            // strings.
            writer.WriteLine("<h3>" + WebUtility.HtmlEncode(this.Title) + "</h3>");
            writer.WriteLine("<p>" + WebUtility.HtmlEncode(this.Description) + "</p>");
            writer.Indent--;
            writer.RenderEndTag();
            writer.WriteLine();
        }
    }

    public class PickList : Ul
    {
        public PickList()
        {
        }
        public PickList(params PickListItem[] listItems)
            : base(listItems)
        {
        }
        public PickList(IEnumerable<PickListItem> listItems)
            : base(listItems)
        {
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            this.AddClass("item-pick-list", true);
            base.AddAttributesToRender(writer);
        }

        public Privobex.Web.Controls.ControlCollectionWrapper<PickListItem> Items
        {
            get
            {
                // A new wrapper over this list's own controls is created on every read.
                return new ControlCollectionWrapper<PickListItem>(this);
            }
        }
    }
}
