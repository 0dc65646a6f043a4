/*
 * Button link to a server's details page, built from a server name or from either server row type.
 * Names starting with "$" get no href.
 */
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.Otter.WebApplication.Controls
{
    public class ServerButtonLink : ButtonLink
    {
        private ServerButtonLink(string href, string text) : base(href, text)
        {
            //check for expressions
            if (text?.StartsWith("$") == true)
            {
                this.Href = null;
            }

            this.Classes.Add("button");
        }

        public ServerButtonLink(Servers_Extended server) : this(server.Server_Name)
        {
        }

        public ServerButtonLink(Servers_Slim server) : this(server.Server_Name)
        {
        }

        public ServerButtonLink(string serverName) : this(ServerDetailsPage.BuildUrl(serverName), serverName)
        {
        }
    }
}
