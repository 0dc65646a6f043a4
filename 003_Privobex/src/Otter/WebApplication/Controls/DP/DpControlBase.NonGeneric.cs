/*
 * Renders a control as a div whose inner HTML is copied from an embedded .html resource, followed
 * by a script that creates a client-side DpContext from JSON. A subclass supplies the base
 * resource path, from which the stylesheet, script and HTML resource names are derived. It also
 * supplies GetDpContextInvocation, whose result is serialized into that script.
 * ProcessRequestAsync is the entry point that subclasses implement for requests sent back to the
 * control.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    /// <summary>
    /// Serves as a base for all Dual-Pane control content, provides initial data and properties.
    /// </summary>
    public abstract class DpControlBase : Element
    {
        /// <summary>
        /// Needed to open the HTML resource; the constructor rejects null.
        /// </summary>
        private ClientResourceManager resourceManager;

        protected abstract string GetBaseResourcePath();

        public abstract System.Threading.Tasks.Task ProcessRequestAsync( System.Web.HttpContext context );

        #region Constructors
        internal DpControlBase( ClientResourceManager resourceManager ) : base( "div" )
        {
            if ( resourceManager == null )
                throw new ArgumentNullException( nameof( resourceManager ) );

            // An ID is required because it is sent to the client as RootElementId.
            this.IsIdRequired = true;

            this.resourceManager = resourceManager;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a custom URL other then the default to send POST data.
        /// </summary>
        public string PostUrl { get; set; }

        /// <summary>
        /// Gets or sets a URL to redirect to after the modal window closes.
        /// </summary>
        public string RedirectUrl { get; set; }

        /// <summary>
        /// Null by default; the value is passed to the client as RefreshInterval.
        /// </summary>
        public virtual int? RefreshInterval => null;

        public CloseModalOptions CloseModalOptions { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// The stylesheet and script names are lower-cased while the HTML name is not. For example,
        /// "DP/Foo" gives "dp/foo.css", "dp/foo.js" and "DP/Foo.html".
        /// </summary>
        protected virtual StylesheetResource GetStylesheetResource()
        {
            return new StylesheetResource( this.GetBaseResourcePath().ToLower() + ".css" );
        }

        protected virtual JavascriptResource GetJavascriptResource()
        {
            return new JavascriptResource( this.GetBaseResourcePath().ToLower() + ".js" );
        }

        protected virtual Stream GetHtmlStream()
        {
            return new ClientResource( this.GetType().Assembly, this.GetBaseResourcePath() + ".html" ).Open( this.resourceManager );
        }

        /// <summary>
        /// The script runs on jQuery document ready and creates the DpContext only if it is
        /// defined, so the page does not fail when DP.js is absent.
        /// </summary>
        protected override void WriteHtml( SlimHtmlTextWriter writer )
        {
            base.WriteHtml( writer );

            writer.Write( "<script type=\"text/javascript\">/*<!--*/" );
            writer.Write( "$(function(){" );
            writer.Write( "if (DpContext) (new DpContext(" );                         
            // EscapeHtml writes characters such as < and > as Unicode escapes, so a string such as
            // "</script>" in the data cannot end the script block early.
            JsonSerializer.CreateDefault(new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }).Serialize(writer, this.GetDpContextInvocation());
            writer.Write( ")).Initialize();" );
            writer.Write( "});" );
            writer.Write( "/*-->*/</script>" );
        }

        /// <summary>
        /// The embedded HTML is decoded as UTF-8 and written unchanged as the div's content; the
        /// stream and reader are disposed afterwards.
        /// </summary>
        protected override void WriteInnerHtml( SlimHtmlTextWriter writer )
        {
            using ( var stream = this.GetHtmlStream() )
            using ( var reader = new StreamReader( stream, PrivobexLib.UTF8Encoding ) )
                reader.CopyTo( writer );
        }

        public virtual ISimpleControl CreateMainContentControl()
        {
            return this;
        }

        /// <summary>
        /// Copies Properties from one class to another (naive approach; may have problems with custom serialization)
        /// </summary>
        protected static void CopyProperties<TSource, TTarget>( TSource source, TTarget target )
            where TTarget : TSource
        {
            // Properties are read from the runtime type of source, so they can include properties
            // declared below TSource.
            foreach ( var prop in source.GetType().GetProperties() )
            {
                // Read-only properties, indexers and properties whose declaring type the target is
                // not an instance of are skipped, so SetValue never fails on a type mismatch.
                if ( !prop.CanWrite || prop.GetIndexParameters().Length > 0 || !prop.DeclaringType.IsInstanceOfType( target ) )
                    continue;
                prop.SetValue( target, prop.GetValue( source ) );
            }
        }

        public abstract DpContextInvocation GetDpContextInvocation();

        #endregion
    }
}
