/*
 * Sets up the Otter agent process by recording the application name and assembly version, then
 * building a generic host whose container supplies HTTP client factories and the agent service.
 * Control then passes to HostedAgentProcess.Run, along with a callback that initializes the SDK
 * and extensions. The host is built but never started, and is used only to resolve AgentService.
 */
using System.Net.Http;
using Privobex.Agents.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Privobex.Otter.Agent;

public static class Program
{
    public static int Main(string[] args)
    {
        Privobex.PrivobexLib.ApplicationName = "Otter";
        Privobex.PrivobexLib.ApplicationVersion = typeof(Program).Assembly.GetName().Version;

        var host = new HostBuilder()
            .ConfigureServices(configureServices)
            .UseConsoleLifetime(static o =>
            {
                // Keeps the console lifetime from printing host start and stop messages.
                o.SuppressStatusMessages = true;
            })
            .Build();

        // Run's return value becomes the process exit code.
        return host.Services.GetRequiredService<AgentService>().Run(args);

        static void configureServices(HostBuilderContext c, IServiceCollection s)
        {
            // AddHttpClient registers the IHttpClientFactory that AgentService's constructor
            // requires.
            s.AddHttpClient()
                .AddTransient<AgentService>();
            s.AddHttpClient("no-cert-check", static n => { })
                .ConfigurePrimaryHttpMessageHandler(
                    static () => new HttpClientHandler
                    {
                        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                    }
                );
        }
    }

    private sealed class AgentService
    {
        private readonly IHttpClientFactory httpClientFactory;

        public AgentService(IHttpClientFactory httpClientFactory)
        {
            this.httpClientFactory = httpClientFactory;
        }

        public int Run(string[] args)
        {
            // InitializeAgent is passed as a delegate, not called here, so HostedAgentProcess
            // decides when it runs.
            return HostedAgentProcess.Run(args, InitializeAgent);
        }

        private void InitializeAgent()
        {
            // The SDK receives the factory before extension setup, and ExtensionsManager takes its
            // paths from HostedAgentProcess.
            OtterSdkConfig.Initialize(httpClientFactory);
            ExtensionsManager.SetEnvironmentConfiguration(HostedAgentProcess.ExtensionsPath, HostedAgentProcess.ExtensionCachePath);
            ExtensionsManager.WaitForInitialization();
        }
    }
}
