/*
 * Purple button link to a server role's details page, built from a role name or from several
 * role-related row types; names starting with "$" get no href. Light and Drifted are class-backed
 * flags, so their getters reflect the current CSS classes.
 */
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Pages.ServerRoles;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.Otter.WebApplication.Controls
{
    public class ServerRoleButtonLink : ButtonLink
    {
        private ServerRoleButtonLink(string href, string text) : base(href, text)
        {
            //check for expressions
            if (text?.StartsWith("$") == true)
            {
                this.Href = null;
            }

            // Swaps the base's blue styling for purple.
            this.Classes.Add("purple");
            this.Classes.Remove("blue");
        }

        public ServerRoleButtonLink(ServerRoleServers_Extended role) : this(role.ServerRole_Name)
        {
        }

        /// <summary>
        /// For a dependency row, the link targets the role being depended on, not the dependent
        /// role.
        /// </summary>
        public ServerRoleButtonLink(ServerRoleDependencies_Extended roleDependency) : this(roleDependency.DependsOn_ServerRole_Name)
        {
        }

        public ServerRoleButtonLink(ServerRoles_Extended serverRole) : this(serverRole.ServerRole_Name)
        {
        }

        public ServerRoleButtonLink(ServerRoles_Slim serverRole) : this(serverRole.ServerRole_Name)
        {
        }

        public ServerRoleButtonLink(string serverRoleName) : this(ServerRoleDetailsPage.BuildUrl(serverRoleName), serverRoleName)
        {
        }

        /// <summary>
        /// Adds or removes the "light" class; reading it just checks whether the class is present.
        /// </summary>
        public bool Light
        {
            get => this.Classes.Contains("light");
            set
            {
                if (value)
                {
                    this.Classes.Add("light");
                    return;
                }
                this.Classes.Remove("light");
            }
        }

        /// <summary>
        /// Works the same way as Light, using the "drifted" class.
        /// </summary>
        public bool Drifted
        {
            get => this.Classes.Contains("drifted");
            set
            {
                if (value)
                {
                    this.Classes.Add("drifted");
                    return;
                }
                this.Classes.Remove("drifted");
            }
        }
    }
}
