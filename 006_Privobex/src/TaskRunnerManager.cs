#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex;

/// <summary>
/// Runs a set of <see cref="TaskRunner"/>s in the background from <see cref="Start"/> until it is disposed.
/// </summary>
public abstract class TaskRunnerManager : IDisposable
{
    private readonly List<TaskRunner> taskRunners;
    private readonly CancellationTokenSource cancellation = new();
    private Task[] loops = [];

    protected TaskRunnerManager(params TaskRunner[] taskRunners)
    {
        this.taskRunners = [.. taskRunners ?? throw new ArgumentNullException(nameof(taskRunners))];
    }

    /// <summary>
    /// Whether this node runs the task runners that run only on the primary node.
    /// </summary>
    public virtual bool IsPrimary => true;

    /// <summary>
    /// Adds a task runner that needs the manager itself; call before <see cref="Start"/>.
    /// </summary>
    protected void Add(TaskRunner taskRunner) => this.taskRunners.Add(taskRunner);

    public void Start()
    {
        if (this.loops.Length > 0)
            throw new InvalidOperationException("The task runners have already been started.");

        var token = this.cancellation.Token;
        this.loops = this.taskRunners.Select(r => Task.Run(() => r.RunLoopAsync(() => this.IsPrimary, token), token)).ToArray();
    }

    /// <summary>
    /// Runs the task runner named <paramref name="name"/> now (after its current run, if any); an unknown name does nothing.
    /// </summary>
    public Task RunOnceAsync(string name, object? arguments)
    {
        var runner = this.taskRunners.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        return runner?.RequestRunAsync(arguments) ?? Task.CompletedTask;
    }

    public IEnumerable<TaskRunnerStatus> GetStatus() => this.taskRunners.Select(r => r.GetStatus());

    public void Dispose()
    {
        if (!this.cancellation.IsCancellationRequested)
        {
            this.cancellation.Cancel();
            try
            {
                Task.WaitAll(this.loops, TimeSpan.FromSeconds(30));
            }
            catch (AggregateException)
            {
            }
        }

        GC.SuppressFinalize(this);
    }
}
