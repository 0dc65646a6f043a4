/*
 * Hosts the Otter web application as a background service, running its program with no arguments
 * until the host's stopping token is signalled; the service name is a fixed constant.
 */
using Privobex.Otter.WebApplication;
using Microsoft.Extensions.Hosting;

namespace Privobex.Otter.Service;

internal sealed class OtterWebService : BackgroundService
{
    private const string DefaultServiceName = "INEDOOTTERWEBSVC";

    public static string Name => DefaultServiceName;
    public static string FriendlyName => "Otter Web Service";
    public static string Description => "The Otter web service.";

    protected override Task ExecuteAsync(CancellationToken stoppingToken) => WebApplication.Program.RunAsync([], stoppingToken);
}
