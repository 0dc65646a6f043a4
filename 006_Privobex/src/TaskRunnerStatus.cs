#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Serialization;

namespace Privobex;

/// <summary>
/// A snapshot of a <see cref="TaskRunner"/>, as the service reports it to the web application.
/// </summary>
[SlimSerializable]
public sealed class TaskRunnerStatus
{
    /// <summary>
    /// Subtasks are copied to an array, so later changes to the source don't alter the snapshot. A
    /// null sequence throws.
    /// </summary>
    public TaskRunnerStatus(string taskRunnerName, DateTimeOffset? lastRunTime, DateTimeOffset? nextRunTime, IEnumerable<TaskRunnerSubtaskStatus> subtasks)
    {
        this.TaskRunnerName = taskRunnerName;
        this.LastRunTime = lastRunTime;
        this.NextRunTime = nextRunTime;
        this.Subtasks = subtasks.ToArray();
    }
    /// <summary>
    /// Leaves non-null defaults for the name and the array, so an instance built here never holds
    /// null in them.
    /// </summary>
    private TaskRunnerStatus()
    {
        this.TaskRunnerName = string.Empty;
        this.Subtasks = [];
    }

    [SlimSerializable]
    public string TaskRunnerName { get; private set; }
    [SlimSerializable]
    public DateTimeOffset? LastRunTime { get; private set; }
    [SlimSerializable]
    public DateTimeOffset? NextRunTime { get; private set; }
    [SlimSerializable]
    public TaskRunnerSubtaskStatus[] Subtasks { get; private set; }
}

/// <summary>
/// One subtask a runner reported as in progress, with the time it began.
/// </summary>
[SlimSerializable]
public sealed class TaskRunnerSubtaskStatus
{
    public TaskRunnerSubtaskStatus(string id, DateTimeOffset startTime, string? description)
    {
        this.Id = id;
        this.StartTime = startTime;
        this.Description = description;
    }
    /// <summary>
    /// Description stays null and StartTime stays default.
    /// </summary>
    private TaskRunnerSubtaskStatus()
    {
        this.Id = string.Empty;
    }

    [SlimSerializable]
    public string Id { get; private set; }
    [SlimSerializable]
    public DateTimeOffset StartTime { get; private set; }
    [SlimSerializable]
    public string? Description { get; private set; }
}
