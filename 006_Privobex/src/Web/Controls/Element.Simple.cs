using System;
using System.Collections.Generic;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// The element as a simple control: its own tag around its children, written through the
    /// element's rendering methods.
    /// </summary>
    public partial class Element
    {
        /// <summary>
        /// The names of the class attribute; blank names are not added.
        /// </summary>
        public IList<string> Classes => new ClassList(this);

        /// <summary>
        /// Raised as the attributes are written, so a handler can change or remove them.
        /// </summary>
        public event EventHandler<AttributeMungeEventArgs> AttributeMunge;

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            var html = writer as HtmlTextWriter ?? new HtmlTextWriter(writer);
            this.Write(html, w => this.WriteInnerHtml((SlimHtmlTextWriter)w));
        }
        protected override void WriteInnerHtml(SlimHtmlTextWriter writer) => this.WriteInnerHtml(writer as HtmlTextWriter ?? new HtmlTextWriter(writer));
    }
}
