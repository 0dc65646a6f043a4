/*
 * Typed DP control that answers posted JSON through the shared IDpContext post handling and
 * describes its initial data, computed properties and validators to the client script.
 * ProcessRequest must run with the same HttpContext the control already holds. It calls Initialize
 * and accepts only POST.
 */
using System;
using System.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Web.DP
{
    public abstract class DpControlBase<TDataIn, TDataOut> : DpControlBase, IDpContext<TDataIn, TDataOut>
        where TDataIn : class, new()
        where TDataOut : class, new()
    {
        /// <summary>
        /// Set only by Initialize; ProcessRequest checks it so that an override which skips
        /// base.Initialize() fails immediately.
        /// </summary>
        private bool initialized;

        HttpContext IDpContext<TDataIn, TDataOut>.Context => this.Context;

        protected override void Initialize()
        {
            this.initialized = true;
        }

        public sealed override void ProcessRequest(HttpContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            if (this.Context != context)
                throw new InvalidOperationException("Cannot process a request on a different HTTPContext then the Current.");

            this.Initialize();

            if (!this.initialized)
                throw new InvalidOperationException("DpControlBase was not initialized; when overriding Initialize(), make sure to call base.Initialize()");

            if (string.Equals(context.Request.RequestType, "POST", StringComparison.OrdinalIgnoreCase))
            {
                // Resolves to the IDpContextExtensions extension method, since this class
                // implements IDpContext<TDataIn, TDataOut>.
                this.ProcessPostRequest();
                return;
            }

            throw new InvalidOperationException("Invalid request type.");
        }
        /// <summary>
        /// By default the posted data is ignored and fresh initial data is returned.
        /// </summary>
        public virtual TDataOut ProcessData(TDataIn data)
        {
            return this.CreateInitialData();
        }

        public virtual TDataOut CreateInitialData()
        {
            return SlimActivator.CreateInstance<TDataOut>();
        }
        /// <summary>
        /// The root element id is this control's ClientID, so the client binds to this control's
        /// own div.
        /// </summary>
        public override DpContextInvocation GetDpContextInvocation()
        {
            var modelInfo = DpModelInfo.Get(typeof(TDataOut));

            return new DpContextInvocation
            {
                Binder = this.GetType().Name,
                Computeds = modelInfo.Computeds,
                Data = this.CreateInitialData(),
                PostUrl = this.PostUrl,
                RefreshInterval = this.RefreshInterval,
                RootElementId = this.ClientID,
                Validators = modelInfo.Validators
            };
        }
    }
}
