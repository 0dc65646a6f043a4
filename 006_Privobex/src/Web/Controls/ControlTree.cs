using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.UI;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Walks a page's controls in document order, including the simple controls hosted in them
    /// and the children of simple containers.
    /// </summary>
    internal static class ControlTree
    {
        public static IEnumerable<object> Descendants(ControlCollection controls) => Descendants(Children(controls));

        /// <summary>
        /// Initializes each element before walking its children, so children that an element adds
        /// while it initializes are initialized too.
        /// </summary>
        public static Task InitializeAsync(ControlCollection controls) => InitializeAsync(Children(controls));
        public static async Task BeforeWriteHtmlAsync(ControlCollection controls)
        {
            foreach (var simple in Descendants(controls).OfType<SimplePageControl>().ToList())
                await simple.RunBeforeWriteHtmlAsync();
        }
        public static IEnumerable<ClientResource> GetClientResources(ControlCollection controls)
        {
            return Descendants(controls)
                .Where(n => n is not Control c || c.Visible)
                .OfType<ISimpleClientResourceConsumer>()
                .SelectMany(c => c.GetClientResources() ?? Enumerable.Empty<ClientResource>())
                .Where(r => r != null);
        }

        /// <summary>
        /// The children of a node: a control's controls, with a hosted simple control in place of
        /// its host, or a simple container's child controls.
        /// </summary>
        public static IEnumerable<object> ChildrenOf(object node)
        {
            if (node is Control control)
                return Children(control.Controls);
            if (node is ISimpleControlContainer container)
                return container.GetChildControls() ?? Enumerable.Empty<ISimpleControl>();

            return Enumerable.Empty<object>();
        }

        private static IEnumerable<object> Children(ControlCollection controls) => controls.Select<Control, object>(c => c is SimpleControlHost host ? host.Content : (object)c);

        private static async Task InitializeAsync(IEnumerable<object> nodes)
        {
            foreach (var node in nodes.ToList())
            {
                if (node is SimplePageControl simple)
                    await simple.RunInitializeAsync();

                await InitializeAsync(ChildrenOf(node));
            }
        }

        private static IEnumerable<object> Descendants(IEnumerable<object> nodes)
        {
            foreach (var node in nodes.ToList())
            {
                yield return node;

                foreach (var n in Descendants(ChildrenOf(node)))
                    yield return n;
            }
        }
    }
}
