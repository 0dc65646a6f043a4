#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.Agents;

/// <summary>
/// Serves the requests of the agent protocol on this machine: the agent side of <see cref="PrivobexAgentClient"/> and
/// <see cref="MetaAgentClient"/>.
/// </summary>
internal sealed class AgentRequestHandler(AgentHostSettings settings)
{
    private readonly LocalFileOperationsExecuter fileOps = new AgentFileOperationsExecuter(settings.TempPath);
    private readonly Lazy<string> ownDigest = new(() => ComputeOwnDigest(settings));

    public async Task HandleAsync(AgentProtocolConnection connection, int channel, string op, BinaryReader r, CancellationToken cancellationToken)
    {
        switch (op)
        {
            case "hello":
                await this.HelloAsync(connection, channel, r).ConfigureAwait(false);
                break;
            case "status":
                await this.StatusAsync(connection, channel).ConfigureAwait(false);
                break;
            case "invoke":
                await InvokeAsync(connection, channel, r).ConfigureAwait(false);
                break;
            case "job":
                await JobAsync(connection, channel, r, cancellationToken).ConfigureAwait(false);
                break;
            case "process":
                await ProcessAsync(connection, channel, r, cancellationToken).ConfigureAwait(false);
                break;
            case "fs":
                await this.FileOperationAsync(connection, channel, r).ConfigureAwait(false);
                break;
            case "fs.list":
                await this.ListAsync(connection, channel, r).ConfigureAwait(false);
                break;
            case "fs.read":
                await ReadFileAsync(connection, channel, r, cancellationToken).ConfigureAwait(false);
                break;
            case "fs.write":
                await WriteFileAsync(connection, channel, r, cancellationToken).ConfigureAwait(false);
                break;
            case "fs.chmod":
                File.SetUnixFileMode(r.ReadString(), (UnixFileMode)r.ReadInt32());
                await connection.SendAsync(channel, AgentMessageKind.Response, _ => { }).ConfigureAwait(false);
                break;
            case "update":
                await this.UpdateAsync(connection, channel, r).ConfigureAwait(false);
                break;
            default:
                throw new AgentConnectionException($"Unknown request \"{op}\".", AgentConnectionError.ResponseTypeMismatch);
        }
    }

    private async Task HelloAsync(AgentProtocolConnection connection, int channel, BinaryReader r)
    {
        r.ReadByte();
        var instanceId = r.ReadNullable();
        if (!string.IsNullOrEmpty(settings.InstanceId) && !string.IsNullOrEmpty(instanceId) && !string.Equals(instanceId, settings.InstanceId, StringComparison.OrdinalIgnoreCase))
            throw new AgentConnectionException($"This agent serves instance {settings.InstanceId}, not {instanceId}.", AgentConnectionError.IncorrectInstance);

        var environment = await AgentEnvironmentInfo.GetCurrentAsync(settings.TempPath).ConfigureAwait(false);
        await connection.SendAsync(channel, AgentMessageKind.Response, w =>
        {
            w.Write(AgentProtocolConnection.ProtocolVersion);
            w.Write(settings.Version.ToString());
            environment.Write(w);
        }).ConfigureAwait(false);
    }

    private Task StatusAsync(AgentProtocolConnection connection, int channel)
    {
        var digest = File.Exists(settings.DigestFileName) ? File.ReadAllText(settings.DigestFileName).Trim() : this.ownDigest.Value;
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).Select(a => a.FullName ?? string.Empty).Order().ToArray();
        var extensions = Directory.Exists(settings.ExtensionsPath) ? new DirectoryInfo(settings.ExtensionsPath).GetFiles() : [];

        return connection.SendAsync(channel, AgentMessageKind.Response, w =>
        {
            w.WriteNullable(digest);
            w.WriteStrings(assemblies);
            w.Write(extensions.Length);
            foreach (var e in extensions)
            {
                w.Write(e.Name);
                w.Write(e.Length);
                w.Write(e.LastWriteTimeUtc.Ticks);
            }
        });
    }

    private static async Task InvokeAsync(AgentProtocolConnection connection, int channel, BinaryReader r)
    {
        var method = r.ReadMethod();
        var instanceJson = r.ReadNullable();
        var argJson = r.ReadStrings();
        var parameters = method.GetParameters();
        if (argJson.Length != parameters.Length)
            throw new TargetParameterCountException();

        var instance = instanceJson == null || method.IsStatic ? null : AgentWire.FromJson(instanceJson, method.DeclaringType!);
        var args = parameters.Select((p, i) => AgentWire.FromJson(argJson[i], p.ParameterType)).ToArray();

        object? result;
        try
        {
            result = method.Invoke(instance, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            throw ex.InnerException;
        }

        if (result is Task task)
        {
            await task.ConfigureAwait(false);
            result = task.GetType().IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
        }

        await connection.SendAsync(channel, AgentMessageKind.Response, w => w.Write(AgentWire.ToJson(result))).ConfigureAwait(false);
    }

    private static async Task JobAsync(AgentProtocolConnection connection, int channel, BinaryReader r, CancellationToken cancellationToken)
    {
        var type = Type.GetType(r.ReadString(), true)!;
        if (!typeof(RemoteJob).IsAssignableFrom(type))
            throw new InvalidOperationException($"{type.FullName} is not a remote job.");

        var job = (RemoteJob)Activator.CreateInstance(type)!;
        job.Deserialize(new MemoryStream(r.ReadBytes()));
        job.MessageLogged += (s, e) => _ = connection.SendAsync(channel, AgentMessageKind.Event, w =>
        {
            w.Write((int)e.Level);
            w.Write(e.Message);
        });

        var result = await job.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        using var response = new MemoryStream();
        job.SerializeResponse(response, result);
        await connection.SendAsync(channel, AgentMessageKind.Response, w => w.WriteBytes(response.ToArray())).ConfigureAwait(false);
    }

    private static async Task ProcessAsync(AgentProtocolConnection connection, int channel, BinaryReader r, CancellationToken cancellationToken)
    {
        var startInfo = new RemoteProcessStartInfo { FileName = r.ReadString(), Arguments = r.ReadNullable(), WorkingDirectory = r.ReadNullable() };
        for (int i = r.ReadInt32(); i > 0; i--)
            startInfo.EnvironmentVariables[r.ReadString()] = r.ReadString();

        using var process = new LocalProcess(startInfo);
        process.OutputDataReceived += (s, e) => _ = connection.SendAsync(channel, AgentMessageKind.Event, w => { w.Write(false); w.Write(e.Data); });
        process.ErrorDataReceived += (s, e) => _ = connection.SendAsync(channel, AgentMessageKind.Event, w => { w.Write(true); w.Write(e.Data); });
        process.Start();
        await process.WaitAsync(cancellationToken).ConfigureAwait(false);

        await connection.SendAsync(channel, AgentMessageKind.Response, w => w.Write(process.ExitCode ?? -1)).ConfigureAwait(false);
    }

    private async Task FileOperationAsync(AgentProtocolConnection connection, int channel, BinaryReader r)
    {
        var name = r.ReadString();
        var argJson = r.ReadStrings();
        var method = typeof(IFileOperationsExecuter).GetMethod(name) ?? throw new MissingMethodException(nameof(IFileOperationsExecuter), name);
        var args = method.GetParameters().Select((p, i) => AgentWire.FromJson(argJson[i], p.ParameterType)).ToArray();

        var task = (Task)method.Invoke(this.fileOps, args)!;
        await task.ConfigureAwait(false);
        var result = task.GetType().IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;

        await connection.SendAsync(channel, AgentMessageKind.Response, w => w.Write(AgentWire.ToJson(result))).ConfigureAwait(false);
    }

    private async Task ListAsync(AgentProtocolConnection connection, int channel, BinaryReader r)
    {
        var path = r.ReadString();
        var recurse = r.ReadBoolean();
        var dir = new DirectoryInfo(string.IsNullOrEmpty(path) ? await this.fileOps.GetBaseWorkingDirectoryAsync().ConfigureAwait(false) : path);
        var items = dir.GetFileSystemInfos("*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);

        await connection.SendAsync(channel, AgentMessageKind.Response, w =>
        {
            w.Write(items.Length);
            foreach (var i in items)
            {
                w.Write(i is FileInfo);
                w.Write(i.FullName);
                w.Write(i.LastWriteTimeUtc.Ticks);
                w.Write((i as FileInfo)?.Length ?? 0L);
                w.Write((int)i.Attributes);
            }
        }).ConfigureAwait(false);
    }

    private static async Task ReadFileAsync(AgentProtocolConnection connection, int channel, BinaryReader r, CancellationToken cancellationToken)
    {
        var path = r.ReadString();
        var mustExist = r.ReadBoolean();
        byte[]? content = File.Exists(path) || mustExist ? await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false) : null;

        await connection.SendAsync(channel, AgentMessageKind.Response, w =>
        {
            w.Write(content != null);
            if (content != null)
                w.WriteBytes(content);
        }).ConfigureAwait(false);
    }

    private static async Task WriteFileAsync(AgentProtocolConnection connection, int channel, BinaryReader r, CancellationToken cancellationToken)
    {
        var path = r.ReadString();
        await File.WriteAllBytesAsync(path, r.ReadBytes(), cancellationToken).ConfigureAwait(false);
        await connection.SendAsync(channel, AgentMessageKind.Response, _ => { }).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores the extensions sent, deletes those named, and stages the agent files sent with their digest; the staged
    /// files replace the agent's own when it next starts.
    /// </summary>
    private async Task UpdateAsync(AgentProtocolConnection connection, int channel, BinaryReader r)
    {
        r.ReadByte();
        var instanceId = r.ReadNullable();
        var digest = r.ReadNullable();

        var stagingPath = settings.StagingPath;
        int fileCount = r.ReadInt32();
        if (fileCount > 0)
        {
            if (Directory.Exists(stagingPath))
                Directory.Delete(stagingPath, true);

            for (int i = 0; i < fileCount; i++)
            {
                var target = SafeCombine(stagingPath, r.ReadString());
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await File.WriteAllBytesAsync(target, r.ReadBytes()).ConfigureAwait(false);
            }
        }

        Directory.CreateDirectory(settings.ExtensionsPath);
        for (int i = r.ReadInt32(); i > 0; i--)
        {
            var target = SafeCombine(settings.ExtensionsPath, r.ReadString());
            var time = new DateTime(r.ReadInt64(), DateTimeKind.Utc);
            await File.WriteAllBytesAsync(target, r.ReadBytes()).ConfigureAwait(false);
            File.SetLastWriteTimeUtc(target, time);
        }
        foreach (var name in r.ReadStrings())
        {
            var target = SafeCombine(settings.ExtensionsPath, name);
            if (File.Exists(target))
                File.Delete(target);
        }

        if (fileCount > 0 && digest != null)
            await File.WriteAllTextAsync(Path.Combine(stagingPath, Path.GetFileName(settings.DigestFileName)), digest).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(instanceId))
            await File.WriteAllTextAsync(settings.InstanceIdFileName, instanceId).ConfigureAwait(false);

        await connection.SendAsync(channel, AgentMessageKind.Response, _ => { }).ConfigureAwait(false);
        settings.RestartRequested?.Invoke();
    }

    /// <summary>
    /// The digest of the agent's own files (as <see cref="AgentUpdatePackage"/> computes it for a build directory), for an
    /// agent that was installed rather than updated: its own state (extensions, instance id, staged update) left out.
    /// </summary>
    private static string ComputeOwnDigest(AgentHostSettings settings)
    {
        var own = new[] { settings.ExtensionsPath, settings.StagingPath, settings.DigestFileName, settings.InstanceIdFileName }.Select(Path.GetFullPath).ToList();
        var files = Directory.EnumerateFiles(settings.BasePath, "*", SearchOption.AllDirectories)
            .Where(f => !own.Any(o => f == o || f.StartsWith(o + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
            .Select(f => new KeyValuePair<string, string>(Path.GetRelativePath(settings.BasePath, f).Replace('\\', '/'), f))
            .OrderBy(f => f.Key, StringComparer.Ordinal);

        return AgentUpdatePackage.ComputeDigest(files);
    }

    private static string SafeCombine(string root, string relativePath)
    {
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        if (!full.StartsWith(Path.GetFullPath(root), StringComparison.Ordinal))
            throw new InvalidOperationException($"{relativePath} is outside {root}.");

        return full;
    }

    private sealed class AgentFileOperationsExecuter(string tempPath) : LocalFileOperationsExecuter
    {
        public override string GetBaseWorkingDirectory() => Path.Combine(tempPath, "Temp");
    }
}

/// <summary>
/// How this machine's agent is set up.
/// </summary>
internal sealed class AgentHostSettings
{
    public required string BasePath { get; init; }
    public required string ExtensionsPath { get; init; }
    public required string TempPath { get; init; }
    public string? InstanceId { get; init; }
    public Version Version { get; init; } = typeof(AgentHostSettings).Assembly.GetName().Version ?? new Version(0, 0);
    public string StagingPath => Path.Combine(this.BasePath, ".update");
    public string DigestFileName => Path.Combine(this.BasePath, "agent.digest");
    public string InstanceIdFileName => Path.Combine(this.BasePath, "agent.instance");
    public Action? RestartRequested { get; init; }
}
