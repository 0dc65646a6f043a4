using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using static Privobex.PrivobexLib.Util;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Allows wiring query string params to simple text boxes to be declared with a minimal amount of code. 
    /// </summary>
    public sealed class SimpleFilter : Element, IEnumerable<KeyValuePair<string, Element>>
    {
        private PartialRenderDirective directive;
        private Dictionary<string, Element> items = new Dictionary<string, Element>();

        public SimpleFilter(PartialRenderDirective directive)
            : base("script")
        {
            if (directive == null)
                throw new ArgumentNullException(nameof(directive));

            this.directive = directive;
            // The target gets an id because directive.GetSelector() may build its selector from
            // the target's client id.
            var targetElement = this.directive.Target as Element;
            if (targetElement != null)
                targetElement.IsIdRequired = true;
        }

        /// <summary>
        /// Each query string param maps to exactly one element; adding the same name twice throws
        /// InvalidOperationException.
        /// </summary>
        public void Add(string queryStringParamName, Element element)
        {
            if (items.ContainsKey(queryStringParamName))
                throw new InvalidOperationException(string.Format("Query string param \"{0}\" is already associated with an element.", queryStringParamName));

            // Forcing an id makes ClientID usable in the element mapping written to the page.
            element.IsIdRequired = true;
            items.Add(queryStringParamName, element);
        }

        protected override void AddRequiredClientResources(IClientResourceHost host)
        {
            host.IncludeClientResource(PrivobexLibCR.DP);
            host.IncludeClientResource(PrivobexLibCR2.inedojq_simplefilter);

            base.AddRequiredClientResources(host);
        }
        protected override void Write(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            // With no mappings, nothing is written at all, not even an empty script tag.
            if (!items.Any())
                return;

            writer.Write("<script type=\"text/javascript\">$(function(){");
            writer.Write("inedojq_simplefilter(");
            // The script receives a map from query string param name to element client id, with
            // auto-apply off, plus the selector and data used for the partial-render request.
            JavaScript.WriteJson(writer, new
            {
                ElementMapping = items.ToDictionary(k => k.Key, k => k.Value.ClientID),
                AutoApply = false,
                QueryStringAjax = new
                {
                    Selector = directive.GetSelector(),
                    Data = directive.Data
                }
            });
            writer.Write(");");
            writer.WriteLine("});</script>");
        }

        IEnumerator<KeyValuePair<string, Element>> IEnumerable<KeyValuePair<string, Element>>.GetEnumerator()
        {
            return items.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }
}
