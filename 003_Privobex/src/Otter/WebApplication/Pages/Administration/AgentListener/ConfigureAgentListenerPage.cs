/*
 * Renders the modal form that edits the agent listener settings held in OtterConfig.Agents: an
 * enabled flag, a port and a certificate thumbprint. The fields start from the current config
 * values. The Save postback writes them back and then closes the modal so the dashboard that
 * opened it can refresh.
 */
using Privobex.Otter.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

using ActionButtonContainer = Privobex.Web.Controls.Layout.ActionButtonContainer;

namespace Privobex.Otter.WebApplication.Pages.Administration.AgentListener;

[ModalPage]
[PageTitle("Configure Agent Listener")]
[CanonicalUrl("/administration/agent-listener/config")]
[Privobex.Security.SecuredTaskRequired(Privobex.Security.OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ConfigureAgentListenerPage : OtterSimplePage
{
    public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ConfigureAgentListenerPage>();

    protected override void CreateChildControls()
    {
        var chkEnabled = new AhCheckboxInput
        {
            LabelText = "Listen for connections",
            Checked = OtterConfig.Agents.ListenerEnabled
        };

        // The thumbprint is marked Required, but the Hideable below shows it only while the
        // Enabled box is checked.
        var txtThumbprint = new AhTextInput
        {
            Value = OtterConfig.Agents.ListenerCertificateThumbprint,
            Required = true,
            Placeholder = "SHA1 hash of the installed certificate"
        };

        // The port field is validated as a positive integer, which is the form int.Parse reads on
        // save.
        var txtPort = new AhTextInput
        {
            Value = OtterConfig.Agents.ListenerPort.ToString(),
            Type = ValidationType.PositiveInteger
        };

        // Hideable.ShowIf ties the port and thumbprint fields to the checkbox's checked state, so
        // they appear only when the listener is being enabled.
        this.MainContent.Add(
            InfoBox.Info(
                "Configuring Otter to listen for Privobex Agents requires that an open port and a certificate to be installed, ",
                "See the ",
                PrivobexDocsLink.Agents("Agents Documentation"),
                " to learn more."
            ),
            new SlimFormField("Enabled:", chkEnabled),
            new Hideable(
                new Div(
                    new SlimFormField("Listen on port:", txtPort),
                    new SlimFormField("Certificate thumbprint:", txtThumbprint)
                )
            ) { Hideable.ShowIf(chkEnabled, "checked") },
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // Turning the listener off only clears the flag. The stored port and
                        // thumbprint stay as they were for the next time it is enabled.
                        if (chkEnabled.Checked)
                        {
                            // Surrounding whitespace is trimmed from the thumbprint.
                            // ListenerEnabled is written last, so if the port fails to parse, the
                            // flag keeps its earlier value.
                            OtterConfig.Agents.ListenerCertificateThumbprint = txtThumbprint.Value.Trim();
                            OtterConfig.Agents.ListenerPort = int.Parse(txtPort.Value);
                            OtterConfig.Agents.ListenerEnabled = true;
                        }
                        else
                        {
                            OtterConfig.Agents.ListenerEnabled = false;
                        }

                        // Closing the modal returns to the dashboard, whose opening button is set
                        // to refresh on close.
                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
