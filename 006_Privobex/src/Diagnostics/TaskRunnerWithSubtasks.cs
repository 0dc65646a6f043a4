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
        ArgumentNullException.ThrowIfNull(run);

        var context = new SubtaskContext(id.ToString() ?? string.Empty, description, Logger.CreateTemplate(this.Name, contextData));
        if (!this.subtasks.TryAdd(id, context))
            return false;

        _ = Task.Run(async () =>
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
        });

        return true;
    }

    private protected override IEnumerable<TaskRunnerSubtaskStatus> GetSubtaskStatus() => this.subtasks.Values.Select(c => new TaskRunnerSubtaskStatus(c.Id, c.StartTime, c.Description)).ToArray();
}
