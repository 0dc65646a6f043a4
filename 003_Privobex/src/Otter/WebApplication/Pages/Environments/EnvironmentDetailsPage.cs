/*
 * Shows one environment, found by the EnvironmentName query argument; an unknown name raises
 * HttpArgumentException. It counts credentials whose Environment_Id matches, chooses a drift or
 * success box from ConfigurationState_Code, and lays out a banner, the sync warning, a details
 * table beside a variable summary, and a table of descendant environments. Links lead to filtered
 * server and role lists, the credentials list, the parent environment (this page again) and the
 * edit modal.
 */
using System.Linq;
using Privobex.Otter.Data;
using Privobex.Otter.Environments;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Controls.Variables;
using Privobex.Otter.WebApplication.Pages.Credentials;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Otter.WebApplication.Pages.ServerRoles;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Security;

namespace Privobex.Otter.WebApplication.Pages.Environments
{
    [PageTitle("Environment Details")]
    [CanonicalUrl("/environments/environment")]
    internal sealed class EnvironmentDetailsPage : OtterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public string EnvironmentName { get; set; }

        public static string BuildUrl(string environmentName)
        {
            return HttpArgumentProvider.BuildUrl<EnvironmentDetailsPage>(Arg("EnvironmentName",  environmentName));
        }

        protected override void CreateChildControls()
        {
            // The lookup is by name with a null id, the reverse of the edit page, which looks up
            // by id.
            var env = DB.Environments_GetEnvironment(null, this.EnvironmentName);
            if (env == null)
                throw new HttpArgumentException("EnvironmentName", "Environment \"" + this.EnvironmentName + "\" not found");
            
            // The query is deferred, so each Count() below enumerates
            // DB.Credentials_GetCredentials() and filters it again.
            var credentials = from e in DB.Credentials_GetCredentials()
                              where e.Environment_Id == env.Environment_Id
                              select e;

            // Only the code "D" selects the drift warning; any other value, including null, shows
            // the all-current message.
            var statusBox = env.ConfigurationState_Code == "D" ? InfoBox.Warning("At least one server configuration in this environment has drifted.") : InfoBox.Success("All server configurations in this environment are current.");
            // A root environment shows "-". Otherwise the parent's name links back to this page
            // through BuildUrl. The object cast lets both branches of the conditional share one
            // type.
            var parentEnvironment = env.Parent_Environment_Id == null ? (object)"-" : new A(env.Parent_Environment_Name) { Href = BuildUrl(env.Parent_Environment_Name) };
            // Zero credentials shows "-". Otherwise the count links to the credentials list, and
            // the link is visible only when the user may manage credentials scoped to this
            // environment's id.
            var environmentCredentials = credentials.Count() <= 0 ? (object)"-" : new A(credentials.Count()) { Href = ListSecureCredentialsPage.BuildUrl(), Visible = WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_Manage, env.Environment_Id) && credentials.Count() > 0 };

            // The edit link is hidden when InfrastructureSync is enabled or the user lacks
            // Environments_Manage. The child table is built from env itself, while the list page
            // passes null.
            this.MainContent.Add(
                new OtterBanner(env.Environment_Name)
                {
                    { "Environments", ListEnvironmentsPage.BuildUrl() }
                },
                new ContentContainer(

                    statusBox,

                    new InfrastructureSyncWarningBox(),

                    new TwoColumnContainer(
                        new TitledContainer(
                            new TitledContainerHeading(
                                "Details",
                                new ModalHyperLink
                                {
                                    InnerText = "edit",
                                    Href = EditEnvironmentPage.BuildUrl(env.Environment_Id),
                                    Visible = WebUserContext.CanPerformTask(OtterSecuredTask.Environments_Manage) && !OtterConfig.InfrastructureSync.Enabled
                                }
                            ),
                            new StyledTable(
                                new StyledTableRow("Name:", env.Environment_Name),
                                new StyledTableRow("Servers:", new A(env.Servers_Count) { Href = ListServersPage.BuildUrl(environmentId: env.Environment_Id) }),
                                new StyledTableRow("Roles:", new A(env.Roles_Count) { Href = ListServerRolesPage.BuildUrl(env.Environment_Id) }),
                                new StyledTableRow("Credentials:", environmentCredentials),
                                new StyledTableRow("Parent Environment:", parentEnvironment)
                            )
                        ),

                        new VariableSummary(new OtterContext(environmentId: env.Environment_Id))

                    ),

                    new H2("Child Environments"),
                    new BorderBox(new DescendantEnvironmentsTable(env))
                )
            );
        }

        /// <summary>
        /// The explicit interface implementation has an empty body.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
