#nullable enable
using System.Collections.Generic;

namespace Privobex.Agents;

/// <summary>
/// What an agent runs: its assemblies, the digest of the update package it was installed from (null when unknown), and
/// its extensions.
/// </summary>
public sealed class HostedAgentStatus(IReadOnlyList<string> assemblies, string? contentDigest, IReadOnlyList<AgentExtensionInfo> extensions)
{
    public IReadOnlyList<string> Assemblies { get; } = assemblies;
    public string? ContentDigest { get; } = contentDigest;
    public IReadOnlyList<AgentExtensionInfo> Extensions { get; } = extensions;
}
