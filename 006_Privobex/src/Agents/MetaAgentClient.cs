#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// Talks to the part of an agent that installs updates of the agent and its extensions.
/// </summary>
public sealed class MetaAgentClient : IDisposable
{
    private readonly PrivobexAgentClient client;

    public MetaAgentClient(AgentEndpoint endpoint) => this.client = new PrivobexAgentClient(AgentType.Default, endpoint);
    internal MetaAgentClient(PrivobexAgentClient client) => this.client = client;

    public Version? MetaServerVersion => this.client.MetaServerVersion;

    public Task ConnectAsync() => this.client.ConnectAsync();
    public Task<AgentEnvironmentInfo> GetEnvironmentInfoAsync() => Task.FromResult(this.client.EnvironmentInfo);

    /// <summary>
    /// Sends the agent build of <paramref name="package"/> (installed when the agent restarts), the extension package files
    /// <paramref name="updateExtensions"/>, and the names of extensions to delete.
    /// </summary>
    public Task UpdateAgentAsync(AgentType agentType, AgentUpdatePackage? package, IEnumerable<string> updateExtensions, IEnumerable<string> deleteExtensions, string? instanceId = null)
        => this.UpdateAgentAsync(agentType, package?.Files.Select(f => (f.Key, f.Value)).ToList() ?? [], package?.ContentDigest, updateExtensions, deleteExtensions, instanceId);
    /// <summary>
    /// Sends the agent files <paramref name="agentFiles"/> (installed, by file name, when the agent restarts) and the extensions.
    /// </summary>
    public Task UpdateAgentAsync(AgentType agentType, IEnumerable<string> agentFiles, IEnumerable<string> updateExtensions, IEnumerable<string> deleteExtensions, string? instanceId = null)
        => this.UpdateAgentAsync(agentType, (agentFiles ?? []).Select(p => (Path.GetFileName(p), p)).ToList(), null, updateExtensions, deleteExtensions, instanceId);

    public void Dispose() => this.client.Dispose();

    private async Task UpdateAgentAsync(AgentType agentType, List<(string Path, string LocalPath)> agentFiles, string? digest, IEnumerable<string> updateExtensions, IEnumerable<string> deleteExtensions, string? instanceId)
    {
        var packageFiles = agentFiles.Select(f => (f.Path, File.ReadAllBytes(f.LocalPath))).ToList();
        var extensions = (updateExtensions ?? []).Select(p => (Path.GetFileName(p), File.GetLastWriteTimeUtc(p), File.ReadAllBytes(p))).ToList();

        await this.client.RequestAsync("update", w =>
        {
            w.Write((byte)agentType);
            w.WriteNullable(instanceId);
            w.WriteNullable(digest);
            w.Write(packageFiles.Count);
            foreach (var (path, content) in packageFiles)
            {
                w.Write(path);
                w.WriteBytes(content);
            }
            w.Write(extensions.Count);
            foreach (var (name, time, content) in extensions)
            {
                w.Write(name);
                w.Write(time.Ticks);
                w.WriteBytes(content);
            }
            w.WriteStrings((deleteExtensions ?? []).ToArray());
        }).ConfigureAwait(false);
    }
}
