/*
 * Base for the `dp-*` client components, each of which adds its client resource and lists
 * parameters. Those parameters go into a single `params` attribute on the element before the base
 * class adds its own attributes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.Web.DP
{
    public abstract class DpComponent : Element
    {
        public DpComponent(string componentName) : base(componentName) { }
        public DpComponent(string componentName, params object[] content) : base(componentName, content) { }
        public DpComponent(string componentName, object content) : base(componentName, content) { }

        protected abstract override void AddRequiredClientResources(IClientResourceHost host);
        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            // Pairs are written as "Key: Value" and joined with ", ", and values are not escaped.
            // Each GetParameters value must therefore already be valid script text, such as a
            // binding, a literal or a quoted string. An empty dictionary yields `params=""`.
            writer.AddAttribute("params", string.Join(", ", this.GetParameters().Select(kvp => string.Format("{0}: {1}", kvp.Key, kvp.Value))));
            base.AddAttributesToRender(writer);
        }
        protected abstract Dictionary<string, string> GetParameters();
    }
}
