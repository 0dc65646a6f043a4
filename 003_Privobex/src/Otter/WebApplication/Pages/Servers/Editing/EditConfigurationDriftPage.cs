/*
 * Edits only the configuration drift setting of an existing server in a modal. The checkbox turns
 * detection on or off, and the remediation box picks how drift is handled. Saving writes the drift
 * code alone and leaves the other server fields to the data layer as nulls.
 */
using Privobex.Data;
using Privobex.Extensibility.Agents;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Otter.Licensing;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Option = Privobex.Web.Controls.SimpleHtml.Option;

namespace Privobex.Otter.WebApplication.Pages.Servers.Editing;

[ModalPage]
[PageTitle("Edit Configuration Drift Setting")]
[CanonicalUrl("/servers/edit/drift")]
[SecuredTaskRequired(OtterSecuredTask.Servers_Manage)]
internal sealed class EditConfigurationDriftPage : EditServerPageBase
{
    public static string BuildUrl(int serverId) => 
        HttpArgumentProvider.BuildUrl<EditConfigurationDriftPage>(Arg("ServerId", serverId));

    protected override void CreateChildControls()
    {
        // The page has nothing to edit without a stored server, so it closes immediately.
        if (this.Server == null)
        {
            this.CloseModalWindow();
            return;
        }

        // The agent is used only to decide whether to show the localhost note; a failed
        // deserialization leaves it null and hides that note.
        Agent agent = null;
        try
        {
            agent = Persistence.DeserializeFromPersistedObjectXml<Agent>(this.Server.Agent_Configuration, true);
        }
        catch
        {
        }

        // Drift is on whenever the stored code is anything but "N". The box is disabled when the
        // license does not support drift detection, and the warning box below explains why.
        var chkDetectDrift = new AhCheckboxInput("Detect configuration drift")
        {
            Checked = this.Server.RoutineConfigurationUsage_Code != "N",
            Disabled = !LicensingInformation.ConfigurationDriftSupported
        };

        // The codes stored for each remediation choice are "V", "M" and "A".
        var ddlDriftRemediation = new Select(
            new Option("Do not remediate (report only)", "V"),
            new Option("On-demand or scheduled remediation", "M"),
            new Option("Immediately upon detecting drift", "A")
        )
        {
            SelectedValue = this.Server.RoutineConfigurationUsage_Code
        };

        var callBack = new PostBackButtonLink("Save", () =>
        {
            // An unchecked box saves "N" whatever the dropdown shows; checked with "M" saves "M".
            // Environments, agent configuration and the active flag are passed as null, which the
            // base page's comment notes keeps stored environments.
            DB.Servers_CreateOrUpdateServer(
                Server_Name: this.Server.Server_Name, 
                RoutineConfigurationUsage_Code: chkDetectDrift.Checked ? ddlDriftRemediation.SelectedValue : "N", 
                EnvironmentIds_Csv: null, 
                Agent_Configuration: null, 
                Active_Indicator: null, 
                Server_Id: this.ServerId
            );
            this.CloseModalWindow();
        });

        // The localhost caution shows only for a local agent that is not in demo mode.
        this.MainContent.Add(
            InfoBox.Info(
                new P("When server roles are assigned to this server, Otter can use those server roles' OtterScript Configurations to collect and compare this server's current (actual) configuration against the desired configuration (defined by the server roles), and report any differences as \"drift\"."),
                new P(new B("Detecting configuration drift is not recommended on localhost."), " This is the server Otter is running on.")
                {
                    Visible = agent is LocalAgent la && !la.DemoMode
                }
            ),

            new InfoBox(InfoBoxType.Warning, "Configuration Drift Detection is not supported on Otter Basic")
            {
                Visible = !LicensingInformation.ConfigurationDriftSupported
            },

            new SlimFormField("Server:", this.Server.Server_Name),
            new SlimFormField("Configuration drift:", chkDetectDrift),
            new Hideable(new SlimFormField("Drift remediation:", ddlDriftRemediation)).Add(Hideable.ShowIfChecked(chkDetectDrift)),
            new ActionButtonContainer(
                callBack,
                new CloseModalButtonLink
                {
                    InnerText = "Close"
                }
            )
        );
    }
}
