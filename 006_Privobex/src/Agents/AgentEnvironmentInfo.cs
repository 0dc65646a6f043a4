#nullable enable
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// What an agent's machine is.
/// </summary>
public sealed class AgentEnvironmentInfo(PrivobexAgentPlatform platform, string operatingSystem, string framework, string machineName, string tempPath)
{
    public PrivobexAgentPlatform Platform { get; } = platform;
    public string OperatingSystem { get; } = operatingSystem;
    public string Framework { get; } = framework;
    public string MachineName { get; } = machineName;
    public string TempPath { get; } = tempPath;

    /// <summary>
    /// This machine, with <paramref name="tempPath"/> (or the system's) as its temporary directory.
    /// </summary>
    public static Task<AgentEnvironmentInfo> GetCurrentAsync(string? tempPath = null)
    {
        // Nothing is awaited; the returned task is already complete.
        return Task.FromResult(new AgentEnvironmentInfo(
            System.OperatingSystem.IsWindows() ? PrivobexAgentPlatform.Windows : PrivobexAgentPlatform.Linux,
            RuntimeInformation.OSDescription,
            RuntimeInformation.FrameworkDescription,
            Environment.MachineName,
            string.IsNullOrEmpty(tempPath) ? Path.GetTempPath() : tempPath
        ));
    }

    /// <summary>
    /// The field order and types must match Read: platform as one byte, then four length-prefixed
    /// strings.
    /// </summary>
    internal void Write(BinaryWriter writer)
    {
        writer.Write((byte)this.Platform);
        writer.Write(this.OperatingSystem);
        writer.Write(this.Framework);
        writer.Write(this.MachineName);
        writer.Write(this.TempPath);
    }
    internal static AgentEnvironmentInfo Read(BinaryReader reader) => new((PrivobexAgentPlatform)reader.ReadByte(), reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString());
}
