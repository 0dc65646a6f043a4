/*
 * List item wrapping a link that serves as a tab; marking it active sets the current-tab class,
 * and otherwise the class is left untouched.
 */
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    internal sealed class Tab : Li
    {
        public Tab(string text, string href, bool isActive = false)
            : base(
                new A(text)
                {
                    Href = href
                }
            )
        {
            if (isActive)
                this.Class = "current-tab";
        }

        public Tab(A a, bool isActive = false)
            : base(a)
        {
            if (isActive)
                this.Class = "current-tab";
        }
    }
}
