using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.UI;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// The element as a simple control: written with a SlimHtmlTextWriter outside the Web Forms
    /// lifecycle, initialized and prepared asynchronously by the page before it is written.
    /// </summary>
    public partial class Element : ISimpleClientResourceConsumer
    {
        void ISimpleControl.WriteHtml(SlimHtmlTextWriter writer) => this.WriteHtml(writer);
        IEnumerable<ClientResource> ISimpleClientResourceConsumer.GetClientResources() => this.GetClientResources();

        protected virtual void WriteHtml(SlimHtmlTextWriter writer)
        {
            var html = writer as HtmlTextWriter ?? new HtmlTextWriter(writer);
            this.Write(html, w => this.WriteInnerHtml((SlimHtmlTextWriter)w));
        }
        protected virtual void WriteInnerHtml(SlimHtmlTextWriter writer) => this.WriteInnerHtml(writer as HtmlTextWriter ?? new HtmlTextWriter(writer));

        /// <summary>
        /// Runs once, before post values are loaded; the default runs Initialize.
        /// </summary>
        protected internal virtual Task InitializeAsync()
        {
            this.EnsureChildControls();
            return Task.CompletedTask;
        }
        /// <summary>
        /// Runs after the post is processed, just before the page is written.
        /// </summary>
        protected internal virtual Task BeforeWriteHtmlAsync() => Task.CompletedTask;
        protected internal virtual IEnumerable<ClientResource> GetClientResources() => Enumerable.Empty<ClientResource>();
    }
}
