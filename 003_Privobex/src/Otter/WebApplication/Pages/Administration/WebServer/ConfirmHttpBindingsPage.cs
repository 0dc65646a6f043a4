/*
 * Shows a modal confirmation page for changing the web server's HTTP and HTTPS bindings, with the
 * proposed settings read from a query string that BuildUrl produces. CreateChildControls adds a
 * warning with netsh commands from GetCommands when a port at or below 1024 or a specific hostname
 * is requested. It then adds a confirmation prompt with Save and Cancel buttons. Save writes the
 * URL list to the shared config, sets the redirection flag, reloads config, restarts the process
 * and closes the modal. If the config file cannot be written, it reloads config and reveals a
 * hidden error box instead.
 */
using System.Security.Cryptography.X509Certificates;
using Privobex.Configuration;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.WebServer;

[ModalPage]
[CanonicalUrl("/administration/web-server/edit-bindings/confirm")]
[PageTitle("Edit HTTP/HTTPS Bindings")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]

internal sealed class ConfirmHttpBindingsPage : OtterSimplePage
{
    /// <summary>
    /// Created hidden in CreateChildControls and made visible only by SaveConfigurationAsync when
    /// the config write throws UnauthorizedAccessException, so it must not be used before
    /// CreateChildControls runs.
    /// </summary>
    private InfoBox unauthorizedAccessWarning = null!;

    [QueryStringArgument]
    public bool HttpEnabled { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? HttpHostname { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? HttpPort { get; set; }
    [QueryStringArgument]
    public bool HttpsEnabled { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? HttpsHostname { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? HttpsPort { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool? HttpsRedirection { get; set; }

    /// <summary>
    /// Each value becomes a query-string argument named after its property, which is how the
    /// properties above get filled when the page loads; nulls are allowed for the optional ones.
    /// </summary>
    public static string BuildUrl(
        bool httpEnabled,
        bool httpsEnabled,
        string? httpHostname = null,
        int? httpPort = null,
        string? httpsHostname = null,
        int? httpsPort = null,
        bool? httpsRedirection = null
    ) => HttpArgumentProvider.BuildUrl<ConfirmHttpBindingsPage>(
        Arg(nameof(HttpEnabled), httpEnabled),
        Arg(nameof(HttpHostname), httpHostname),
        Arg(nameof(HttpPort), httpPort),
        Arg(nameof(HttpsEnabled), httpsEnabled),
        Arg(nameof(HttpsHostname), httpsHostname),
        Arg(nameof(HttpsPort), httpsPort),
        Arg(nameof(HttpsRedirection), httpsRedirection)
    );

    protected override void CreateChildControls()
    {
        // Missing ports fall back to 8624 for HTTP and 8625 for HTTPS, the same defaults used when
        // saving and building commands. For example, HTTP enabled on port 80 gives true, while
        // port 8624 gives false; port 1024 itself also counts.
        bool useWarning = (HttpEnabled && (HttpPort ?? 8624) <= 1024) || (HttpsEnabled && (HttpsPort ?? 8625) <= 1024);
        // Any hostname other than "*" counts, including a null hostname.
        bool useDocs = (HttpEnabled && HttpHostname != "*") || (HttpsEnabled && HttpsHostname != "*");

        if (useDocs || useWarning)
        {
            var infoBox = InfoBox.Warning(new H2("Server Configuration Required"));
            // When both conditions hold, only the hostname text is shown because it is tested
            // first.
            if (useDocs)
            {
                infoBox.Controls.Add(new P("When binding to a hostname, you'll need to add a manual binding prior to saving this configuration."));
            }
            else if (useWarning)
            {
                infoBox.Controls.Add(new P("When binding to a port below 1024, you'll need to either run the Otter Web Server as an administrator account or add a manual binding prior to saving this configuration."));
            }
            // GetCommands repeats the same port and hostname tests for each protocol, so the
            // listed commands match the conditions that raised this box.
            infoBox.Controls.Add(
                new P(
                    "To add the bindings, run:",
                    new Pre(
                        GetCommands()
                    )
                ),
                new P(
                    "To see a list of bindings or delete them, you can use the ",
                    new Element("code", "netsh http show"),
                    " and ",
                    new Element("code", "netsh http delete"),
                    " commands."
                )
            );
            this.MainContent.Add(infoBox);
        }

        // Added to the page on every render but hidden, so the postback handler only needs to set
        // Visible.
        this.unauthorizedAccessWarning = new InfoBox(
            InfoBoxType.Error,
            new H2("Unauthorized Access: Configuration not saved"),
            new P("The Integrated Web Server does not have write access to the Otter.config file.  Please add the modify permission and try again.")
        ) { Visible = false };

        this.MainContent.Add(
            this.unauthorizedAccessWarning,
            new InfoBox(InfoBoxType.Info, [
                new P("Saving this configuration will cause the web server to automatically restart and bind to the new configuration. Errors during binding may cause the web server to not start, and require you to log-in to the server to resolve. See ", PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"), " to learn more."),
                new P(new B("Are you sure you want to save this configuration?"))
            ]),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", this.SaveConfigurationAsync),
                new CloseModalButtonLink("Cancel")
            )
        );
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/administration/webserver/confirmhttpbindingspage.cs.css"));
        base.AddSideBySideResources();
    }

    private async Task SaveConfigurationAsync()
    {
        List<string> urls = [];
        if (HttpEnabled)
            urls.Add($"http://{HttpHostname}:{HttpPort ?? 8624}");
        if (HttpsEnabled)
            urls.Add($"https://{HttpsHostname}:{HttpsPort ?? 8625}");

        try
        {
            SharedConfig.UpdateConfigFile(file => file.WebServerUrls = urls);
            // A missing redirection choice is saved as false.
            OtterConfig.Web.UseHttpsRedirection = this.HttpsRedirection ?? false;
            // Reloads the settings so memory matches the file just written before the restart.
            SharedConfig.Initialize(true);

            RestartMan.RestartProcess();
            await Task.Delay(1000);

            this.CloseModalWindow();
        }
        catch (UnauthorizedAccessException)
        {
            // Reloads from the file so in-memory settings match what is actually stored after the
            // failed write.
            SharedConfig.Initialize(true);
            this.unauthorizedAccessWarning.Visible = true;
        }
    }

    private IEnumerable<string> GetCommands()
    {
        string userName =
            (Environment.UserDomainName is not null ? $"{Environment.UserDomainName}\\" : null)
            + Environment.UserName;

        // Each command ends with a newline so the commands stack on separate lines inside the Pre
        // block.
        if (this.HttpEnabled && ((this.HttpPort ?? 8624) <= 1024 || this.HttpHostname != "*"))
            yield return $"netsh http add urlacl url=http://{this.HttpHostname}:{this.HttpPort ?? 8624}/ user=\"{userName}\"\n";

        if (this.HttpsEnabled)
        {
            if ((this.HttpsPort ?? 8625) <= 1024 || this.HttpsHostname != "*")
                yield return $"netsh http add urlacl url=https://{this.HttpsHostname}:{this.HttpsPort ?? 8625}/ user=\"{userName}\"\n";

            // An sslcert command is produced only for a specific hostname, and only if the
            // configured certificate loads. The appid is a fresh GUID on every render, and the
            // triple braces put literal braces around it.
            if (this.HttpsHostname != "*")
            {
                X509Certificate2? certInstance = SharedConfig.LoadCertificate(SharedConfig.WebServerCertificate);
                try
                {
                    if (certInstance is not null)
                        yield return $"netsh http add sslcert hostnameport={this.HttpsHostname}:{this.HttpsPort ?? 8625} certhash={certInstance.Thumbprint} certstorename={SharedConfig.WebServerCertificate.Store} appid={{{Guid.NewGuid()}}}";
                }
                finally
                {
                    // Disposal sits in finally, so it also runs if enumeration stops right after
                    // the yield.
                    certInstance?.Dispose();
                }
            }
        }
    }
}
