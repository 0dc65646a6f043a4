#nullable enable
using System;

namespace Privobex.Diagnostics;

/// <summary>
/// What a subtask of a <see cref="TaskRunnerWithSubtasks{TKey}"/> logs to, and how it describes its progress.
/// </summary>
public sealed class SubtaskContext : ILogSink
{
    private readonly IMessage template;

    internal SubtaskContext(string id, string? description, IMessage template)
    {
        this.Id = id;
        this.Description = description;
        this.template = template;
    }

    public string Id { get; }
    public string? Description { get; set; }
    public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;

    void ILogSink.Log(IMessage message) => Logger.Log(message, this.template);
}
