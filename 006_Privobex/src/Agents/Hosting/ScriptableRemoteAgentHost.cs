#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.IO;

namespace Privobex.Agents.Hosting;

/// <summary>
/// Runs the agent program on a machine reached only through file operations and processes (SSH, PowerShell): copies the
/// agent build to <c>{tempPath}/Agent/bin</c> and the extensions to <c>{tempPath}/Agent/Extensions</c>, then starts the
/// agent there in hosted mode and talks to it through the process's standard input and output.
/// </summary>
public sealed class ScriptableRemoteAgentHost : IDisposable
{
    /// <summary>
    /// Kept in bin; holds the digest of the package the remote copy came from.
    /// </summary>
    private const string DigestFileName = "agent.digest";

    private readonly string tempPath;
    private readonly string executableName;
    private readonly string contentDigest;
    private readonly IFileOperationsExecuter fileOps;
    private readonly IRemoteProcessExecuter processExecuter;
    private readonly SemaphoreSlim startLock = new(1, 1);
    private IRemoteProcess? process;
    private PrivobexAgentClient? client;

    public ScriptableRemoteAgentHost(string tempPath, string executableName, string contentDigest, IFileOperationsExecuter fileOps, IRemoteProcessExecuter processExecuter)
    {
        this.tempPath = tempPath ?? throw new ArgumentNullException(nameof(tempPath));
        this.executableName = executableName ?? throw new ArgumentNullException(nameof(executableName));
        // Not null-checked. Compared as-is with the trimmed remote digest.
        this.contentDigest = contentDigest;
        this.fileOps = fileOps ?? throw new ArgumentNullException(nameof(fileOps));
        this.processExecuter = processExecuter ?? throw new ArgumentNullException(nameof(processExecuter));
    }

    private string AgentPath => this.fileOps.CombinePath(this.tempPath, "Agent");
    private string BinPath => this.fileOps.CombinePath(this.AgentPath, "bin");
    private string ExtensionsPath => this.fileOps.CombinePath(this.AgentPath, "Extensions");

    /// <summary>
    /// Copies the agent build when the remote copy has another digest, and the extensions that differ (by size or time)
    /// from the remote ones; remote extensions not in <paramref name="extensions"/> are deleted.
    /// </summary>
    /// <param name="openExtension">Opens the local file of an extension, by <see cref="AgentExtensionInfo.Name"/>.</param>
    public async Task EnsureAgentBinariesAsync(Func<AgentUpdatePackage> getPackage, IEnumerable<AgentExtensionInfo> extensions, Func<string, Stream> openExtension)
    {
        ArgumentNullException.ThrowIfNull(getPackage);
        ArgumentNullException.ThrowIfNull(openExtension);

        var digestPath = this.fileOps.CombinePath(this.BinPath, DigestFileName);
        // A missing digest file reads as null, so a non-null digest then triggers a full copy.
        if (await this.ReadTextAsync(digestPath).ConfigureAwait(false) != this.contentDigest)
        {
            // The package is only built when a copy is needed.
            using var package = getPackage();
            await this.fileOps.CreateDirectoryAsync(this.BinPath).ConfigureAwait(false);
            foreach (var file in package.Files)
            {
                var target = this.fileOps.CombinePath(this.BinPath, file.Key.Replace('/', this.fileOps.DirectorySeparator));
                // E.g. key "runtimes/linux-x64/lib.so" gives the directory
                // ".../bin/runtimes/linux-x64".
                var dir = target[..target.LastIndexOf(this.fileOps.DirectorySeparator)];
                await this.fileOps.CreateDirectoryAsync(dir).ConfigureAwait(false);
                await using var source = File.OpenRead(file.Value);
                await this.CopyToRemoteAsync(source, target).ConfigureAwait(false);
            }

            if (this.fileOps is ILinuxFileOperationsExecuter linux)
                await linux.SetFileModeAsync(this.fileOps.CombinePath(this.BinPath, this.executableName), Convert.ToInt32("755", 8)).ConfigureAwait(false);

            // Written last, so an interrupted copy leaves the old digest or none and the next call
            // copies again.
            await using var digest = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(package.ContentDigest));
            await this.CopyToRemoteAsync(digest, digestPath).ConfigureAwait(false);
        }

        await this.fileOps.CreateDirectoryAsync(this.ExtensionsPath).ConfigureAwait(false);
        var remote = (await this.fileOps.GetFileSystemInfosAsync(this.ExtensionsPath, MaskingContext.Default).ConfigureAwait(false))
            .OfType<SlimFileInfo>()
            .ToDictionary(f => Path.GetFileNameWithoutExtension(f.Name), StringComparer.OrdinalIgnoreCase);
        var local = (extensions ?? []).ToList();

        foreach (var e in local)
        {
            // Skipped only when both size and UTC write time match. The time set below makes the
            // next check match.
            if (remote.TryGetValue(e.Name, out var r) && r.Size == e.Size && r.LastWriteTimeUtc == e.ModifiedTime)
                continue;

            var target = this.fileOps.CombinePath(this.ExtensionsPath, e.Name + ".upack");
            await using (var source = openExtension(e.Name))
                await this.CopyToRemoteAsync(source, target).ConfigureAwait(false);
            await this.fileOps.SetLastWriteTimeAsync(target, e.ModifiedTime).ConfigureAwait(false);
        }

        // Every remote file whose base name matches no requested extension is deleted. An empty
        // list deletes them all.
        var stale = remote.Where(r => !local.Any(l => string.Equals(l.Name, r.Key, StringComparison.OrdinalIgnoreCase))).Select(r => r.Value.FullName).ToArray();
        if (stale.Length > 0)
            await this.fileOps.DeleteFilesAsync(stale).ConfigureAwait(false);
    }

    /// <summary>
    /// The client of the hosted agent process, started on first use.
    /// </summary>
    public async Task<PrivobexAgentClient> GetHostProcessAsync()
    {
        // Serializes callers so only one process is started.
        await this.startLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (this.client != null)
                return this.client;

            var process = this.processExecuter.CreateProcess(new RemoteProcessStartInfo
            {
                FileName = this.fileOps.CombinePath(this.BinPath, this.executableName),
                Arguments = $"--stdio \"--temp={this.tempPath}\"",
                WorkingDirectory = this.BinPath
            });

            var transport = new LineFrameTransport(process.SendInputAsync, process.Terminate);
            // Attached before Start so no early output line is missed.
            process.OutputDataReceived += (s, e) => transport.LineReceived(e.Data);
            process.Start();
            // Process exit feeds null, which ends the connection's input.
            _ = process.WaitAsync(CancellationToken.None).ContinueWith(_ => transport.LineReceived(null), TaskScheduler.Default);

            var connection = new AgentProtocolConnection(transport);
            connection.Start();
            var client = new PrivobexAgentClient(AgentType.Hosted, connection, new AgentEndpoint("localhost", HostedAgentProcess.DefaultPort, null), null);
            // The fields are set only after the handshake succeeds, so after a failure the next
            // call starts again.
            await client.ConnectAsync().ConfigureAwait(false);

            this.process = process;
            this.client = client;
            return client;
        }
        finally
        {
            this.startLock.Release();
        }
    }

    public void Dispose()
    {
        // The client is disposed before the process is terminated.
        this.client?.Dispose();
        this.process?.Terminate();
        this.process?.Dispose();
    }

    private async Task<string?> ReadTextAsync(string path)
    {
        if (!await this.fileOps.FileExistsAsync(path).ConfigureAwait(false))
            return null;

        await using var stream = await this.fileOps.OpenFileAsync(path, FileMode.Open, FileAccess.Read).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        return (await reader.ReadToEndAsync().ConfigureAwait(false)).Trim();
    }
    private async Task CopyToRemoteAsync(Stream source, string target)
    {
        await using var stream = await this.fileOps.OpenFileAsync(target, FileMode.Create, FileAccess.Write).ConfigureAwait(false);
        await source.CopyToAsync(stream).ConfigureAwait(false);
    }
}
