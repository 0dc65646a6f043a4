#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Privobex.Diagnostics;

/// <summary>
/// A task runner whose runs start subtasks (one per <typeparamref name="TKey"/>) that keep running in the background after the run ends.
/// </summary>
public abstract class TaskRunnerWithSubtasks<TKey> : TaskRunner where TKey : notnull
{
    private readonly ConcurrentDictionary<TKey, SubtaskContext> subtasks = new();

    /// <summary>
    /// Starts <paramref name="run"/> unless a subtask with the same <paramref name="id"/> is still running; returns whether it started.
    /// Messages the subtask logs carry <paramref name="contextData"/>.
    /// </summary>
    protected bool StartSubtask(TKey id, Func<SubtaskContext, Task> run, string? description, object? contextData = null)
    {
        var context = this.TryAddSubtask(id, run, description, contextData);
        if (context == null)
            return false;

        _ = Task.Run(() => this.ExecuteSubtaskAsync(id, context, run));
        return true;
    }

    /// <summary>
    /// Like <see cref="StartSubtask"/>, but completes when the subtask has ended (at once if one with the same <paramref name="id"/> is still running).
    /// </summary>
    protected Task RunSubtaskAsync(TKey id, Func<SubtaskContext, Task> run, string? description, object? contextData = null)
    {
        var context = this.TryAddSubtask(id, run, description, contextData);
        return context == null ? Task.CompletedTask : this.ExecuteSubtaskAsync(id, context, run);
    }

    private SubtaskContext? TryAddSubtask(TKey id, Func<SubtaskContext, Task> run, string? description, object? contextData)
    {
        ArgumentNullException.ThrowIfNull(run);

        var context = new SubtaskContext(id.ToString() ?? string.Empty, description, Logger.CreateTemplate(this.Name, contextData));
        return this.subtasks.TryAdd(id, context) ? context : null;
    }

    private async Task ExecuteSubtaskAsync(TKey id, SubtaskContext context, Func<SubtaskContext, Task> run)
    {
        try
        {
            await run(context).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            context.LogError($"Unhandled exception in {context.Description ?? context.Id}: {ex.Message}", ex);
        }
        finally
        {
            this.subtasks.TryRemove(id, out _);
        }
    }

    private protected override IEnumerable<TaskRunnerSubtaskStatus> GetSubtaskStatus() => this.subtasks.Values.Select(c => new TaskRunnerSubtaskStatus(c.Id, c.StartTime, c.Description)).ToArray();
}
