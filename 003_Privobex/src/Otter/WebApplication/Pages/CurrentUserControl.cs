/*
 * Renders the signed-in user's name into the page chrome through one shared, stateless instance.
 * It writes a bullet separator first, then one of three things: the display name with the login
 * name as a tooltip, the bare login name, or a notice that nobody is logged in.
 */
using System.Web;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Licensing;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Pages;

internal sealed class CurrentUserControl : ISimpleControl
{
    public static readonly CurrentUserControl Instance = new();
    private CurrentUserControl()
    {
    }
    public void WriteHtml(SlimHtmlTextWriter writer)
    {
        writer.Write("&nbsp;&bull; ");
        var username = WebUserContext.UserInfo?.Name;
        var displayName = WebUserContext.UserInfo?.DisplayName;

        // The display name wins whenever it is set. For example, login "u1" with display name
        // "Admin" gives a span showing Admin titled "ID: u1". Each value is encoded for its
        // attribute or text context.
        if (!string.IsNullOrEmpty(displayName))
            writer.Write($"<span title=\"ID: {HttpUtility.HtmlAttributeEncode(username)}\">{HttpUtility.HtmlEncode(displayName)}</span>");
        else if (!string.IsNullOrEmpty(username))
            writer.Write("Logged in as: " + HttpUtility.HtmlEncode(username));
        else
            writer.Write("Not logged in");
    }
}
