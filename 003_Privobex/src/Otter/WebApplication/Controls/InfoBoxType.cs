using System.Web.UI;
using Privobex.Annotations;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls
{
    /// <summary>
    /// Specifies the type of notification alert to display.
    /// </summary>
    public enum InfoBoxType
    {
        /// <summary>
        /// The message is purely informational.
        /// </summary>
        Info,
        /// <summary>
        /// The message is a warning.
        /// </summary>
        Warning,
        /// <summary>
        /// The message is an error.
        /// </summary>
        Error,
        /// <summary>
        /// The message is a success notice.
        /// </summary>
        Success,
        /// <summary>
        /// No contextual notification information is implied.
        /// </summary>
        None
    }
}
