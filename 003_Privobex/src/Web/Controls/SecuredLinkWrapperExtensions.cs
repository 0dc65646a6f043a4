/*
 * Makes an element's link conditional on the current user being able to perform a scoped task.
 * When the check fails at attribute-rendering time, its onclick and href are removed and it may be
 * hidden.
 */
using Privobex.ExecutionEngine;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;

#nullable enable

namespace Privobex.Web.Controls;

/// <summary>
/// A helper class that makes a link control conditionally secured
/// </summary>
public static class SecuredLinkWrapperExtensions
{

    /// <summary>
    /// The feed id scopes the task; when it is null, ScopedTask receives a null feed id.
    /// </summary>
    public static TElement ToSecuredLink<TElement>(this TElement element, OtterSecuredTask securedTask, int? feedId = null, bool visible = true) where TElement : Element
        => element.ToSecuredLink(new ScopedTask(securedTask, feedId), visible);

    public static TElement ToSecuredLink<TElement>(this TElement element, ScopedTask task, bool visible) where TElement : Element
    {
        // The check runs when attributes are rendered, not when this method is called, so it uses
        // the user context current at render time.
        element.AttributeMunge += (_, args) =>
        {
            if (!UserContext.Current.CanPerformTask(ref task))
            {
                args.Attributes["onclick"] = null;
                args.Attributes["href"] = null;
                // Passing visible true keeps the element's existing visibility; false hides it; an
                // already hidden element never becomes visible here.
                element.Visible = visible && element.Visible;
            }
        };

        return element;
    }
}
