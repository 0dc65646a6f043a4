/*
 * Base classes for the web application's data-bound controls; the single-type variant uses one
 * view model for both incoming and outgoing data. The constructor points PostUrl at
 * OtterDpControlHandler with the concrete control type, so posts come back to a new instance of
 * the same class. The client resource list appends the DP shim script after whatever the base
 * supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Otter.WebApplication.Controls.DP;
using Privobex.Otter.WebApplication.Resources;

namespace Privobex.Otter.WebApplication.Controls
{
    internal abstract class OtterDpControlBase<TViewModel> : OtterDpControlBase<TViewModel, TViewModel> where TViewModel : class, new()
    {
        public OtterDpControlBase(ClientResourceManager resourceManager) : base(resourceManager)
        {
        }
    }
    internal abstract class OtterDpControlBase<TDataIn, TDataOut> : DpControlBase<TDataIn, TDataOut> where TDataIn : class, new() where TDataOut : class, new()
    {
        public OtterDpControlBase(ClientResourceManager resourceManager) : base(resourceManager)
        {
            this.PostUrl = OtterDpControlHandler.BuildUrl(this.GetType());
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            // A null base sequence is treated as empty so the shim is still returned.
            foreach (var value in base.GetClientResources() ?? Enumerable.Empty<ClientResource>())
                yield return value;

            yield return DpShimCR.DP;
        }
        /// <summary>
        /// Maps the type name to a lower-case path. For example,
        /// Privobex.Otter.WebApplication.Controls.Plans.PlanViewer becomes
        /// /controls/plans/planviewer.cs.
        /// </summary>
        protected override string GetBaseResourcePath()
        {
            var fullName = this.GetType().FullName;
            // Only the WebApplication prefix is stripped below, so the path keeps its leading
            // /controls segment.
            if (!fullName.StartsWith("Privobex.Otter.WebApplication.Controls"))
                throw new InvalidOperationException("Page must be in namespace Privobex.Otter.WebApplication.Controls");

            var s = fullName.Substring("Privobex.Otter.WebApplication".Length).Replace(".", "/") + ".cs";
            return s.ToLower();
        }
    }
}
