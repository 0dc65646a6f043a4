/*
 * A `dp-otterscripteditor` element that passes its read-only flag and a text binding to the client
 * script it includes.
 */
using System.Collections.Generic;
using Privobex.Web.ClientResources;

namespace Privobex.Web.DP
{
    public sealed class DpOtterScriptEditor : DpComponent
    {
        public DpOtterScriptEditor() : base("dp-otterscripteditor")
        {
        }

        public bool ReadOnly { get; set; }
        public KoBindingExpression Text { get; set; }

        protected override void AddRequiredClientResources(IClientResourceHost host)
        {
            host.IncludeClientResource(PrivobexLibCR.dp_otterscripteditor);
        }
        protected override Dictionary<string, string> GetParameters()
        {
            // ReadOnly becomes `true` or `false`. Text goes in as its raw expression through the
            // implicit string conversion, so an unset Text leaves nothing after the colon.
            return new Dictionary<string, string>
            {
                { "ReadOnly", KoBindingExpression.Format(this.ReadOnly) },
                { "Text", this.Text }
            };
        }
    }
}
