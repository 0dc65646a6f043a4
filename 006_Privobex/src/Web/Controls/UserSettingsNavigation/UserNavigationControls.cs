using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.UserSettingsNavigation
{
    /// <summary>
    /// The dropdowns at the right of the navigation bar.
    /// </summary>
    public class UserNavigationControls : Ul
    {
        public UserNavigationControls(params NavigationDropdown[] dropdowns)
            : base((object)dropdowns)
        {
            this.Classes.Add("user-navigation");
        }
    }
}
