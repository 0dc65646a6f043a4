/*
 * Modal-opening button link for user groups. The group-name constructor builds the edit URL and
 * applies purple, default-hovered styling.
 */
using Privobex.Otter.WebApplication.Pages.Administration.Security.BuiltIn;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.Otter.WebApplication.Controls
{
    public class UserGroupButtonLink : OpenModalButtonLink
    {
        public UserGroupButtonLink()
        {
        }

        /// <summary>
        /// Keeps the base styling; only the group-name constructor below recolors.
        /// </summary>
        public UserGroupButtonLink(string href, string text) : base(href, text)
        {
        }

        public UserGroupButtonLink(string groupName) : base(CreateOrEditGroupPage.BuildUrl(groupName), groupName)
        {
            // Replaces the base's blue class with purple and adds default-hovered.
            this.Classes.Remove("blue");
            this.Classes.Add("purple");
            this.Classes.Add("default-hovered");
        }
    }
}
