namespace Privobex.Web.Controls.UserSettingsNavigation
{
    /// <summary>
    /// The names, lowercased, become CSS classes, so renaming a member changes the markup.
    /// </summary>
    public enum NavigationDropdownType
    {
        Admin,
        User
    }
}
