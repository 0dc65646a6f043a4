using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.UI;
using Privobex.Web.ClientResources;
using Privobex.Web.PageFree;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// The element as a simple control: written with a SlimHtmlTextWriter outside the Web Forms
    /// lifecycle, initialized and prepared asynchronously by the simple page before it is written.
    /// </summary>
    public partial class Element : ISimpleClientResourceConsumer
    {
        private SimplePageBase page;

        /// <summary>
        /// The simple page the element belongs to: set on the root of the page's content and
        /// inherited by every element below it.
        /// </summary>
        public new SimplePageBase Page
        {
            get => this.page ?? (this.Parent as Element)?.Page;
            set => this.page = value;
        }

        /// <summary>
        /// The names of the class attribute; blank names are not added.
        /// </summary>
        public IList<string> Classes => new ClassList(this);

        void ISimpleControl.WriteHtml(SlimHtmlTextWriter writer) => this.WriteHtml(writer);
        IEnumerable<ClientResource> ISimpleClientResourceConsumer.GetClientResources() => this.GetClientResources();

        protected virtual void WriteHtml(SlimHtmlTextWriter writer)
        {
            var html = writer as HtmlTextWriter ?? new HtmlTextWriter(writer);
            this.Write(html, w => this.WriteInnerHtml((SlimHtmlTextWriter)w));
        }
        protected virtual void WriteInnerHtml(SlimHtmlTextWriter writer) => this.WriteInnerHtml(writer as HtmlTextWriter ?? new HtmlTextWriter(writer));

        /// <summary>
        /// For the page: runs InitializeAsync.
        /// </summary>
        internal Task RunInitializeAsync() => this.InitializeAsync();
        /// <summary>
        /// For the page: runs BeforeWriteHtmlAsync.
        /// </summary>
        internal Task RunBeforeWriteHtmlAsync() => this.BeforeWriteHtmlAsync();

        /// <summary>
        /// Runs once, before posted values are loaded; the default runs Initialize.
        /// </summary>
        protected virtual Task InitializeAsync()
        {
            this.EnsureChildControls();
            return Task.CompletedTask;
        }
        /// <summary>
        /// Runs after the post is processed, just before the page is written.
        /// </summary>
        protected virtual Task BeforeWriteHtmlAsync() => Task.CompletedTask;
        protected virtual IEnumerable<ClientResource> GetClientResources() => Enumerable.Empty<ClientResource>();
    }
}
