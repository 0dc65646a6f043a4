/*
 * A `dp-validationsummary` element that includes its client script and passes no parameters.
 */
using System.Collections.Generic;
using Privobex.Web.ClientResources;

namespace Privobex.Web.DP
{
    public sealed class DpValidationSummary : DpComponent
    {
        public DpValidationSummary() : base("dp-validationsummary")
        {
        }

        protected override void AddRequiredClientResources(IClientResourceHost host)
        {
            host.IncludeClientResource(PrivobexLibCR.dp_validationsummary);
        }
        protected override Dictionary<string, string> GetParameters()
        {
            // No parameters, so the rendered `params` attribute is empty.
            return new Dictionary<string, string>();
        }
    }
}
