using System.Web.UI;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Controls
{
    /// <summary>
    /// Specifies the type of notification alert that will be displayed by an AppAlert control.
    /// </summary>
    public enum InfoBlockType
    {
        /// <summary>
        /// No alert contextual information is implied.
        /// </summary>
        None,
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
        /// The message is about a drifted object.
        /// </summary>
        Drifted,
        /// <summary>
        /// These last three values have no descriptions; since values are numbered by position, new
        /// members belong at the end to keep existing numbers unchanged.
        /// </summary>
        Pending,
        Executing,
        Unknown
    }
}
