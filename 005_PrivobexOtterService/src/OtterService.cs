/*
 * Runs the Otter background service. On start it initializes shared configuration, waits until the
 * database connects and its flag clears, and enables Loupe when configured. It then sets extension
 * paths, registers a connection factory per agent type and configures the proxy. Next it creates
 * the task runner manager, starts the service messenger with it and starts the runners.
 * ExecuteAsync then waits until the host signals stop, after which OnStop disposes the manager and
 * shuts down logging messengers and Loupe. The service name comes from configuration, with a fixed
 * default if reading it throws.
 */
using System.Reflection;
using Privobex.Diagnostics;
using Privobex.Otter.Extensions.Agents;
using Privobex.Otter.Extensions.Agents.PowerShell;
using Privobex.Otter.Extensions.Agents.Ssh;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Otter.Service.Agents;
using Microsoft.Extensions.Hosting;

#nullable disable

namespace Privobex.Otter.Service;

internal sealed class OtterService : BackgroundService
{
    private const string DefaultServiceName = "INEDOOTTERSVC";
    private OtterTaskRunnerManager manager;
    private readonly IHttpClientFactory httpClientFactory;

    public OtterService(IHttpClientFactory httpClientFactory) => this.httpClientFactory = httpClientFactory;

    public static string Name => GetServiceName();

    public static string FriendlyName => "Otter Service";
    public static string Description => "The Otter service.";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Completed by the stopping token's registration, so shutdown is awaited without polling.
        var quitEvent = new TaskCompletionSource();
        await this.OnStartAsync(stoppingToken);
        using (stoppingToken.Register(quitEvent.SetResult))
        {
            await quitEvent.Task.ConfigureAwait(false);
        }
        this.OnStop();
        // Throws after cleanup so the task ends as canceled rather than completing normally.
        stoppingToken.ThrowIfCancellationRequested();
    }
    private async Task OnStartAsync(CancellationToken cancellationToken)
    {
        SharedConfig.Initialize(false);
        await Data.DatabaseMan.CheckConnectionWithRetryAsync(cancellationToken);
        // Polls once per second; the token makes Task.Delay throw if the host stops during this
        // wait.
        while (Data.DatabaseMan.DatabaseUninclused)
        {
            await Task.Delay(1000, cancellationToken);
        }
        if (OtterConfig.Diagnostics.IsLoupeEnabled())
            Loupe.Enable("Otter", "Otter WebApp", typeof(OtterConfig).Assembly.GetName().Version, OtterConfig.Diagnostics.IsLoupeEnabled);
        ExtensionsManager.SetEnvironmentConfiguration(OtterConfig.Extensions.ExtensionsPath, OtterConfig.Extensions.CommonCachePath, OtterConfig.Extensions.BuiltInExtensionsPath);
        OtterSdkConfig.Initialize(this.httpClientFactory);

        AgentConnectionFactory.Register<TcpAgent>(PrivobexAgentConnection.CreateAsync);
        AgentConnectionFactory.Register<PullTcpAgent>(PrivobexAgentConnection.CreateAsync);
        AgentConnectionFactory.Register<PowerShellAgent>(PowerShellAgentConnection.CreateAsync);
        AgentConnectionFactory.Register<SshAgent>(SshAgentConnection.CreateAsync);
        OtterConfig.Proxy.ConfigureProxy();

        // The manager is created before the messenger starts, because the messenger forwards run
        // and status requests to it.
        manager = OtterTaskRunnerManager.Create();
        await OtterServiceMessengerServer.InitializeAndStartServiceMessengerAsync(manager);
        // Execution cleanup at start runs only when high-availability mode is off.
        if (!OtterConfig.Service.HighAvailabilityMode)
            Data.DB.Executions_ServiceStartCleanup();
        manager.Start();
    }
    private void OnStop()
    {
        this.manager?.Dispose();
        // Cleared after disposal so a second stop does not dispose it again.
        this.manager = null;
        Logger.ClearMessengers();
        Loupe.Shutdown();
    }

    private static string GetServiceName()
    {
        try
        {
            // Any exception while reading the configured name falls back to the default constant.
            return OtterConfig.Service.Name;
        }
        catch
        {
            return DefaultServiceName;
        }
    }
}
