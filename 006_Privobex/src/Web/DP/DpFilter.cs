/*
 * A `dp-filter` element that takes child content and passes its QueryKeys list to the client.
 */
using System.Collections.Generic;
using Privobex.Web.ClientResources;

namespace Privobex.Web.DP
{
    public sealed class DpFilter : DpComponent
    {
        public List<string> QueryKeys { get; } = new List<string>();
        public DpFilter(object content) : base("dp-filter", content) { }
        public DpFilter(params object[] content) : base("dp-filter", content) { }

        public bool AlwaysSetUrl { get; set; }

        protected override void AddRequiredClientResources(IClientResourceHost host)
        {
            host.IncludeClientResource(PrivobexLibCR.dp_filter);
        }
        protected override Dictionary<string, string> GetParameters()
        {
            // The keys are joined with commas and placed inside brackets exactly as given, with no
            // quoting. For example, keys `a` and `b` give `QueryKeys: [a,b]`, and an empty list
            // gives `[]`.
            return new Dictionary<string, string>
            {
                { "QueryKeys", "[" + string.Join(",", this.QueryKeys) + "]" }
            };
        }
    }
}
