using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.UI;
using Privobex.Web.ClientResources;
using Privobex.Web.PageFree;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// The base of the simple controls, and a container with no element of its own: it is written
    /// with a SlimHtmlTextWriter outside the Web Forms lifecycle, and initialized and prepared
    /// asynchronously by the simple page before it is written.
    /// </summary>
    public class SimplePageControl : Control, ISimpleControl, ISimpleClientResourceConsumer, IEnumerable
    {
        private SimplePageBase page;

        public SimplePageControl()
        {
        }
        public SimplePageControl(object content)
        {
            if (content != null)
                this.Controls.Add(content);
        }
        public SimplePageControl(params object[] content)
        {
            this.Controls.Add(content);
        }

        /// <summary>
        /// The simple page the control belongs to: set on the root of the page's content and
        /// inherited by every simple control below it.
        /// </summary>
        public new SimplePageBase Page
        {
            get => this.page ?? (this.Parent as SimplePageControl)?.Page;
            set => this.page = value;
        }

        /// <summary>
        /// Adds content as the constructors take it, so a control's content may also be given in a
        /// collection initializer.
        /// </summary>
        public virtual void Add(object content) => this.Controls.Add(content);
        IEnumerator IEnumerable.GetEnumerator() => this.Controls.GetEnumerator();

        void ISimpleControl.WriteHtml(SlimHtmlTextWriter writer) => this.WriteHtml(writer);
        IEnumerable<ClientResource> ISimpleClientResourceConsumer.GetClientResources() => this.GetClientResources();

        /// <summary>
        /// For the page: runs InitializeAsync.
        /// </summary>
        internal Task RunInitializeAsync() => this.InitializeAsync();
        /// <summary>
        /// For the page: runs BeforeWriteHtmlAsync.
        /// </summary>
        internal Task RunBeforeWriteHtmlAsync() => this.BeforeWriteHtmlAsync();

        protected virtual void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (this.Visible)
                this.WriteInnerHtml(writer);
        }
        /// <summary>
        /// Writes the children: simple controls and literals.
        /// </summary>
        protected virtual void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            foreach (var child in this.Controls.ToList<Control>())
            {
                if (child is ISimpleControl simple)
                    simple.WriteHtml(writer);
                else if (child is LiteralControl literal)
                    writer.Write(literal.Text);
            }
        }

        /// <summary>
        /// Runs once, before posted values are loaded.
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

        protected StylesheetResource GetSideBySideStyleSheetResource() => new(this.GetType().GetResourcePath() + ".css");
        protected JavascriptResource GetSideBySideJavascriptResource() => new(this.GetType().GetResourcePath() + ".js");
        protected StylesheetResource GetSideBySideDarkModeStyleSheetResource() => new(this.GetType().GetResourcePath() + ".darkmode.css");

        protected override void Render(HtmlTextWriter writer) => this.WriteHtml(writer);

        public override string ToString()
        {
            using var writer = new StringWriter();
            this.WriteHtml(new SlimHtmlTextWriter(writer));
            return writer.ToString();
        }
    }
}
