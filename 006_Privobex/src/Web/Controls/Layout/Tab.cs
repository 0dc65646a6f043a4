using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// A tab of a tab strip: a list item holding the tab's link, marked "current-tab" when active.
    /// </summary>
    public sealed class Tab : Li
    {
        /// <summary>
        /// With useContextParameters false, the tab script leaves the page's URL as it is when the
        /// tab is chosen.
        /// </summary>
        public Tab(object text, string href, bool isActive = false, bool useContextParameters = true)
            : this(new A { Href = href, Controls = { text } }, isActive)
        {
            if (!useContextParameters)
                this.Attributes["data-context-parameters"] = "false";
        }
        public Tab(A link, bool isActive = false)
            : base(link)
        {
            if (isActive)
                this.Class = "current-tab";
        }
    }
}
