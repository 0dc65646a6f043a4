/*
 * Lets an administrator choose where the integrated web server gets its TLS certificate: none, a
 * Windows certificate store entry, a certificate and key file pair, or a newly generated
 * self-signed certificate. CreateChildControls builds one option dropdown whose value shows one of
 * three hideable panels, and each field starts from the saved SharedConfig.WebServerCertificate.
 * The Subject picker lists usable certificates for the chosen location and store, loading each
 * store once into a per-page cache. Save writes a single replacement certificate setting, reloads
 * configuration and redirects to the bindings page; a write-permission failure instead reloads and
 * shows an error box.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Privobex.Configuration;
using Privobex.Diagnostics;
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

namespace Privobex.Otter.WebApplication.Pages.Administration.WebServer
{
    [ModalPage]
    [CanonicalUrl("/administration/web-server/change-certificate")]
    [PageTitle("Update SSL Certificate")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed partial class ChangeCertificatePage : OtterSimplePage
    {
        /// <summary>
        /// Cache of subject names keyed by "Location:Store" text, filled lazily through GetOrAdd
        /// with GetCertificatesForStore. A store is opened at most once per page instance, so
        /// certificates added later appear only after the page is reloaded.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<string>> certificates = new();
        private readonly ConcurrentDictionary<string, List<string>> stores = new();

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ChangeCertificatePage>();

        /// <summary>
        /// Every control is created here, and the Save closure captures them, so it reads their
        /// posted values when the button is clicked.
        /// </summary>
        protected override void CreateChildControls()
        {
            // The certificate file option is hidden when any configured URL binds a host name
            // other than "*".
            bool hasHostnameBinding = HasHostnameBinding();

            var ddlCertificateStorage = new Select(
                new Option("None", string.Empty),
                new Option("Windows Certificate Store", "store"),
                new Option("Certificate File", "file") { Visible = !hasHostnameBinding },
                new Option("Use Self-Signed", "self")
            );
            // A saved Subject takes priority over a saved CertFile. When only a Thumbprint is
            // saved, or nothing is saved, no option is selected here.
            if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Subject))
            {
                ddlCertificateStorage.SelectedValue = "store";
            }
            else if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.CertFile))
            {
                ddlCertificateStorage.SelectedValue = "file";
            }

            // Option values are enum names so that Save can turn them back with Enum.Parse. With
            // no saved Location, neither option is flagged as selected.
            var ddlLocation = new Select(
                new Option(StoreLocation.LocalMachine.ToString(), StoreLocation.LocalMachine.ToString(), SharedConfig.WebServerCertificate?.Location == StoreLocation.LocalMachine),
                new Option(StoreLocation.CurrentUser.ToString(), StoreLocation.CurrentUser.ToString(), SharedConfig.WebServerCertificate?.Location == StoreLocation.CurrentUser)
            )
            {
                IsIdRequired = true
            };
            // Offers every StoreName name and also accepts typed custom store names; a missing or
            // empty saved store falls back to My.
            var ddlStore = new Select2(
                Enum.GetValues<StoreName>().Select(v => new Option(v.ToString()))
            )
            {
                AllowOptionCreation = true,
                IsIdRequired = true,
                SelectedValue = SharedConfig.WebServerCertificate?.Store.NullIf(string.Empty) ?? StoreName.My.ToString()
            };
            var ddlSubject = new Select2
            {
                AllowOptionCreation = true,
                GetOptionsAsync = (filter, context) =>
                {
                    // The options are queried when the list is requested, so the current Location
                    // and Store picks form the cache key, for example "LocalMachine:My". The
                    // filter is a case-insensitive substring match, and results are sorted by
                    // subject. A typed store name containing ':' splits into more than two parts,
                    // so it yields no options.
                    return this.certificates.GetOrAdd(ddlLocation.SelectedValue + ":" + ddlStore.SelectedValue, this.GetCertificatesForStore)
                        .Where(subject => string.IsNullOrWhiteSpace(filter) || subject.Contains(filter, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(subject => subject)
                        .Select(subject => new Option(subject))
                        .ToAsyncEnumerable();
                },
                SelectedValue = SharedConfig.WebServerCertificate?.Subject
            };

            var chkAllowInvalid = new AhCheckboxInput
            {
                Checked = SharedConfig.WebServerCertificate?.AllowInvalid ?? false
            };
            var txtCertFile = new AhTextInput
            {
                Value = SharedConfig.WebServerCertificate?.CertFile
            };
            var txtKeyFile = new AhTextInput
            {
                Value = SharedConfig.WebServerCertificate?.KeyFile
            };
            // The saved password becomes the initial value, so the file option saves it again
            // unless a new one is typed. The placeholder only tells the user whether one exists.
            var txtPassword = new AhPasswordInput
            {
                Placeholder = !string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Password) 
                    ? "Unchanged" 
                    : "Unencrypted Certificate",
                PasswordValue = SharedConfig.WebServerCertificate?.Password,
            };

            // Hidden until the Save handler catches UnauthorizedAccessException.
            var unauthorizedAccessWarning = new InfoBox(
                InfoBoxType.Error,
                new H2("Unauthorized Access: Configuration not saved"),
                new P("The Integrated Web Server does not have write access to the Otter.config file.  Please add the modify permission and try again.")
            )
            {
                Visible = false
            };

            // Every save branch assigns a new WebServerCertificate object without a Thumbprint, so
            // saving any option drops a thumbprint set in the config file, as this warning says.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, new P("The Integrated Web Server is configured to use a certificate Thumbprint via the Otter.config file.  Selecting a certificate here will overwrite this value."))
                {
                    Visible = !string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Thumbprint)
                },
                unauthorizedAccessWarning,
                new SlimFormField("Certificate option:", ddlCertificateStorage),
                new Hideable(
                    new Div(
                        new SlimFormField("Location", ddlLocation),
                        new SlimFormField("Store", ddlStore),
                        new SlimFormField("Subject", ddlSubject),
                        new SlimFormField("Allow Invalid", chkAllowInvalid)
                    )
                )
                {
                    // Visibility follows the dropdown value, so only the panel for the chosen
                    // option is displayed.
                    Hideable.ShowIf(ddlCertificateStorage, "store")
                },
                new Hideable(
                    new Div(
                        new SlimFormField("Certificate File", txtCertFile),
                        new SlimFormField("Key File", txtKeyFile),
                        new SlimFormField("Password", txtPassword)
                    )
                )
                {
                    Hideable.ShowIf(ddlCertificateStorage, "file")
                },
                new Hideable(
                    new Div(
                        new InfoBox(
                            InfoBoxType.Warning,
                            new H2("A Self-signed Certificate will cause Errors"),
                            new P(new I($"This will create and then use a certificate in the \"{(Environment.UserDomainName is not null ? (Environment.UserDomainName + "\\") : null)}{Environment.UserName}\" Personal certificate store. ")),
                            new P("Clients (i.e. browsers and command-line tools) do not trust self-signed certificates by default and may give errors when connecting to the server. ", "See ", PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"), " to learn more.")
                        )
                    )
                )
                {
                    Hideable.ShowIf(ddlCertificateStorage, "self")
                },
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // Only UnauthorizedAccessException is caught; any other failure propagates
                        // out of the handler.
                        try
                        {
                            // The certificate is created before the config is written. Its subject
                            // matches the CN used in GenerateSelfSignedCertificate, and
                            // AllowInvalid is set because a self-signed certificate does not chain
                            // to a trusted root.
                            if (ddlCertificateStorage.SelectedValue == "self")
                            {
                                this.GenerateSelfSignedCertificate();

                                SharedConfig.UpdateConfigFile(file => file.WebServerCertificate = new(){
                                    AllowInvalid = true,
                                    Subject = "OtterSelfSigned",
                                    Location = StoreLocation.CurrentUser,
                                    Store = StoreName.My.ToString()
                                });
                            }
                            else if (ddlCertificateStorage.SelectedValue == "store")
                            {
                                // Enum.Parse throws if the location value is not a StoreLocation
                                // name; the dropdown only offers those names.
                                SharedConfig.UpdateConfigFile(file => file.WebServerCertificate = new(){
                                    AllowInvalid = chkAllowInvalid.Checked,
                                    Subject = ddlSubject.SelectedValue,
                                    Location = Enum.Parse<StoreLocation>(ddlLocation.SelectedValue),
                                    Store = ddlStore.SelectedValue
                                });
                            }
                            else if (ddlCertificateStorage.SelectedValue == "file")
                            {
                                // Only the file fields are set, so any store settings saved
                                // earlier are discarded.
                                SharedConfig.UpdateConfigFile(file => file.WebServerCertificate = new(){
                                    CertFile = txtCertFile.Value,
                                    KeyFile = txtKeyFile.Value,
                                    Password = txtPassword.PasswordValue,
                                });
                            }
                            else
                            {
                                // The None option, or any unrecognised value, removes the
                                // certificate setting entirely.
                                SharedConfig.UpdateConfigFile(file => file.WebServerCertificate = null);
                            }

                            // Reloads configuration so the in-memory settings match what was just
                            // written before the redirect.
                            SharedConfig.Initialize(true);

                            this.Context.Response.Redirect(EditHttpBindingsPage.BuildUrl());
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // Reloads even after a failed write, so in-memory settings match the
                            // file on disk rather than a half-applied change.
                            SharedConfig.Initialize(true);
                            unauthorizedAccessWarning.Visible = true;
                        }
                    }),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Creates a certificate for this machine's name and localhost, signed by itself, and adds
        /// it with its private key to the current user's personal store under the subject that
        /// the self-signed setting names.
        /// </summary>
        private void GenerateSelfSignedCertificate()
        {
            // 2048-bit RSA key, disposed when the method returns.
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=OtterSelfSigned", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(Environment.MachineName);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            // Adds a single enhanced key usage entry, marked non-critical.
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));

            // Validity begins one day before now and runs for five years, so the certificate is
            // already valid when the server checks it straight away.
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            // Round-tripping through a PFX export with PersistKeySet and UserKeySet stores the
            // private key in the user's key store. Without this step the store entry would lack a
            // usable private key.
            using var persisted = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.UserKeySet);
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // Write access is needed to add the certificate.
            store.Open(OpenFlags.ReadWrite);
            store.Add(persisted);
        }

        /// <summary>
        /// Expects "Location:Store" and returns an empty list for any other shape. An unrecognised
        /// location falls back to LocalMachine and an empty store name falls back to My. Errors are
        /// logged and return whatever was collected; the caller caches that result.
        /// </summary>
        private List<string> GetCertificatesForStore(string key)
        {
            var parts = key.Split(':');
            if (parts.Length != 2)
                return [];

            string storeName = parts[1].NullIf(string.Empty) ?? StoreName.My.ToString();
            var storeLocation = Enum.TryParse(parts[0], out StoreLocation foundLocation)
                ? foundLocation
                : StoreLocation.LocalMachine;
            var options = new List<string>();
            try
            {
                using (var store = new X509Store(storeName, storeLocation))
                {
                    // OpenExistingOnly makes a missing store throw, so it lands in the catch
                    // instead of being created.
                    store.Open(OpenFlags.OpenExistingOnly);
                    foreach (var cert in store.Certificates)
                    {
                        // Only certificates with a private key and within their validity window
                        // are offered. NotBefore and NotAfter are local times, matching
                        // DateTime.Now.
                        if (cert.HasPrivateKey && cert.NotBefore < DateTime.Now && DateTime.Now < cert.NotAfter)
                        {
                            // Falls back to the thumbprint when the certificate has no simple
                            // name.
                            var subject = cert.GetNameInfo(X509NameType.SimpleName, false)
                                ?? cert.Thumbprint;

                            options.Add(subject);
                        }

                        // Each certificate is disposed after inspection because only its name is
                        // kept.
                        cert.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Error, $"Cannot locate certificates at {key} with error {ex.Message}", "HTTP Settings", null, ex);
            }

            return options;
        }

        /// <summary>
        /// Returns null when the machine reports no domain. Otherwise it appends the domain unless
        /// the host name already ends with it; for example, host "web01" and domain "lan" give
        /// "web01.lan".
        /// </summary>
        private static string GetFQDN()
        {
            var domainName = IPGlobalProperties.GetIPGlobalProperties()?.DomainName;
            if (string.IsNullOrWhiteSpace(domainName))
                return null;

            var hostname = Dns.GetHostName();
            domainName = "." + domainName;
            if (!hostname.EndsWith(domainName))
                hostname += domainName;

            return hostname;
        }

        private static bool HasHostnameBinding()
        {
            // A single non-wildcard host binding is enough to return true.
            return SharedConfig.WebServerUrls23.Any(b => b.HostName != "*");
        }


        /// <summary>
        /// Adds this page's own stylesheet alongside the base resources.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            base.IncludeClientResource(new StylesheetResource("~/pages/administration/webserver/changecertificatepage.cs.css"));
        }
    }
}
