/*
 * Serves as the shared base for server-role pages. It looks up the role named in the query string
 * from the database, rejects names that don't match a role, and builds a common layout: a banner,
 * two tabs, onboarding controls and a configuration-status box, followed by content supplied by
 * the subclass. The status box shows one message and one set of actions. It chooses them from the
 * role's server count, whether a desired-configuration raft item exists, and the codes of the
 * latest collection and remediation runs. The status box, the onboarding block and any elements a
 * subclass adds are registered for partial AJAX refresh. The re-check action asks the service
 * messenger to start a configuration run for the role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Licensing;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Otter.WebApplication.Pages.Scripts;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Otter.WebApplication.Security;

namespace Privobex.Otter.WebApplication.Pages.ServerRoles;

internal abstract class ServerRolePageBase : OtterSimplePage, IScopedByEnvironments
{
    /// <summary>
    /// Both lookups are lazy, so each database query runs at most once per page instance, and only
    /// when its value is first read.
    /// </summary>
    private readonly Lazy<IList<ServerRolesEnvironments_Merged>> getServerRoleEnvironments;
    private readonly Lazy<ServerRoles_Extended> getServerRole;

    public ServerRolePageBase()
    {
        // ServerRoleName is read when the value is first requested, not here, so the query-string
        // binding has already filled it by then.
        this.getServerRole = new Lazy<ServerRoles_Extended>(() => DB.ServerRoles_GetServerRole(null, this.ServerRoleName));
        // This query reads ServerRole.ServerRole_Id, so it forces the role lookup first and
        // depends on InitializeAsync having confirmed that the role exists.
        this.getServerRoleEnvironments = new Lazy<IList<ServerRolesEnvironments_Merged>>(() => DB.ServerRoles_GetServerRolesEnvironments(null, this.ServerRole.ServerRole_Id));
    }

    [QueryStringArgument]
    public string ServerRoleName { get; set; }

    public ServerRoles_Extended ServerRole => this.getServerRole.Value;

    /// <summary>
    /// Yields one environment id per merged row, in the order the query returns them.
    /// </summary>
    public IEnumerable<int> EnvironmentIds => this.getServerRoleEnvironments.Value.Select(e => e.Environment_Id);

    protected override Task InitializeAsync()
    {
        // Checked before base initialization, so an unknown name fails as an argument error that
        // names ServerRoleName, before any control-building code uses the role.
        if (this.ServerRole == null)
            throw new HttpArgumentException(nameof(this.ServerRoleName), $"Server role \"{this.ServerRoleName}\" not found.");

        return base.InitializeAsync();
    }

    /// <summary>
    /// Hook for subclasses to add elements that are re-rendered together with the status box; the
    /// default adds nothing.
    /// </summary>
    protected virtual IEnumerable<Element> GetAdditionalElementsToAjaxRefresh() => [];

    protected override void CreateChildControls()
    {
        // The onboarding controls are wrapped in one Div, so the same element can sit in the page
        // content and also be registered for refresh.
        var onboardingElements = new Div(new OnboardingUtil(this).CreateOnboardingControls());

        // The flag is true only on the collected-configuration page, where the "View Drifted
        // Configuration" link would point back to the current page.
        var configurationStatus = new ServerRoleConfigurationStatus(this.ServerRole, this is ServerRoleCollectedConfigurationPage);

        // The status box, the onboarding block and the subclass elements are registered as one
        // set, so they refresh together.
        var onboardingRefresher = new PartialRenderSetRegistration([configurationStatus, onboardingElements, .. this.GetAdditionalElementsToAjaxRefresh()]);

        AhControls.Add(this.HeadContent, onboardingRefresher, new AjaxRefreshElementScript(configurationStatus));

        var controls = this.MainContent;
        var banner = new OtterBanner(this.Title) { { "Server Roles", ListServerRolesPage.BuildUrl() },
                                                   { this.ServerRoleName, ServerRoleDetailsPage.BuildUrl(this.ServerRoleName) } };

        var tabs = new UnderlinedTabs(
            new Tab(new A(ServerRoleDetailsPage.BuildUrl(this.ServerRoleName), "Overview"), this is ServerRoleDetailsPage),
            new Tab(new A(ServerRoleCollectedConfigurationPage.BuildUrl(this.ServerRoleName), "Current Configuration"), this is ServerRoleCollectedConfigurationPage)
        )
        {
            // The tabs are hidden under the same licensing flag that leaves the status box empty.
            Visible = LicensingInformation.ConfigurationDriftSupported
        };

        // Order on the page: onboarding, tabs, status box, then the subclass's main content.
        controls.Add(banner, new ContentContainer([onboardingElements, tabs, configurationStatus, this.BuildMainContentControls()]));
        this.Title = $"{this.ServerRoleName} {this.Title}";
    }

    /// <summary>
    /// Hook for subclasses to supply the page body; the default is empty.
    /// </summary>
    protected virtual IEnumerable<ISimpleControl> BuildMainContentControls() => [];

    /// <summary>
    /// A Div whose content is chosen once, in the constructor, by checking the role's state in a
    /// fixed order; the first matching case returns or ends the chain.
    /// </summary>
    private sealed class ServerRoleConfigurationStatus : Div
    {
        public ServerRoleConfigurationStatus(ServerRoles_Extended role, bool hideViewConfig)
        {
            // Without licensing the Div stays empty, but it is still placed on the page and
            // registered for refresh.
            if (!LicensingInformation.ConfigurationDriftSupported)
                return;

            var contextText = new P();
            var actions = new ActionButtonContainer();
            var box = new InfoBox(contextText, actions);

            this.Controls.Add(box);

            // Falls back to the default raft name when the role has none; the item identifies the
            // role's desired-configuration entry in that raft.
            var validationItem = new RaftItemId(new RaftId(AH.CoalesceString(role.Raft_Name, RaftRepository2.DefaultName)), RaftItemType.ServerRole, role.ServerRole_Name);
            // A null server count counts as zero, and this case takes priority over every
            // configuration state below.
            if (role.Servers_Count.GetValueOrDefault() == 0)
            {
                box.BoxType = InfoBoxType.Default;
                contextText.Controls.Add("No servers have been assigned to this role yet.");
                actions.Controls.Add(
                    new MultiButtonLink(
                        new ModalHyperLink(AssignServersPage.BuildUrl(role.ServerRole_Id), "Assign Servers") { UpdateOnClose = box },
                        new PopupHyperlink(ScriptEditorHandler.BuildUrl(role), "Edit Desired Configuration")
                    )
                );
                return;
            }

            // Reached only when the role has at least one server assigned.
            if (!Privobex.Otter.Rafts.RaftItems.GetItem(validationItem, null).Exists)
            {
                box.BoxType = InfoBoxType.Default;
                contextText.Controls.Add("No desired configuration has been specified.");
                actions.Controls.Add(
                    new MultiButtonLink(
                        new PopupHyperlink(ScriptEditorHandler.BuildUrl(role), "Edit Desired Configuration")
                    )
                );
                return;
            }

            // The order of these checks decides which message wins: a collection error, then a
            // running remediation, a running collection, server errors, and last the configuration
            // state codes.
            if (role.LatestCollection_ExecutionStatus_Code == "E")
            {
                box.BoxType = InfoBoxType.Danger;
                contextText.Controls.Add("The latest configuration collection ", new A(ExecutionDetailsPage.BuildUrl(role.LatestCollection_Execution_Id.Value), "had an error"), ".");
                actions.Controls.Add(
                    new MultiButtonLink(
                        new ActionHyperLink(ActionHandlerDirective.CreateAsync(CheckConfiguration, role.ServerRole_Id), "Re-check Configuration") { UpdateOnClose = box},
                        new PopupHyperlink(ScriptEditorHandler.BuildUrl(role), "Edit Desired Configuration")
                    )
                );
            }
            else if (role.LatestRemediation_ExecutionRunState_Code == "X")
            {
                box.BoxType = InfoBoxType.Default;
                // While a run is in progress, the box gets a refresh interval of 1000 so its
                // status updates without a reload; no action buttons are offered in this state.
                box.Attributes["data-ahrefresh-interval"] = "1000";
                contextText.Controls.Add(new InfoBlock("Configuration is currently ", new A(ExecutionDetailsPage.BuildUrl(role.LatestRemediation_Execution_Id.Value), "being remediated"), " for this role.")
                {
                    Solid = false,
                    BlockType = InfoBlockType.Information,
                });
            }
            else if (role.LatestCollection_ExecutionRunState_Code == "X")
            {
                box.BoxType = InfoBoxType.Default;
                box.Attributes["data-ahrefresh-interval"] = "1000";
                contextText.Controls.Add(new InfoBlock("Configuration is currently ", new A(ExecutionDetailsPage.BuildUrl(role.LatestCollection_Execution_Id.Value), "being collected"), " for this role.")
                {
                    Solid = false,
                    BlockType = InfoBlockType.Information,
                });
            }
            else if ((bool)role.ServerCollectionError_Indicator)
            {
                box.BoxType = InfoBoxType.Danger;
                contextText.Controls.Add(new A(ListServersPage.BuildUrl(serverRoleId: role.ServerRole_Id), "One or more assigned servers"), " had an error while checking configuration");
                actions.Controls.Add(
                    new MultiButtonLink(
                        new ActionHyperLink(ActionHandlerDirective.CreateAsync(CheckConfiguration, role.ServerRole_Id), "Re-check Configuration") { UpdateOnClose = box },
                        new PopupHyperlink(ScriptEditorHandler.BuildUrl(role), "Edit Desired Configuration")
                    )
                );
            }
            else if (role.ConfigurationState_Code == "C")
            {
                box.BoxType = InfoBoxType.Success;
                contextText.Controls.Add("All servers report that ", new A(ServerRoleCollectedConfigurationPage.BuildUrl(role.ServerRole_Name), "configuration is current"), " for this role.");
                actions.Controls.Add(
                    new MultiButtonLink(
                        new ActionHyperLink(ActionHandlerDirective.CreateAsync(CheckConfiguration, role.ServerRole_Id), "Re-check Configuration") { UpdateOnClose = box },
                        new PopupHyperlink(ScriptEditorHandler.BuildUrl(role), "Edit Desired Configuration")
                    )
                );
            }
            else if (role.ConfigurationState_Code == "D")
            {
                // Drift with a pending remediation uses Attention instead of Warning and adds a
                // sentence saying so.
                box.BoxType = (bool)role.PendingRemediation_Indicator ? InfoBoxType.Attention : InfoBoxType.Warning;
                contextText.Controls.Add(new A(ListServersPage.BuildUrl(serverRoleId: role.ServerRole_Id), "One or more assigned servers"), " have reported drift while checking configuration. ");
                if ((bool)role.PendingRemediation_Indicator)
                    contextText.Controls.Add("However, this role is pending remediation.");

                var links = new MultiButtonLink();
                // The remediate link appears only when the count is above zero; a null count
                // compares as false and hides it.
                if (role.Remediable_Servers_Count > 0)
                    links.AddLink(new ModalHyperLink(CreateRemediatingJobPage.BuildUrl(serverRoleId: role.ServerRole_Id), "Remediate Drift"));
                // Omitted on the collected-configuration page itself.
                if (!hideViewConfig)
                    links.AddLink(new A(ServerRoleCollectedConfigurationPage.BuildUrl(role.ServerRole_Name), "View Drifted Configuration"));
                links.AddLink(new PopupHyperlink(ScriptEditorHandler.BuildUrl(role), "Edit Desired Configuration"));
                links.AddLink(new ActionHyperLink(ActionHandlerDirective.CreateAsync(CheckConfiguration, role.ServerRole_Id), "Re-check Configuration") { UpdateOnClose = box });
                actions.Controls.Add(links);
            }
            else if (role.ConfigurationState_Code == "U")
            {
                box.BoxType = InfoBoxType.Attention;
                contextText.Controls.Add("Configuration has not been collected for all servers to this role.");
                actions.Controls.Add(
                    new MultiButtonLink(
                        new ActionHyperLink(ActionHandlerDirective.CreateAsync(CheckConfiguration, role.ServerRole_Id), "Check Configuration") { UpdateOnClose = box },
                        new PopupHyperlink(ScriptEditorHandler.BuildUrl(role), "Edit Desired Configuration")
                    )
                );
            }
        }

        /// <summary>
        /// Invoked from the action links with the role id; each link sets UpdateOnClose to the box,
        /// so the box is re-rendered after the trigger.
        /// </summary>
        [AjaxMethod]
        private static Task CheckConfiguration(int serverRoleId)
        {
            return OtterServiceMessenger.TriggerRoutineConfigurationRunnerAsync(serverRoleId: serverRoleId);
        }
    }
}
