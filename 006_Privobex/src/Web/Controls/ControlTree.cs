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
        public static IEnumerable<object> Descendants(ControlCollection controls)
        {
            foreach (var control in controls.ToList())
            {
                foreach (var node in Descendants(control))
                    yield return node;
            }
        }

        /// <summary>
        /// Initializes each element before walking its children, so children that an element adds
        /// while it initializes are initialized too.
        /// </summary>
        public static async Task InitializeAsync(ControlCollection controls)
        {
            foreach (var control in controls.ToList())
            {
                if (control is SimplePageControl simple)
                    await simple.RunInitializeAsync();

                await InitializeAsync(control.Controls);
            }
        }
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

        private static IEnumerable<object> Descendants(object node)
        {
            yield return node;

            if (node is Control control)
            {
                if (control is SimpleControlHost host)
                {
                    foreach (var n in Descendants(host.Content))
                        yield return n;
                }

                foreach (var n in Descendants(control.Controls))
                    yield return n;
            }
            else if (node is ISimpleControlContainer container)
            {
                foreach (var child in container.GetChildControls() ?? Enumerable.Empty<ISimpleControl>())
                {
                    foreach (var n in Descendants(child))
                        yield return n;
                }
            }
        }
    }
}
