/*
 * Shows a modal form that edits the web server's HTTP request-logging settings, writes them to the
 * shared config file and then restarts the process. The checkbox and directory input are read back
 * inside the Save postback handler. The directory field is shown only while the checkbox is
 * checked. On Linux both inputs are hidden, and a note explains that logging is set through an
 * environment variable instead.
 */
using Privobex.Configuration;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.WebServer;

partial class HttpSettingsPage
{
    [PageTitle("Web Server Settings")]
    [CanonicalUrl("/administration/web-server/http-settings/configure")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    [ModalPage()]
    internal sealed class ConfigureWebServerPage : OtterSimplePage
    {
        /// <summary>
        /// Produces the URL that the parent settings page opens as a modal from its "edit" link.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureWebServerPage>();

        protected override void CreateChildControls()
        {
            // A null config value shows as unchecked. The checkbox is hidden on Linux because the
            // info box below routes that setting through an environment variable.
            var chkHttpRequestLogging = new AhCheckboxInput("Enable HTTP request logging")
            {
                Checked = SharedConfig.EnableRequestLogging ?? false,
                Visible = !OperatingSystem.IsLinux()
            };

            // The placeholder only hints at the default directory for the current OS: a fixed path
            // on Linux, or a Logs folder under the common application-data directory elsewhere.
            var txtHttpRequestLogsDirectory = new AhTextInput()
            {
                Value = SharedConfig.RequestLoggingDirectory,
                Placeholder = OperatingSystem.IsLinux() ? "/var/otter/logs" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Otter", "Logs")
            };

            // Hideable.ShowIfChecked ties the path field's visibility to the logging checkbox.
            this.MainContent.Add(
	            new InfoBox(InfoBoxType.Information, [new P("Saving this configuration will cause the web server to automatically restart. "), new P(new B("Are you sure you want to save this configuration?"))]),
                new SlimFormField((LiteralHtml)"HTTP Request Logging", [
		                chkHttpRequestLogging,
		                new InfoBox(InfoBoxType.Information, ["HTTP Request logging must be set using the ", new Element("code", "ENABLE_REQUEST_LOGGING"), " environment variable in Docker."]) { Visible = OperatingSystem.IsLinux() },
		                new Div("See our ", PrivobexDocsLink.HttpRequestLogging("HTTP Request Logging"), " documentation for more information.") { Class = "note", Style = "margin-top: 5px;" }
	                ]
                ),
                new Hideable(
                    new SlimFormField((LiteralHtml)"HTTP Log File Path", txtHttpRequestLogsDirectory) { Visible = !OperatingSystem.IsLinux() }
                ) { Hideable.ShowIfChecked(chkHttpRequestLogging) }
            );

            this.MainContent.Add(
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", async () =>
                    {
                        // The file is updated before the restart is requested, so the restarted
                        // process reads the new values.
                        SharedConfig.UpdateConfigFile(config =>
                        {
                            config.EnableRequestLogging = chkHttpRequestLogging.Checked;
                            // A blank field is stored as null, which clears the setting instead of
                            // keeping an empty path.
                            config.RequestLoggingDirectory = AH.NullIf(txtHttpRequestLogsDirectory.Value, string.Empty);
                        });

                        // The restart is requested first, and the handler waits one second before
                        // closing the modal.
                        RestartMan.RestartProcess();
                        await Task.Delay(1000);
                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
