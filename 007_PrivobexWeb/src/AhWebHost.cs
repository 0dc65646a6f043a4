/*
 * Builds and runs an ASP.NET Core web host whose URLs, certificate, request logging and Windows
 * integrated authentication are supplied by a subclass through abstract and virtual members.
 * Either entry point runs the one-time hook, then the re-initialization hook, builds the host
 * through CreateWebHostBuilder (which calls ConfigureServices and ConfigureWebHost) and finally
 * runs Configure to build the request pipeline. RunWithAutomaticRestartAsync repeats that
 * build-and-run cycle after any failure or exit until cancelled, while RunConsoleMainAsync runs it
 * once under Ctrl+C control. GetUrls is read both when picking the server and when binding Kestrel
 * endpoints, so it should return the same list each time.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Configuration;
using Privobex.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HttpLogging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Features.Authentication;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Diagnostics;

namespace Privobex.Web;

public abstract partial class AhWebHost
{
    /// <summary>
    /// When null, HTTPS URLs still get a Kestrel endpoint on their port, but it has no certificate
    /// and only an informational message is logged.
    /// </summary>
    protected abstract PrivobexProductCertificateConfiguration? Certificate { get; }
    /// <summary>
    /// Turns on three things together: the Negotiate authentication scheme with its authorization
    /// fallback policy, the HttpSys NTLM/Negotiate settings on Windows, and the authentication
    /// middleware in Configure.
    /// </summary>
    protected abstract bool UseIntegratedAuthentication { get; }
    protected abstract bool EnableRequestLogging { get; }
    protected abstract string RequestLoggingDirectory { get; }
    protected virtual bool UseHttpsRedirection => false;
    protected virtual string? ContentRoot => null;

    /// <summary>
    /// Called lazily by the singleton factory in ConfigureServices, so it runs on first resolution
    /// and receives the built service provider.
    /// </summary>
    protected abstract IAhWebModule CreateModule(IServiceProvider services);
    protected abstract string[] GetUrls();

    /// <summary>
    /// Returning true for a request forwards its authentication to BypassIntegratedHandler, which
    /// always succeeds; it is only consulted when UseIntegratedAuthentication is true.
    /// </summary>
    protected virtual bool BypassIntegratedAuthentication(HttpContext ctx) => false;
    /// <summary>
    /// Runs once per call to either entry point, before the first host is built.
    /// </summary>
    protected virtual Task OneTimeInitializationAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    /// <summary>
    /// Runs before every host build, so in the restart loop it runs again after each failure or
    /// exit.
    /// </summary>
    protected virtual Task ReInitializationAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Rebuilds a fresh host on each pass, so state held by the previous host's services does not
    /// carry over to the next attempt.
    /// </summary>
    protected async Task RunWithAutomaticRestartAsync(string[] args, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(args);

        await this.OneTimeInitializationAsync(cancellationToken);

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await this.ReInitializationAsync(cancellationToken);
                var host = this.CreateWebHostBuilder(args).Build();
                this.Configure(host, host.Environment);
                // RunAsync returns normally when the token is cancelled or the host stops on its
                // own; either way control falls through to the delay below.
                await host.RunAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Warning, "Failed to run Integrated Web Server. " + ex.Message, details: ex.ToString(), exception: ex);
                Logger.Error(ex.ToString());
                // The Windows Application event log gets a copy of the failure under the ".NET
                // Runtime" source with event id 1000, besides the regular Logger output.
                if (OperatingSystem.IsWindows())
                {
                    using var eventLog = new EventLog("Application");
                    eventLog.Source = ".NET Runtime";
                    eventLog.WriteEntry("Failed to run Integrated Web Server.\r\n" + ex, EventLogEntryType.Error, 1000);
                }
            }

            // Waits five seconds between attempts; once the token is cancelled this delay throws,
            // so the method ends by raising an OperationCanceledException instead of returning.
            await Task.Delay(5000, cancellationToken);
            // Forces a collection so objects left over from the discarded host are reclaimed
            // before the next one is built.
            GC.Collect();
        }
    }

    /// <summary>
    /// Runs a single host, with no retry, until Ctrl+C is pressed.
    /// </summary>
    protected async Task RunConsoleMainAsync(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        using var cts = new CancellationTokenSource();

        // Setting e.Cancel keeps the process from being terminated, so cancelling the token lets
        // the host shut down gracefully and this method return.
        Console.CancelKeyPress += (sender, e) =>
        {
            cts.Cancel();
            e.Cancel = true;
        };

        try
        {
            await this.OneTimeInitializationAsync(cts.Token);
            await this.ReInitializationAsync(cts.Token);
            var host = this.CreateWebHostBuilder(args).Build();
            this.Configure(host, host.Environment);
            await host.RunAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }
    /// <summary>
    /// A blank or whitespace ContentRoot leaves the framework default content root in place.
    /// </summary>
    protected virtual WebApplicationBuilder CreateWebHostBuilder(string[] args)
    {
        var builder = string.IsNullOrWhiteSpace(this.ContentRoot)
            ? WebApplication.CreateBuilder(new WebApplicationOptions { Args = args })
            : WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = this.ContentRoot });

        // Environment variables are added again after the defaults, so they are read last and
        // override the other configuration sources on matching keys.
        builder.Configuration.AddEnvironmentVariables();

        this.ConfigureServices(builder.Services.AddHttpClient());
        this.ConfigureWebHost(builder.WebHost);

        return builder;
    }

    /// <summary>
    /// Gives a non-web host the same service registrations, including the Kestrel and HttpSys
    /// option callbacks, but with no web server configured.
    /// </summary>
    protected virtual HostApplicationBuilder CreateApplicationHostBuilder(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        builder.Configuration.AddEnvironmentVariables();
        this.ConfigureServices(builder.Services.AddHttpClient());

        return builder;
    }

    /// <summary>
    /// Chooses the server implementation, optionally adds W3C request logging, and hands the URL
    /// list to the host.
    /// </summary>
    protected virtual void ConfigureWebHost(IWebHostBuilder webBuilder)
    {
        if (this.EnableRequestLogging)
        {
            // Logs roll over at 5 MB per file, at most 60 files are kept, and buffered entries are
            // flushed every two seconds.
            webBuilder.ConfigureLogging(logBuilder =>
            {
                logBuilder.Services.AddW3CLogging(logging =>
                {

                    logging.LoggingFields = W3CLoggingFields.Date | 
                                                W3CLoggingFields.Time |
                                                W3CLoggingFields.ClientIpAddress |
                                                W3CLoggingFields.UserName |
                                                W3CLoggingFields.ServerName |
                                                W3CLoggingFields.ServerIpAddress |
                                                W3CLoggingFields.ServerPort |
                                                W3CLoggingFields.Method |
                                                W3CLoggingFields.UriStem |
                                                W3CLoggingFields.UriQuery |
                                                W3CLoggingFields.ProtocolStatus |
                                                W3CLoggingFields.TimeTaken |
                                                W3CLoggingFields.ProtocolVersion |
                                                W3CLoggingFields.Host |
                                                W3CLoggingFields.UserAgent |
                                                W3CLoggingFields.Referer;
                    // Forwarding headers set by a reverse proxy are logged as well, so the real
                    // client address and scheme are still recorded when the server sits behind
                    // one.
                    logging.AdditionalRequestHeaders.Add("x-forwarded-for");
                    logging.AdditionalRequestHeaders.Add("X-forwarded-proto");
                    logging.AdditionalRequestHeaders.Add("X-forwarded-host");
                    logging.AdditionalRequestHeaders.Add("X-forwarded-port");
                    logging.AdditionalRequestHeaders.Add("x-client-ssl-protocol");
                    logging.FileSizeLimit = 5 * 1024 * 1024;
                    logging.RetainedFileCountLimit = 60;
                    logging.FileName = "ProGet-W3C-Logs-";
                    logging.LogDirectory = this.RequestLoggingDirectory;
                    logging.FlushInterval = TimeSpan.FromSeconds(2);
                });
            });
        }
        var urls = this.GetUrls();

        // On Windows, HttpSys is used if any URL names a specific host, and Kestrel if every host
        // is "*" or "localhost"; the comparison is case-sensitive, and URLs that fail the pattern
        // do not count. For example, hosts "*" and "localhost" give Kestrel, but adding one URL
        // with host "server1" switches to HttpSys.
        if (OperatingSystem.IsWindows())
        {
            bool anyNonLocalBindings = false;
            foreach(var url in urls)
            {
                var match = UrlRegex().Match(url);
                if (match.Success)
                {
                    var host = match.Groups[1].ValueSpan;
                    if (!host.SequenceEqual("*") && !host.SequenceEqual("localhost"))
                    {
                        anyNonLocalBindings = true;
                        break;
                    }
                }
            }

            if (anyNonLocalBindings) 
                webBuilder.UseHttpSys(); 
            else
                webBuilder.UseKestrel();
        }
        else
        {
            webBuilder.UseKestrel();
        }

        // HttpSys registers these URLs as given; under Kestrel the endpoints are also bound
        // explicitly in ConfigureServices.
        webBuilder.UseUrls(urls);
    }

    [GeneratedRegex(@"^(?<2>https?)://(?<1>[^:]+):(?<3>\d+)", RegexOptions.ExplicitCapture)]
    private static partial Regex UrlRegex();

    protected virtual void ConfigureServices(IServiceCollection services)
    {
        // Lifts the form value and multipart body limits to their type maximums so large uploads
        // are not rejected while being parsed.
        services.Configure<FormOptions>(x =>
        {
            x.ValueLengthLimit = int.MaxValue;
            x.MultipartBodyLengthLimit = long.MaxValue;
        });

        services.Configure<KestrelServerOptions>(options =>
        {
            options.AllowSynchronousIO = true;
            // A null limit removes Kestrel's per-request body size cap.
            options.Limits.MaxRequestBodySize = null;

            // Each URL becomes one endpoint on every interface at its port, so the host part of
            // the URL is ignored here.
            var urls = this.GetUrls();

            foreach (var url in urls)
            {
                try
                {
                    var match = UrlRegex().Match(url);
                    if (!match.Success)
                    {
                        Logger.Error("Failed to parse URL \"" + url + "\" for port to listen to.  Make sure to specify the port in your URL (ex: \"http://*:80\")");
                        continue;
                    }

                    var scheme = match.Groups[2].ValueSpan;

                    // The scheme is compared without regard to case; anything other than https is
                    // bound as plain HTTP.
                    if (scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                    {
                        // Falls back to 443 when the port value yields null; the plain HTTP branch
                        // uses 80 the same way.
                        options.ListenAnyIP(AH.ParseInt(match.Groups[3].ValueSpan) ?? 443, listenOptions =>
                        {
                            if (this.Certificate != null)
                            {
                                try
                                {
                                    // A configured CertFile takes precedence over the certificate
                                    // store settings.
                                    if (!string.IsNullOrWhiteSpace(this.Certificate.CertFile))
                                    {
                                        X509Certificate2 loadedCert;

                                        // For ".pem" files the certificate and its key come from
                                        // CertFile and KeyFile, and Password decrypts an encrypted
                                        // key; the match on the extension is case-sensitive.
                                        if (this.Certificate.CertFile.EndsWith(".pem"))
                                        {
                                            using var cert = string.IsNullOrWhiteSpace(this.Certificate.Password)
                                                ? X509Certificate2.CreateFromPemFile(this.Certificate.CertFile, this.Certificate.KeyFile)
                                                : X509Certificate2.CreateFromEncryptedPemFile(
                                                    this.Certificate.CertFile, this.Certificate.Password, this.Certificate.KeyFile);

                                            // The PEM certificate is exported to PFX bytes and
                                            // loaded again with DefaultKeySet; the PEM instance is
                                            // disposed at the end of the block, and the reloaded
                                            // copy is what goes to UseHttps.
                                            loadedCert = X509CertificateLoader.LoadPkcs12(
                                                cert.Export(X509ContentType.Pfx),
                                                (string?)null,
                                                X509KeyStorageFlags.DefaultKeySet
                                            );
                                        }
                                        else
                                        {
                                            // Without a password the file is loaded as a plain
                                            // certificate; with one it is read as PKCS#12 so that
                                            // its private key is loaded too.
                                            loadedCert = string.IsNullOrWhiteSpace(this.Certificate.Password)
                                                ? X509CertificateLoader.LoadCertificateFromFile(this.Certificate.CertFile)
                                                : X509CertificateLoader.LoadPkcs12FromFile(this.Certificate.CertFile, this.Certificate.Password, X509KeyStorageFlags.DefaultKeySet);

                                        }

                                        listenOptions.UseHttps(loadedCert);
                                    }
                                    else
                                    {
                                        using var store = new X509Store(this.Certificate.Store, this.Certificate.Location);
                                        // OpenExistingOnly makes Open throw if the store does not
                                        // exist, and that exception is caught and logged below.
                                        store.Open(OpenFlags.OpenExistingOnly);

                                        // Thumbprint, when set, takes precedence over Subject;
                                        // when AllowInvalid is false, Find returns only
                                        // certificates that pass validation.
                                        var certs = string.IsNullOrWhiteSpace(this.Certificate.Thumbprint)
                                            ? store.Certificates.Find(X509FindType.FindBySubjectName, this.Certificate.Subject!, !this.Certificate.AllowInvalid)
                                            : store.Certificates.Find(X509FindType.FindByThumbprint, this.Certificate.Thumbprint, !this.Certificate.AllowInvalid);

                                        var foundCerts = certs.Where(cert => cert.HasPrivateKey);

                                        // If certificates match but none has a private key, the
                                        // callback returns early and the endpoint stays bound with
                                        // no UseHttps call.
                                        if (!foundCerts.Any() && certs.Any())
                                        {
                                            Logger.Warning("Certificate found by " + (string.IsNullOrWhiteSpace(this.Certificate.Thumbprint) ? "SubjectName" : "Thumbprint") + ", but it does not have a private key. Please configure the server to use a certificate with a private key");
                                            return;
                                        }

                                        // Among certificates with private keys that are valid at
                                        // the current local time, the one that expires last wins.
                                        // For example, a certificate that expired last month is
                                        // dropped, and of two current ones the one with the later
                                        // NotAfter is chosen.
                                        var cert = foundCerts.OrderByDescending(c => c.NotAfter)
                                            .Where(c => c.NotBefore < DateTime.Now && DateTime.Now < c.NotAfter)
                                            .FirstOrDefault();


                                        if (cert is null)
                                        {
                                            Logger.Warning("Could not find certificate, review your certificate configuration and restart the web server");
                                            return;
                                        }

                                        var ekuExtension = cert.Extensions.FirstOrDefault(e => e.Oid?.Value == "2.5.29.37" && e is X509EnhancedKeyUsageExtension) as X509EnhancedKeyUsageExtension;

                                        if (ekuExtension is null)
                                        {
                                            Logger.Warning("Found certificate missing Enhanced Key Usage Extensions.");
                                        }
                                        else
                                        {
                                            var ekuOids = ekuExtension.EnhancedKeyUsages.Cast<Oid>().ToList();
                                            if (!ekuOids.Any(e => e.Value == "1.3.6.1.5.5.7.3.1"))
                                                Logger.Warning("Found certificate missing Server Authentication (1.3.6.1.5.5.7.3.1), this may cause issues binding HTTPS to the IWS.");
                                            if (!ekuOids.Any(e => e.Value == "1.3.6.1.5.5.7.3.2"))
                                                Logger.Warning("Found certificate missing Client Authentication (1.3.6.1.5.5.7.3.2), this may cause issues binding HTTPS to the IWS.");
                                        }


                                        listenOptions.UseHttps(cert);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure while loading the certificate is logged as a
                                    // warning and the endpoint stays bound without HTTPS, so the
                                    // other URLs are still bound.
                                    Logger.Log(MessageLevel.Warning, "Failed to load certificate for HTTPS connections. " + ex.Message,
                                        "HTTPS", ex.ToString(), ex);
                                }
                            }
                            else
                            {
                                Logger.Log(MessageLevel.Information, "The URL was configured to use HTTPS, but a certificate was not specified.", "HTTPS");
                            }
                        });
                    }
                    else
                    {
                        options.ListenAnyIP(AH.ParseInt(match.Groups[3].ValueSpan) ?? 80);
                    }
                }
                catch
                {
                    // A failure for one URL is logged and the loop continues with the next.
                    Logger.Error("Failed to bind URL \"" + url + "\".");
                }
            }
        });

        if (this.UseIntegratedAuthentication)
        {
            // Negotiate is the default scheme; ForwardDefaultSelector sends a request to the
            // bypass scheme when the subclass returns true, and a null return keeps Negotiate.
            services.AddAuthentication("Negotiate")
                .AddNegotiate(options =>
                {
                    options.ForwardDefaultSelector = ctx =>
                    {
                        if (this.BypassIntegratedAuthentication(ctx))
                            return BypassIntegratedHandler.AuthenticationScheme;
                        else
                            return null;
                    };
                })
                .AddScheme<AuthenticationSchemeOptions, BypassIntegratedHandler>(BypassIntegratedHandler.AuthenticationScheme, null);

            services.AddAuthorization(options =>
            {
                // Using the default policy as the fallback requires an authenticated user on every
                // endpoint that has no authorization metadata of its own.
                options.FallbackPolicy = options.DefaultPolicy;
            });
        }

        if (OperatingSystem.IsWindows())
        {
            if (this.UseIntegratedAuthentication)
            {
                services.Configure<HttpSysOptions>(options =>
                {
                    options.AllowSynchronousIO = true;
                    options.MaxRequestBodySize = null;

                    // With integrated authentication, HttpSys itself challenges with NTLM or
                    // Negotiate and refuses anonymous requests.
                    options.Authentication.AutomaticAuthentication = true;
                    options.Authentication.AllowAnonymous = false;
                    options.Authentication.Schemes = AuthenticationSchemes.NTLM | AuthenticationSchemes.Negotiate;
                });
            }
            else
            {
                services.Configure<HttpSysOptions>(options =>
                {
                    options.AllowSynchronousIO = true;
                    options.MaxRequestBodySize = null;

                    options.Authentication.AutomaticAuthentication = false;
                });
            }
        }

        // Registered as a factory, so CreateModule runs once, when IAhWebModule is first resolved,
        // and receives the container being resolved from.
        services.AddSingleton<IAhWebModule>(s => this.CreateModule(s));
        services.AddBackgroundTaskQueue();
    }

    /// <summary>
    /// Middleware order matters here: logging comes first so every request is recorded,
    /// authentication runs before authorization, and the logon-user capture runs before UseAhWeb.
    /// </summary>
    protected virtual void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        if (this.EnableRequestLogging)
        {
            app.UseW3CLogging();
        }

        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }

        if (this.UseIntegratedAuthentication)
        {
            app.UseAuthentication();
            app.UseAuthorization();
        }

        if (this.UseHttpsRedirection)
        {
            app.UseHttpsRedirection();
        }

        // Stores the caller's name under "ORIGINAL_LOGON_USER" so later code can read it. The
        // LOGON_USER server variable is preferred, with the authenticated principal's name as the
        // fallback.
        app.Use((context, next) =>
        {
            string? origLogonUser = context?.Features?.Get<IServerVariablesFeature>()?["LOGON_USER"];
            string? origPrincipal = context?.Features?.Get<IHttpAuthenticationFeature>()?.User?.Identity?.Name;
            string? origUser = AH.CoalesceString(origLogonUser, origPrincipal);
            // Items is created for each request, so Add runs at most once per request, and no
            // entry is added when both sources are blank.
            if (!string.IsNullOrWhiteSpace(origUser))
                context!.Items.Add("ORIGINAL_LOGON_USER", origUser);

            return next();
        });

        app.UseAhWeb();

        // If the server exposes this feature, the body size limit is raised to long.MaxValue; if
        // it does not, the method returns with the limit unchanged.
        var maxRequestBodySizeFeature = app.ServerFeatures.Get<IHttpMaxRequestBodySizeFeature>();
        if (maxRequestBodySizeFeature is null)
            return;

        maxRequestBodySizeFeature.MaxRequestBodySize = long.MaxValue;
    }

    /// <summary>
    /// Target of the Negotiate forward selector; it authenticates every request it is given as a
    /// fixed identity, so forwarded requests meet the fallback policy.
    /// </summary>
    private sealed class BypassIntegratedHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string AuthenticationScheme = "uninclused";

        public BypassIntegratedHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
            : base(options, logger, encoder)
        {
        }

        /// <summary>
        /// Always returns success with a single Name claim of "Uninclused", using the "uninclused"
        /// scheme both as the identity's authentication type and as the ticket's scheme.
        /// </summary>
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var claimsIdentity = new ClaimsIdentity(AuthenticationScheme);
            claimsIdentity.AddClaim(new Claim(ClaimTypes.Name, "Uninclused"));

            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(claimsIdentity), AuthenticationScheme)));
        }
    }
}
