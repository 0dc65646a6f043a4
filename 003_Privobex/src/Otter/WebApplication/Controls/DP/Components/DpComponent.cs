/*
 * Base for elements whose "params" attribute is built from pairs a subclass supplies; every
 * constructor leads to the one that sets it.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Controls.DP.Components
{
    public abstract class DpComponent : Element
    {
        public DpComponent(string componentName)
            : this(componentName, new object[0])
        {
        }

        public DpComponent(string componentName, params object[] content)
            : base(componentName, content)
        {
            // GetParameters runs from this base constructor, before the subclass constructor body;
            // {a=1, b=x} gives "a: 1, b: x".
            base.Attributes["params"] = string.Join(", ", this.GetParameters().Select(kvp => kvp.Key + ": " + kvp.Value));
        }
        public DpComponent(string componentName, object content)
            : this(componentName, new[] { content })
        {
        }

        protected abstract Dictionary<string, string> GetParameters();
    }
}
