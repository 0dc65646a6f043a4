using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.UserSettingsNavigation
{
    /// <summary>
    /// An icon in the navigation bar that opens a list of links.
    /// </summary>
    public class NavigationDropdown : Li
    {
        public NavigationDropdown(NavigationDropdownType type, params Li[] items)
            : base(new A("#", string.Empty) { Class = type.ToString().ToLowerInvariant() + "-icon" }, new Ul((object)items))
        {
            this.Classes.Add("navigation-dropdown");
            this.Classes.Add(type.ToString().ToLowerInvariant());
        }
    }
}
