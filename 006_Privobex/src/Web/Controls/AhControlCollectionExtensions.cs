using System.Web.UI;

namespace Privobex.Web.Controls
{
    public static class AhControlCollectionExtensions
    {
        /// <summary>
        /// Adds content as AhControls.Add does and returns the collection, so more can be added.
        /// </summary>
        public static ControlCollection AhControls(this ControlCollection controls, params object[] content)
        {
            controls.Add(content);
            return controls;
        }
        public static void AhAdd(this ControlCollection controls, params object[] content) => controls.Add(content);
    }
}
