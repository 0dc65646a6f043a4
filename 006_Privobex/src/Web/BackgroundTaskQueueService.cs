using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Privobex.Diagnostics;

namespace Privobex.Web;

/// <summary>
/// Runs the work items of AhHostingEnvironment while the host runs.
/// </summary>
internal sealed class BackgroundTaskQueueService : BackgroundService
{
    /// <summary>
    /// The lifetime is published when the host builds the service.
    /// </summary>
    public BackgroundTaskQueueService(IHostApplicationLifetime lifetime) => AhHostingEnvironment.Lifetime = lifetime;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var running = new List<Task>();
        try
        {
            await foreach (var workItem in AhHostingEnvironment.Queue.Reader.ReadAllAsync(stoppingToken))
            {
                // Finished items are dropped so the list does not grow with every item.
                running.RemoveAll(t => t.IsCompleted);
                // Items are not awaited here, so several can run at once.
                running.Add(RunAsync(workItem, stoppingToken));
            }
        }
        catch (OperationCanceledException)
        {
        }

        // Stopping waits for the items still running.
        await Task.WhenAll(running);
    }

    private static async Task RunAsync(Func<CancellationToken, Task> workItem, CancellationToken stoppingToken)
    {
        try
        {
            // Task.Run keeps an item that blocks before its first await from holding up the
            // reading loop.
            await Task.Run(() => workItem(stoppingToken), stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so one failing item does not stop the service.
            Logger.Error("Background work item failed: " + ex);
        }
    }
}
