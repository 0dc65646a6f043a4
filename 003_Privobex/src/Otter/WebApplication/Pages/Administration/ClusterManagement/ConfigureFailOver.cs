/*
 * Edits the failover heartbeat and stale-timer settings in a modal. Both inputs are pre-filled
 * from OtterConfig.Service and marked for integer validation. The save postback writes both values
 * back to that configuration and then closes the modal.
 */
using Privobex.Otter.Web;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.ClusterManagement;

[ModalPage]
[PageTitle("Configure Failover")]
[CanonicalUrl("/administration/cluster/configure-failover")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ConfigureFailOver : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureFailOver>();

    protected override void CreateChildControls()
    {
        // The stale timer is in minutes and the heartbeat in seconds, matching the field labels
        // below.
        var txtStaleMinutes = new AhTextInput { Value = OtterConfig.Service.FailoverStaleTimer.ToString(), Type = ValidationType.Integer };
        var txtHeartbeat = new AhTextInput { Value = OtterConfig.Service.FailoverHeartbeat.ToString(), Type = ValidationType.Integer };
        var btnSave = new PostBackButtonLink("Save Configuration", () =>
        {
            // When AH.ParseInt returns null for an entry, the default named in the info text (5
            // minutes or 30 seconds) is written instead of the previous value. For example, an
            // unparsable stale field with a heartbeat of 60 stores 5 and 60.
            OtterConfig.Service.FailoverStaleTimer = AH.ParseInt(txtStaleMinutes.Value) ?? 5;
            OtterConfig.Service.FailoverHeartbeat = AH.ParseInt(txtHeartbeat.Value) ?? 30;
            this.CloseModalWindow(true);
        });

        AhControls.Add(
            this.MainContent,
            new InfoBox(
                InfoBoxType.Info,
                "When High Availability mode is enabled, if the primary service node doesn't register a heartbeat after so many minutes, another service node ",
                "will take its place. You can change the default of 30 seconds / 5 minutes if you find failovers occurring too frequently. Lower than these values is not recommended."
            ),
            new SlimFormField(
                "Heartbeat (seconds):",
                txtHeartbeat
            ),
            new SlimFormField(
                "Stale timer (minutes):",
                txtStaleMinutes
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink(),
                btnSave
            )
        );
    }
}
