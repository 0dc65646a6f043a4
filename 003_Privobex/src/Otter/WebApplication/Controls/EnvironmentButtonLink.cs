/*
 * Builds a grey button link to an environment's details page from any of several environment row
 * types or from a plain name; every public constructor reduces to the name. A name beginning with
 * '$' has its Href cleared, so that button does not navigate anywhere.
 */
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Pages.Environments;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.Otter.WebApplication.Controls;

public class EnvironmentButtonLink : ButtonLink
{
    private EnvironmentButtonLink(string href, string text) 
        : base(href, text)
    {
        if (text?.StartsWith('$') == true)
            this.Href = null;

        this.Classes.Add("grey");
    }
    public EnvironmentButtonLink(Environments_Extended environment)
        : this(environment.Environment_Name)
    {
    }
    public EnvironmentButtonLink(Environments_Slim environment)
        : this(environment.Environment_Name)
    {
    }
    public EnvironmentButtonLink(ServerRolesEnvironments_Merged environment)
        : this(environment.Environment_Name)
    {
    }
    public EnvironmentButtonLink(string environmentName)
        : this(EnvironmentDetailsPage.BuildUrl(environmentName), environmentName)
    {
    }
}
