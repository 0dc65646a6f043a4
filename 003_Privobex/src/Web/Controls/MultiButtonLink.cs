/*
 * Renders links as a joined button group, each in its own list item. At render time the visible
 * links decide whether anything is written at all and whether the single class applies, and the
 * list is wrapped in an outer multi-button div.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Otter.Users;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public sealed class MultiButtonLink : Ul
    {
        /// <summary>
        /// Holds each link added through AddLink, and WriteHtml counts visibility here rather than
        /// in Controls.
        /// </summary>
        private readonly List<A> links = new List<A>();

        public MultiButtonLink(IEnumerable<A> links)
        {
            foreach (var link in links)
                this.AddLink(link);
        }
        public MultiButtonLink(params A[] links)
            : this((IEnumerable<A>)links)
        {
        }

        public void AddLink(A link)
        {
            this.Controls.Add(new Li(link));
            this.links.Add(link);
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return new StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/MultiButtonLink.cs.css");
            if (UserConfig.DarkMode)
                yield return new StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/MultiButtonLink.cs.DarkMode.css");
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // With no visible links nothing is written, not even the wrapper. With exactly one
            // visible link the list gets the single class: for example, two links with one hidden.
            int count = links.Count(c => c.Visible);

            if (count > 0)
            {
                if (count == 1)
                    this.Classes.Add("single");

                // make sure the links can't "stick"
                foreach (var a in this.Controls.OfType<Li>().SelectMany(l => l.Controls.OfType<A>()).Where(a => !(a is PopupHyperlink)))
                {
                    // Appends to any existing handler, so a link with no onclick ends up with just
                    // this.blur();.
                    a.Attributes["onclick"] += "this.blur();";
                }

                writer.WriteStartTag("div");
                writer.WriteClassAttribute("multi-button");
                base.WriteHtml(writer);
                writer.WriteEndTag();
            }
        }
    }
}
