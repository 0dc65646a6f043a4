using System;

namespace Privobex.Agents;

/// <summary>
/// An extension package file as an agent has it.
/// </summary>
public sealed class AgentExtensionInfo(string name, long size, DateTime modifiedTime)
{
    public string Name { get; } = name;
    public long Size { get; } = size;
    /// <summary>
    /// The last write time, in UTC.
    /// </summary>
    public DateTime ModifiedTime { get; } = modifiedTime;
}
