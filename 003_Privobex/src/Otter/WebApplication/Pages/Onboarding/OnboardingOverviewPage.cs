/*
 * Shows whether onboarding mode is on and a progress control, with links to recreate or download
 * the built-in demo scripts and configurations, and a list of demo servers with "delete all" and
 * "recreate" links. The shared OnboardingUtil instance supplies the server list and the progress
 * control, and its static methods do the asset work behind each ajax handler. Each action link
 * sets RefreshOnClose, so the page is rendered again once the handler returns and shows the new
 * state.
 */
using Privobex.Agents;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensions;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using static Privobex.Serialization.Persistence;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Onboarding;

[CanonicalUrl("/demo")]
[PageTitle("Otter Onboarding")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class OnboardingOverviewPage : OtterSimplePage
{
    public static string BuildUrl() => BuildUrlBase<OnboardingOverviewPage>();

    protected override void CreateChildControls()
    {
        // Built from this page; used below for the demo server list and the progress control.
        var onboardingUtil = new OnboardingUtil(this);
        // Both buttons call the same ToggleDemoMode handler, and their Visible settings are
        // opposite, so only one shows at a time. For example, if OnboardingDisabled is false, only
        // "Disable Onboarding" is visible, and clicking it flips the flag to true.
        var info = InfoBox.Info(
            new H2("Onboarding Mode is " + (OtterConfig.Onboarding.OnboardingDisabled ? "Disabled" : "Enabled")),
            new P("Otter is designed to provision your servers and manage configuration, which means you need to connect Otter to ", new I("other"), " servers before you really start seeing how it works. To help you learn and evaluate Otter, we've added some sample data and demonstration features that will let you explore most features (including configuration drift) without needing to configure real servers."),
            new P("Enabling or disabling the onboarding experience hides helper dialogs that will create this configuration for you."),
            new ActionButtonContainer(
                new ActionButtonLink(ActionHandlerDirective.Create(ToggleDemoMode), "Disable Onboarding")
                {
                    ConfirmationMessage = "Onboarding is automatically disabled once complete. Are you sure you want to disable onboarding?\n\nNote that this will not delete any demonstration configuration.",
                    RefreshOnClose = true,
                    Visible = !OtterConfig.Onboarding.OnboardingDisabled
                },
                new ActionButtonLink(ActionHandlerDirective.Create(ToggleDemoMode), "Re-enable Onboarding")
                {
                    ConfirmationMessage = "Onboarding is automatically disabled once complete. Re-enabling it may cause items to appear in the wrong order.\n\nAre you sure you want to re-enable onboarding?",
                    RefreshOnClose = true,
                    Visible = OtterConfig.Onboarding.OnboardingDisabled
                }
            )
        );

        var demoServers = new StyledTable()
        {
            Class = "demo-servers"
        };
        // Each server row has an icon, the name, and a popup link to its AhTerm page. The popup
        // target includes the server name, so each server gets its own named browser window.
        demoServers.Rows.AddRange(from s in onboardingUtil.GetDemoServers() select new StyledTableRow(new StyledTableCell(new Img("/Resources/Images/Icons/servericon.svg"), " "), s.Server_Name, new PopupHyperlink(AhTermPage.BuildUrl(s.Server_Name), "connect") { Target = "AhTerm" + s.Server_Name }));

        // Stacks the banner, the info box, the progress control, then two columns: the demo assets
        // on one side and the demo servers on the other.
        AhControls.Add(MainContent,
            new OtterBanner("Otter Demo & Onboarding Settings"),
            new ContentContainer(
                info,
                onboardingUtil.CreateOnboardingProgressControl(),
                new TwoColumnContainer(
                    new TitledContainer(
                        "Built-in Demonstration Assets",
                        new StyledTable(
                            new StyledTableRow("Basic PowerShell Script", new StyledTableCell(new ActionHyperLink(ActionHandlerDirective.Create(CreateDemoPsScript), "recreate") { RefreshOnClose = true }, " | ", new A(Ajax.GetUrl(OnboardingUtil.DownloadDemoPsScript), "download"))),
                            new StyledTableRow("Basic OtterScript Orchestration", new StyledTableCell(new ActionHyperLink(ActionHandlerDirective.Create(CreateDemoOtterScript), "recreate") { RefreshOnClose = true }, " | ", new A(Ajax.GetUrl(OnboardingUtil.DownloadDemoOtterScript), "download"))),
                            new StyledTableRow("demo-secure-ports OtterScript Configuration", new StyledTableCell(new ActionHyperLink(ActionHandlerDirective.CreateAsync(CreateSecurePortsRoleAsync), "recreate") { RefreshOnClose = true }, " | ", new A(Ajax.GetUrl(OnboardingUtil.DownloadSecurePortsConfiguration), "download"))),
                            new StyledTableRow("demo-profitcalc-app OtterScript Configuration", new StyledTableCell(new ActionHyperLink(ActionHandlerDirective.CreateAsync(CreateProfitCalcAppRoleAsync), "recreate") { RefreshOnClose = true }, " | ", new A(Ajax.GetUrl(OnboardingUtil.DownloadProtifCalcAppConfiguration), "download")))
                        )
                    ),
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Demo Servers",
                            new ActionHyperLink(ActionHandlerDirective.Create(DeleteDemoServers), "delete all") { RefreshOnClose = true },
                            " | ",
                            new ActionHyperLink(ActionHandlerDirective.Create(CreateDemoServers), "recreate") { RefreshOnClose = true }
                        ),
                        demoServers
                    )
                )
            )
        );
    }

    /// <summary>
    /// Writes back the opposite of the current value, so the result depends on the flag's state
    /// when it runs, not on which button label was clicked.
    /// </summary>
    [AjaxMethod]
    private static void ToggleDemoMode() => OtterConfig.Onboarding.OnboardingDisabled = !OtterConfig.Onboarding.OnboardingDisabled;

    [AjaxMethod]
    private static void CreateDemoPsScript() => OnboardingUtil.CreateDemoPsScript();
    [AjaxMethod]
    private static void CreateDemoOtterScript() => OnboardingUtil.CreateDemoOtterScript();

    /// <summary>
    /// The two flags choose which demo role is created: (true, false) for secure-ports here,
    /// (false, true) for profitcalc-app below.
    /// </summary>
    [AjaxMethod]
    private static Task CreateSecurePortsRoleAsync() => OnboardingUtil.CreateDemoRolesAsync(true, false);
    [AjaxMethod]
    private static Task CreateProfitCalcAppRoleAsync() => OnboardingUtil.CreateDemoRolesAsync(false, true);
    [AjaxMethod]
    private static void CreateDemoServers() => OnboardingUtil.CreateDemoServers();

    [AjaxMethod]
    private static void DeleteDemoServers()
    {
        // The && means only servers with a local agent have Agent_Configuration parsed. Among
        // those, a server is deleted only if its LocalAgent has DemoMode set. Any parse exception
        // is not caught here.
        var servers = DB.Servers_GetServersSlim(true).Where(s => s.HasLocalAgent() && Privobex.Serialization.Persistence.DeserializeFromPersistedObjectXml<LocalAgent>(s.Agent_Configuration).DemoMode);

        // Deletes each matching server by its Id, one call per server.
        foreach (var item in servers)
            DB.Servers_DeleteServer(item.Server_Id);
    }

    /// <summary>
    /// Adds the side-by-side stylesheet resource to this page.
    /// </summary>
    protected override void AddSideBySideResources() => IncludeClientResource(this.GetSideBySideStyleSheetResource());
}
