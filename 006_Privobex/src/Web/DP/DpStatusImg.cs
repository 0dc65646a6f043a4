/*
 * A `dp-statusimg` element whose status and pixel size go to the client. Each can be a literal or
 * a binding.
 */
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Privobex.Web.ClientResources;

namespace Privobex.Web.DP
{
    public sealed class DpStatusImg : DpComponent
    {
        public DpStatusImg() : base("dp-statusimg")
        {
        }

        /// <summary>
        /// With the literal default, Status is formatted as the enum's integer value.
        /// </summary>
        public KoBindingExpression<DpStatusType> Status { get; set; } = DpStatusType.Success;
        /// <summary>
        /// The int converts to a pixel Unit. Format treats it as a value type and quotes its text,
        /// so 14 is sent as `"14px"`.
        /// </summary>
        public Unit Size { get; set; } = 14;

        protected override void AddRequiredClientResources(IClientResourceHost host)
        {
            host.IncludeClientResource(PrivobexLibCR.dp_statusimg);
        }
        protected override Dictionary<string, string> GetParameters()
        {
            return new Dictionary<string, string>
            {
                { "Status", this.Status.ToString() },
                { "Size", KoBindingExpression.Format(this.Size) }
            };
        }
    }
}
