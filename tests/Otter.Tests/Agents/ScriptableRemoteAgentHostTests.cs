using Privobex.Agents;
using Privobex.Agents.Hosting;
using Xunit;

namespace Otter.Tests.Agents;

public class ScriptableRemoteAgentHostTests
{
    [Fact]
    public async Task CopiesTheAgentBuildOnceAndMirrorsTheExtensions()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var build = Directory.CreateDirectory(Path.Combine(root, "build")).FullName;
            var remote = Path.Combine(root, "remote");
            await File.WriteAllTextAsync(Path.Combine(build, "Otter.Agent"), "agent");
            var local = new LocalFileOperationsExecuter();
            Directory.CreateDirectory(Path.Combine(remote, "Agent", "Extensions"));
            // This package is not in the extension list, so mirroring is expected to remove it.
            await File.WriteAllTextAsync(Path.Combine(remote, "Agent", "Extensions", "Stale.upack"), "old");

            var time = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var extensions = new[] { new AgentExtensionInfo("Sample", 4, time) };
            // The package's content digest is given to the host as the build it expects.
            using var package = AgentUpdatePackage.FromDeduplicatedDirectory(build, root, null);
            int opened = 0;
            // Counts requests for extension content. Across both calls it must stay at 1, so the
            // second call must not fetch Sample again.
            Stream open(string name)
            {
                opened++;
                return new MemoryStream("data"u8.ToArray());
            }

            using var host = new ScriptableRemoteAgentHost(remote, "Otter.Agent", package.ContentDigest, local, new LocalAgentProcesses());
            await host.EnsureAgentBinariesAsync(() => package, extensions, open);
            // The build factory throws here, so this call passes only if the build copied by the
            // first call is recognised as current.
            await host.EnsureAgentBinariesAsync(() => throw new InvalidOperationException("The build is current."), extensions, open);

            Assert.Equal("agent", await File.ReadAllTextAsync(Path.Combine(remote, "Agent", "bin", "Otter.Agent")));
            Assert.Equal(time, File.GetLastWriteTimeUtc(Path.Combine(remote, "Agent", "Extensions", "Sample.upack")));
            Assert.False(File.Exists(Path.Combine(remote, "Agent", "Extensions", "Stale.upack")));
            Assert.Equal(1, opened);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Runs the host's processes on this machine.
    /// </summary>
    private sealed class LocalAgentProcesses : IRemoteProcessExecuter
    {
        public IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo) => new LocalProcess(startInfo);
        public Task<string?> GetEnvironmentVariableValueAsync(string name) => Task.FromResult(Environment.GetEnvironmentVariable(name));
    }
}
