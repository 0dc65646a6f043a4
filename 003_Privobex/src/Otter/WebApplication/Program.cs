/*
 * Hosts the Otter web application on the AhWebHost base, taking its authentication, HTTPS,
 * certificate, request logging and URL settings from OtterConfig and SharedConfig. Main runs it as
 * a console program, and RunAsync runs it with automatic restart. One-time initialization sets the
 * application name and version before loading shared configuration, and re-initialization reloads
 * that configuration with force. BypassIntegratedAuthentication decides which requests skip
 * integrated authentication.
 */
using Privobex.Agents;
using Privobex.Configuration;
using Privobex.Otter.Configuration;
using Privobex.Otter.WebApplication;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Privobex.Otter.WebApplication
{
    public sealed class Program : AhWebHost
    {
        protected override bool UseIntegratedAuthentication => OtterConfig.Web.IntegratedAuthenticationEnabled;
        protected override bool UseHttpsRedirection => OtterConfig.Web.UseHttpsRedirection;
        protected override PrivobexProductCertificateConfiguration? Certificate => SharedConfig.WebServerCertificate;
        /// <summary>
        /// An unset logging flag means request logging is off.
        /// </summary>
        protected override bool EnableRequestLogging => SharedConfig.EnableRequestLogging ?? false;
        protected override string RequestLoggingDirectory => SharedConfig.RequestLoggingDirectory ?? SharedConfig.GetRequestLoggingDirectory();

        public static Task Main(string[] args) => new Program().RunConsoleMainAsync(args);
        public static Task RunAsync(string[] args, CancellationToken cancellationToken) => new Program().RunWithAutomaticRestartAsync(args, cancellationToken);
        protected override Task OneTimeInitializationAsync(CancellationToken cancellationToken)
        {
            PrivobexLib.ApplicationName = "Otter";
            PrivobexLib.ApplicationVersion = typeof(Program).Assembly.GetName().Version!;
            SharedConfig.Initialize(force: false);
            return Task.CompletedTask;
        }
        protected override Task ReInitializationAsync(CancellationToken cancellationToken)
        {
            SharedConfig.Initialize(force: true);
            return Task.CompletedTask;
        }
        protected override IAhWebModule CreateModule(IServiceProvider services) => new OtterHttpModule(services.GetRequiredService<IHttpClientFactory>());
        protected override string[] GetUrls() => SharedConfig.WebServerUrls.ToArray();
        protected override bool BypassIntegratedAuthentication(HttpContext ctx)
        {
            // The path is lower-cased once here, and a request with no path never bypasses.
            if (ctx.Request.Path.Value?.ToLower() is not string path) return false;

            var bypass = ctx.Request.Query["bypassIntegrated"];
            if (string.IsNullOrEmpty(bypass))
            {
                // When the query argument is missing or empty, non-GET requests to /log-in keep
                // integrated authentication. Other paths bypass it only when the HTTP module
                // allows skipping, or when they are under /errors/directory.
                if (path.StartsWith("/log-in") && ctx.Request.Method != "GET") return false;
                return OtterHttpModule.SkipAuthentication(path) || path.StartsWith("/errors/directory", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // When the argument is present, only true in any letter case bypasses:
                // bypassIntegrated=TRUE gives true, and bypassIntegrated=1 gives false.
                return string.Equals(bypass, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
