/*
 * Pairs one tab with one content div for a TabbedContainer, rejecting a null name and null or
 * empty content.
 */
using System;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Provides contents for a TabbedContainer.
    /// </summary>
    public sealed class TabbedContent
    {
        internal Tab Tab { get; }
        internal Div Contents { get; }

        public TabbedContent(object tabName, object contents)
            : this(tabName, new object[] { contents })
        {
            // A null single item was wrapped into a one-element array and passed the array check,
            // so it is rejected here instead.
            if (contents == null)
                throw new ArgumentNullException(nameof(contents));
        }
        public TabbedContent(object tabName, params object[] contents)
        {
            if (contents == null || contents.Length == 0)
                throw new ArgumentNullException(nameof(contents));
            if (tabName == null)
                throw new ArgumentNullException(nameof(tabName));

            // A Tab argument is used as given; any other value becomes a new tab labelled with its
            // ToString() text, for example 3 gives "3".
            this.Tab = (tabName as Tab) ?? new Tab(tabName.ToString(), "#", false);
            this.Contents = new Div(contents);
        }
    }
}
