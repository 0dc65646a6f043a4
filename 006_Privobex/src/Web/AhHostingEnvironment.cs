using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Privobex.Web;

/// <summary>
/// Work queued here runs in the background of the web host (see AddBackgroundTaskQueue) and is
/// told through its token when the host stops.
/// </summary>
public static class AhHostingEnvironment
{
    internal static readonly Channel<Func<CancellationToken, Task>> Queue = Channel.CreateUnbounded<Func<CancellationToken, Task>>();
    internal static IHostApplicationLifetime Lifetime { get; set; }

    public static void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem)
    {
        ArgumentNullException.ThrowIfNull(workItem);
        Queue.Writer.TryWrite(workItem);
    }

    /// <summary>
    /// Stops the web host; the hosting loop starts it again.
    /// </summary>
    internal static void InitiateShutdown() => Lifetime?.StopApplication();
}
