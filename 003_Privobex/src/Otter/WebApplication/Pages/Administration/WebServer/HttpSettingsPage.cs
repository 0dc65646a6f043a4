/*
 * Builds a read-only admin page that summarises request logging, the configured HTTP and HTTPS
 * bindings and the TLS certificate, with modal links for editing. CreateChildControls splits the
 * configured URLs by scheme and validates the certificate once. Local functions then reuse those
 * lists, flags and error list to fill the table cells and warnings. Validation loads the
 * certificate from a file or a certificate store through LoadCertificate. It then proves the
 * private key works with ValidateCertificate and checks the validity dates and chain trust.
 * Optional query-string values can override the detected platform and the HA/load-balancing state.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Privobex.Agents;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.PrivobexLib;

namespace Privobex.Otter.WebApplication.Pages.Administration.WebServer;

[PageTitle("HTTP/S & Certificate Settings")]
[CanonicalUrl("/administration/web-server/http-settings")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed partial class HttpSettingsPage : OtterSimplePage
{
    /// <summary>
    /// When supplied, HaLbEnabled and IsLinux replace the values that CreateChildControls would
    /// otherwise detect.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool? IwsEnabled { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool? HaLbEnabled { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool? IsLinux { get; set; }

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<HttpSettingsPage>();

    /// <summary>
    /// Added to the page top when the configured certificate is the self-signed one. It takes
    /// precedence over the invalid-certificate warning.
    /// </summary>
    public static InfoBox GetSelfSignedWarningInfoBox()
    {
        return InfoBox.Warning([new H2("Otter is using a Self-signed Certificate"), new P(["This means that clients (i.e. browsers and command-line tools) will give certificate errors when connecting over HTTPS, unless the certificate is installed on each client computer. You should consider switching to an issued certificate. See ", PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"), " to learn more."])]);
    }

    /// <summary>
    /// Added when validation reports problems and the certificate is not the self-signed one.
    /// </summary>
    public static InfoBox GetInvalidCertWarningInfoBox()
    {
        return InfoBox.Warning([new H2("Otter's is using an Invalid Certificate"), new P(["Otter is currently using an invalid certificate; this will lead to errors in most clients (i.e. browsers and command-line tools) that connect over HTTPS. See ", PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"), " to learn more."])]);
    }

    protected override void CreateChildControls()
    {
        var layout = new ContentContainer();
        this.MainContent.Add(
            new OtterAdminBanner(this.Title, []),
            layout
        );

        // The query-string value wins; otherwise the running OS decides.
        var isLinux = this.IsLinux ?? OperatingSystem.IsLinux();
        // Without enterprise features this is always true, which hides the bindings table. For
        // example, if HasEnterpriseFeatures is false, then !false gives true. With enterprise
        // features it follows HighAvailabilityMode.
        var haLbConfigured = this.HaLbEnabled ?? (!Privobex.Otter.Licensing.LicensingInformation.HasEnterpriseFeatures || OtterConfig.Service.HighAvailabilityMode);
        // Each configured URL lands in exactly one list according to IsHttps. The list counts
        // drive the "disabled" cells and the multiple-bindings warning.
        var httpBindings = SharedConfig.WebServerUrls23.Where(u => !u.IsHttps).ToList();
        var httpsBindings = SharedConfig.WebServerUrls23.Where(u => u.IsHttps).ToList();

        var certificateGeneratedByOtter = false;
        Element? errors = null;
        // Validation runs only when a certificate is configured; otherwise both flags stay false
        // and errors stays null. A true result means problems were found.
        var certificateInvalid = SharedConfig.WebServerCertificate != null 
            && ValidateCertificateWithErrors(out errors, out certificateGeneratedByOtter);

        // The self-signed check comes first, so a self-signed certificate that also fails
        // validation shows only the self-signed warning.
        if (certificateGeneratedByOtter)
        {
            ((SimplePageControl)layout).Controls.Add(GetSelfSignedWarningInfoBox());
        }
        else if (certificateInvalid)
        {
            ((SimplePageControl)layout).Controls.Add(GetInvalidCertWarningInfoBox());
        }

        // Null counts as disabled, matching the edit modal's checkbox default.
        var enableRequestLogging = SharedConfig.EnableRequestLogging ?? false;

        ((SimplePageControl)layout).Controls.Add(new TwoColumnContainer(
            new TitledContainer(
                new TitledContainerHeading("Web Server Configuration", new A(ConfigureWebServerPage.BuildUrl(), "edit").ToModalLink()),
                new InfoBox(InfoBoxType.Information, [new P(["Otter is configured to use the ", new B("Integrated Web Server."),]), new P("HTTP/S Bindings can not be through the web UI on Linux.  To configure settings on Linux, see our ", PrivobexDocsLink.LinuxDocker("Linux installation guide"), " for more information.") { Visible = isLinux },]),
                new InfoBox(enableRequestLogging ? InfoBoxType.Warning : InfoBoxType.Information, [new P("HTTP request logging is currently ", new B(enableRequestLogging ? "enabled" : "disabled"), ".") , new Div(["Logs are stored at: ", new I(SharedConfig.GetRequestLoggingDirectory())]) { Visible = enableRequestLogging }])
            ),
            new TitledContainer(
                new TitledContainerHeading("HTTP/S Bindings", new A(EditHttpBindingsPage.BuildUrl(), "edit") { Visible = !isLinux }.ToModalLink(true)),
                GetHaHlAhTable(),
                new AhTable([
                    new AhTableRow(["HTTP Binding", GetHttpBindingTableCell()]),
                    new AhTableRow(["HTTPS Binding", GetHttpsBindingTableCell()]),
                    new AhTableRow(["Certificate", GetCertificateTableCell()]),
                ]) { Classes = { "bindings-table" }, Visible = !haLbConfigured }
            )
        ));

        // These local functions capture the lists, flags and errors computed above, so they only
        // work inside this method.
        object GetHttpBindingTableCell()
        {
            // With no HTTP URLs, a single warning cell spanning both columns replaces the list.
            if (httpBindings.Count == 0)
                return new AhTableCell(new InfoBlock("HTTP binding is disabled") { BlockType = InfoBlockType.Warning, Solid = false }) { ColumnSpan = 2 };
            // Each binding gets one line. A "*" host name adds a note, and every line gets the
            // HTTPS arrow when redirection is enabled globally.
            return new AhTableCell(httpBindings.Select(b => new Div([
                b.Url,
                new I(" (listen on any host name)") { Visible = b.HostName == "*" },
                new I(" → HTTPS") { Visible = OtterConfig.Web.UseHttpsRedirection },
            ])));
        }

        object GetHttpsBindingTableCell()
        {
            // Same layout as the HTTP cell but without the redirection note.
            if (httpsBindings.Count == 0)
                return new AhTableCell(new InfoBlock("HTTPS binding is disabled") { BlockType = InfoBlockType.Warning, Solid = false }) { ColumnSpan = 2 };
            return new AhTableCell(httpsBindings.Select(b => new Div([
                b.Url,
                new I(" (listen on any host name)") { Visible = b.HostName == "*" },
            ])));
        }

        object GetCertificateTableCell()
        {
            // Only the first HTTPS binding is examined. When there are several, GetHaHlAhTable
            // adds a warning above the table.
            var useable = httpsBindings.FirstOrDefault();
            if (useable == null)
                return new InfoBlock(["HTTPS binding is disabled", new Span()]) { BlockType = InfoBlockType.Warning, Solid = false };

            var wildcardHostName = useable?.HostName == "*";

            // Certificate details are shown only for a wildcard "*" binding; a specific host name
            // gets a note instead.
            if (!wildcardHostName)
                return new InfoBlock("Host name based bindings are managed directly on the server.") { BlockType = InfoBlockType.Warning, Solid = false };

            // Branches follow the same order LoadCertificate uses to find the certificate: file
            // path first, then thumbprint, then subject.
            if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.CertFile))
            {
                // The hidden errors div becomes a jQuery UI dialog when the page loads. A click
                // opens it only if the certificate is invalid; otherwise the click is cancelled.
                return new InfoBlock([
                    new FileInfo(SharedConfig.WebServerCertificate.CertFile).Name,
                    new Div(errors) { ID = "certificate-reason", Visible = errors != null },
                    new JavascriptBlock("$(document).ready(function(){$('#certificate-reason').dialog({autoOpen: false, dialogClass: 'help-modal', modal: true, title: 'Certificate Errors'});});") { Visible = errors != null }
                ])
                {
                    // The tooltip adds password and key-file notes. For example, an invalid
                    // password-protected file gives "Certificate is not a valid certificate, click
                    // for more information. Password protected. ".
                    BlockType = certificateInvalid ? InfoBlockType.Error : InfoBlockType.Success,
                    Title = (certificateInvalid ? "Certificate is not a valid certificate, click for more information. " : string.Empty) + GetCertificateDetailsString(),
                    Solid = false,
                    Attributes = { { "onclick", certificateInvalid ? "$('#certificate-reason').dialog('open');" : "return false;" } },
                    Classes = { certificateInvalid ? "invalid-certificate" : string.Empty }
                };
            }
            else if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Thumbprint))
            {
                // The certificate is shown as Location/Store/(Thumbprint: ...), with the same
                // dialog behaviour as the file branch.
                return new InfoBlock([
                    $"{SharedConfig.WebServerCertificate.Location}/{SharedConfig.WebServerCertificate.Store}/(Thumbprint: {SharedConfig.WebServerCertificate.Thumbprint})",
                    new Div(errors) { ID = "certificate-reason", Visible = errors != null },
                    new JavascriptBlock("$(document).ready(function(){$('#certificate-reason').dialog({autoOpen: false, dialogClass: 'help-modal', modal: true, title: 'Certificate Errors'});});") { Visible = errors != null }
                ])
                {
                    // Store certificates are flagged as errors when self-signed as well as when
                    // invalid; the self-signed title wins over the invalid one.
                    BlockType = certificateGeneratedByOtter || certificateInvalid ? InfoBlockType.Error : InfoBlockType.Success,
                    Title = certificateGeneratedByOtter? "Configured to use a self-signed certificate generated by Otter" : certificateInvalid ? "Certificate is not a valid certificate, click for more information." : null,
                    Solid = false,
                    Attributes = { { "onclick", certificateInvalid ? "$('#certificate-reason').dialog('open');" : "return false;" } },
                    Classes = { certificateInvalid ? "invalid-certificate" : string.Empty }
                };
            }
            else if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Subject))
            {
                // Reached only when neither a file nor a thumbprint is set, which matches
                // LoadCertificate's subject-name search.
                return new InfoBlock([
                    $"{SharedConfig.WebServerCertificate.Location}/{SharedConfig.WebServerCertificate.Store}/{SharedConfig.WebServerCertificate.Subject}",
                    new Div(errors) { ID = "certificate-reason", Visible = errors != null },
                    new JavascriptBlock("$(document).ready(function(){$('#certificate-reason').dialog({autoOpen: false, dialogClass: 'help-modal', modal: true, title: 'Certificate Errors'});});") { Visible = errors != null }
                ])
                {
                    BlockType = certificateGeneratedByOtter || certificateInvalid ? InfoBlockType.Error : InfoBlockType.Success,
                    Title = certificateGeneratedByOtter ? "Configured to use a self-signed certificate generated by Otter" : certificateInvalid ? "Certificate is not a valid certificate, click for more information." : null,
                    Solid = false,
                    Attributes = { { "onclick", certificateInvalid ? "$('#certificate-reason').dialog('open');" : "return false;" } },
                    Classes = { certificateInvalid ? "invalid-certificate" : string.Empty }
                };
            }
            else
            {
                // Reached when a wildcard HTTPS binding exists but no file, thumbprint or subject
                // is configured.
                return InfoBlock.Error("No certificate configured");
            }
        }

        // Returns an empty div unless HA/load-balancing applies or either scheme has more than one
        // binding. The HA/LB message wins when both apply.
        Div GetHaHlAhTable()
        {
            var box = new Div();

            if (haLbConfigured)
            {
                // When enterprise features are absent and HighAvailabilityMode is false,
                // haLbConfigured is still true and the text reads "Load Balancing".
                box.Controls.Add(InfoBox.Warning([new P("Otter is currently configured for " + (OtterConfig.Service.HighAvailabilityMode? "High Availability" : "Load Balancing") + "."), new P("HTTP/S bindings and certificates can be managed on each node individually. See ", PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"), " to learn more.")]));
            }
            else if (httpsBindings.Count > 1 || httpBindings.Count > 1)
            {
                // Triggered by more than one binding of either scheme, for example one HTTPS URL
                // plus two HTTP URLs.
                box.Controls.Add(InfoBox.Warning([new P("Otter is currently configured for multiple HTTPS bindings."), new P("HTTP/S bindings and certificates can be managed directly on the server.  See ", PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"), " to learn more.")]));
            }

            return box;
        }
    }

    /// <summary>
    /// Loads the configured certificate as the web server does and returns true when it is
    /// unusable: not found, without a usable private key, outside its validity dates, or not
    /// trusted. The reasons are listed in errors.
    /// </summary>
    private static bool ValidateCertificateWithErrors(out Element? errors, out bool certificateGeneratedByOtter)
    {
        // The caller must first check that a certificate is configured; CreateChildControls does
        // this before calling.
        var config = SharedConfig.WebServerCertificate!;
        // Counts as self-signed only when there is no certificate file and the subject equals the
        // fixed self-signed name. The thumbprint is not considered.
        certificateGeneratedByOtter = string.IsNullOrWhiteSpace(config.CertFile) && config.Subject == "OtterSelfSigned";
        var reasons = new List<string>();
        // Any exception while loading or checking, such as a missing store or a wrong password,
        // becomes one listed reason instead of failing the page.
        try
        {
            // Disposed when the try block ends, together with the chain below.
            using var certificate = LoadCertificate();
            if (certificate == null)
            {
                reasons.Add("The certificate was not found.");
            }
            else
            {
                // The key getter tries RSA, then ECDSA, then DSA. ValidateCertificate actually
                // uses that key, so a key that is present but unusable is reported.
                if (!certificate.HasPrivateKey || !ValidateCertificate(() => (AsymmetricAlgorithm?)certificate.GetRSAPrivateKey() ?? (AsymmetricAlgorithm?)certificate.GetECDsaPrivateKey() ?? certificate.GetDSAPrivateKey()!))
                    reasons.Add("The certificate's private key can not be used.");
                // Both the certificate dates and DateTime.Now are local time, so the comparison is
                // consistent.
                if (certificate.NotBefore > DateTime.Now || certificate.NotAfter < DateTime.Now)
                    reasons.Add($"The certificate is valid only from {certificate.NotBefore} to {certificate.NotAfter}.");
                // Every failing chain status adds its own trimmed message, so an untrusted
                // certificate can contribute several reasons.
                using var chain = new X509Chain();
                if (!chain.Build(certificate))
                    reasons.AddRange(chain.ChainStatus.Select(s => s.StatusInformation.Trim()));
            }
        }
        catch (Exception ex)
        {
            reasons.Add(ex.Message);
        }

        // Null when there are no reasons, which hides the errors div and its dialog script on the
        // page.
        errors = reasons.Count == 0 ? null : new Ul(reasons.Select(r => new Li(r)));
        // For example, a found certificate that is only expired yields one reason and returns
        // true.
        return reasons.Count > 0;
    }

    /// <summary>
    /// Returns null only when the store search finds nothing; file loading errors throw into the
    /// caller's catch.
    /// </summary>
    private static X509Certificate2? LoadCertificate()
    {
        var config = SharedConfig.WebServerCertificate!;
        if (!string.IsNullOrWhiteSpace(config.CertFile))
        {
            // Only a lowercase ".pem" suffix takes the PEM path. Other files load as a single
            // certificate without a password, or as PKCS#12 with one.
            if (config.CertFile.EndsWith(".pem"))
            {
                // A null KeyFile makes the PEM loaders read the private key from the certificate
                // file itself.
                return string.IsNullOrWhiteSpace(config.Password)
                    ? X509Certificate2.CreateFromPemFile(config.CertFile, config.KeyFile)
                    : X509Certificate2.CreateFromEncryptedPemFile(config.CertFile, config.Password, config.KeyFile);
            }

            return string.IsNullOrWhiteSpace(config.Password)
                ? X509CertificateLoader.LoadCertificateFromFile(config.CertFile)
                : X509CertificateLoader.LoadPkcs12FromFile(config.CertFile, config.Password);
        }

        // OpenExistingOnly makes a missing store throw instead of being created.
        using var store = new X509Store(config.Store, config.Location);
        store.Open(OpenFlags.OpenExistingOnly);
        // A thumbprint takes precedence over the subject. Subject-name search matches substrings,
        // and validOnly is false, so expired or untrusted matches are still returned for
        // validation to report.
        var found = string.IsNullOrWhiteSpace(config.Thumbprint)
            ? store.Certificates.Find(X509FindType.FindBySubjectName, config.Subject!, false)
            : store.Certificates.Find(X509FindType.FindByThumbprint, config.Thumbprint, false);
        // Prefers a certificate with a private key, then the latest expiry. For example, a keyless
        // match expiring later loses to a match with a key that expires sooner.
        return found.OrderByDescending(c => c.HasPrivateKey).ThenByDescending(c => c.NotAfter).FirstOrDefault();
    }

    /// <summary>
    /// Proves the private key is usable by actually exercising it, and disposes the key it
    /// receives. Crypto failures throw rather than return false.
    /// </summary>
    internal static bool ValidateCertificate(Func<AsymmetricAlgorithm> getPrivateKeyFunc)
    {
        using var algorithm = getPrivateKeyFunc();

        if (algorithm is RSA rsa)
        {
            // RSA is checked with an encrypt/decrypt round trip of a fixed short text using PKCS#1
            // padding.
            byte[] encrypted = rsa.Encrypt(UTF8Encoding.GetBytes("Test"), RSAEncryptionPadding.Pkcs1);
            byte[] decrypted = rsa.Decrypt(encrypted, RSAEncryptionPadding.Pkcs1);

            return UTF8Encoding.GetString(decrypted) == "Test";
        }

        if (algorithm is DSA dsa)
        {
            byte[] data = UTF8Encoding.GetBytes("Test");
            // DSA and ECDSA keys are checked by signing the same text with SHA-256 and verifying
            // the signature.
            byte[] signature = dsa.SignData(data, HashAlgorithmName.SHA256);
            return dsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }

        if (algorithm is ECDsa ecdsa)
        {
            byte[] data = UTF8Encoding.GetBytes("Test");
            byte[] signature = ecdsa.SignData(data, HashAlgorithmName.SHA256);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }

        // Any other algorithm type passes as long as a key object was returned.
        return algorithm != null;
    }

    /// <summary>
    /// Builds the tooltip suffix for the certificate cell. For example, with a password and KeyFile
    /// "certs/server.key" it gives "Password protected. Private keys are stored in server.key. ".
    /// </summary>
    internal static string GetCertificateDetailsString()
    {
        var details = string.Empty;

        if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.CertFile))
        {
            if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate.Password))
                details += "Password protected. ";

            if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate.KeyFile))
                details = details + "Private keys are stored in " + new FileInfo(SharedConfig.WebServerCertificate.KeyFile).Name + ". ";
        }
        else if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Subject) && SharedConfig.WebServerCertificate.AllowInvalid)
        {
            details += "Invalid Certificates are Allowed";
        }

        return details;
    }

    protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/administration/webserver/httpsettingspage.cs.css"));
}
