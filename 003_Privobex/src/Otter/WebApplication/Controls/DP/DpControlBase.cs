using System;
using System.Threading.Tasks;
using System.Web;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    /// <summary>
    /// Extends <see cref="DpControlBase"/> to include data models.
    /// </summary>
    /// <typeparam name="TDataIn">The model to pass the request data to.</typeparam>
    /// <typeparam name="TDataOut">The model to store data in to be provided to the client.</typeparam>
    public abstract class DpControlBase<TDataIn, TDataOut> : DpControlBase, IDpContextHost<TDataIn, TDataOut>
        where TDataIn : class, new()
        where TDataOut : class, new()
    {
        /// <summary>
        /// Set only by this class's InitializeAsync. An override that skips the base call leaves it
        /// false, and ProcessRequestAsync then throws.
        /// </summary>
        private bool initialized = false;
        #region Constructors

        protected DpControlBase( Privobex.Web.ClientResources.ClientResourceManager resourceManager ) : base( resourceManager )
        {
        }

        #endregion

        #region Methods

        protected override Task InitializeAsync()
        {
            this.initialized = true;
            return base.InitializeAsync();
        }

        /// <summary>
        /// Only POST requests on the page's own HttpContext are processed; anything else throws.
        /// </summary>
        public sealed override async Task ProcessRequestAsync( HttpContext context )
        {
            if ( context == null )
                throw new ArgumentNullException( nameof( context ) );

            if ( ReferenceEquals( this.Page.Context, context ) == false )
                throw new InvalidOperationException( "Cannot process a request on a different HTTPContext then the Current." );

            await InitializeAsync();

            if ( this.initialized == false )
                throw new InvalidOperationException( $"{nameof( DpControlBase )} was not initialized; when overriding Initialize(), make sure to call base.Initialize()" );
            if ( string.Equals( context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase ) )
                this.ProcessPostRequest();
            else
                throw new InvalidOperationException( "Invalid request type." );
        }

        HttpContext IDpContextHost<TDataIn, TDataOut>.Context => this.Page.Context;

        /// <summary>
        /// Read in the request values to pass to the model and return data array to send back to the client.
        /// </summary>
        /// <param name="data">The data to process and populate.</param>
        public virtual TDataOut ProcessData( TDataIn data ) => this.CreateInitialData();

        /// <summary>
        /// Return an initial data array to send back.
        /// </summary>
        public virtual TDataOut CreateInitialData() => new TDataOut();

        /// <summary>
        /// Gets the DPContext invocation with any bindings or property lookups.
        /// </summary>
        public override DpContextInvocation GetDpContextInvocation()
        {
            // Validators and computeds come from attributes on TDataOut, while the initial data
            // comes from CreateInitialData.
            var inf = DpModelInfo.Get(typeof( TDataOut ));

            return new DpContextInvocation
            {
                Binder = this.GetType().Name,
                Computeds = inf.Computeds,
                Data = this.CreateInitialData(),
                PostUrl = this.PostUrl,
                RefreshInterval = this.RefreshInterval,
                RootElementId = this.ID,
                Validators = inf.Validators,
            };
        }

        #endregion
    }
}
