/*
 * Renders a list styled as a breadcrumb whose items are links. The Add method together with
 * IEnumerable lets callers fill it with a collection initializer such as { { "Home", "/" } }.
 */
using System.Collections;
using System.Collections.Generic;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    internal sealed class Breadcrumb : Ul, IEnumerable
    {
        public Breadcrumb()
        {
            AddClass("breadcrumb");
        }
        public Breadcrumb(params Li[] listItems)
            : base(listItems)
        {
            AddClass("breadcrumb");
        }
        public Breadcrumb(IEnumerable<Li> listItems)
            : base(listItems)
        {
            AddClass("breadcrumb");
        }

        /// <summary>
        /// Wraps each link in its own list item and adds it after any existing items.
        /// </summary>
        public void Add(string name, string href)
        {
            this.Controls.Add(new Li(new A(name) { Href = href }));
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.Controls.GetEnumerator();
        }
    }
}
