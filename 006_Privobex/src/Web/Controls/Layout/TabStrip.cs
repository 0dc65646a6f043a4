using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// A list of tabs in one of the strip styles; tabs are given to the constructor or added as
    /// { text, href, isActive } in a collection initializer.
    /// </summary>
    public abstract class TabStrip : Ul
    {
        protected TabStrip(string style, object[] tabs)
            : base(tabs)
        {
            this.Class = "tabs " + style;
        }

        public void Add(string text, string href, bool isActive = false) => this.Controls.Add(new Tab(text, href, isActive));
    }
}
