/*
 * Carries everything the client-side DpContext is constructed with; DpControlBase.WriteHtml
 * serializes an instance to JSON inside the page script.
 */
using System.Collections;
using System.Collections.Generic;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    public sealed class DpContextInvocation
    {
        /// <summary>
        /// Set from the control's ID, which the base control forces to be generated.
        /// </summary>
        public string RootElementId { get; set; }

        public object Data { get; set; }

        public string Binder { get; set; }

        public string PostUrl { get; set; }

        public IEnumerable<DpValidatedProperty> Validators { get; set; }

        [Privobex.Undisclosed]
        public IEnumerable<DpComputedProperty> Computeds { get; set; }

        public int? RefreshInterval { get; set; }
    }
}
