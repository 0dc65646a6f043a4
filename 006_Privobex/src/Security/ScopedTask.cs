#nullable enable
using System;

namespace Privobex.Security;

/// <summary>
/// A task, optionally limited to one environment (null: a task that is not environment-specific).
/// </summary>
public readonly struct ScopedTask
{
    public ScopedTask(Enum task, int? environmentId = null)
    {
        ArgumentNullException.ThrowIfNull(task);
        this.Task = Convert.ToInt32(task);
        this.EnvironmentId = environmentId;
    }

    public int Task { get; }
    public int? EnvironmentId { get; }
}
