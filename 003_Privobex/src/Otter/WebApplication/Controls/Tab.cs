using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A list item wrapping a link; a current tab gets the "current-tab" class so it can be styled
    /// apart.
    /// </summary>
    internal sealed class Tab : Li
    {
        public Tab(string text, string href, bool current = false)
            : base(
                new A(text)
                {
                    Href = href
                }
            )
        {
            if (current)
                this.Class = "current-tab";
        }

        public Tab(A a, bool current = false)
            : base(a)
        {
            if (current)
                this.Class = "current-tab";
        }
    }
}
