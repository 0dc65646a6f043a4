using System.Web.UI;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Puts a simple control that is not a Control into a control collection, keeping it
    /// reachable for the page's walk of the tree.
    /// </summary>
    internal sealed class SimpleControlHost : RenderDelegator
    {
        public SimpleControlHost(ISimpleControl content)
            : base(w => content.WriteHtml(w))
        {
            this.Content = content;
        }

        public ISimpleControl Content { get; }
    }
}
