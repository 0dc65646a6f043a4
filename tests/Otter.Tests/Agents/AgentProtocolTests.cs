using Xunit;
using System.Net;
using System.Net.Sockets;
using Privobex.Agents;
using Privobex.Agents.Hosting;

namespace Otter.Tests.Agents;

public class AgentProtocolTests
{
    [Fact]
    public async Task ClientRunsProcessesAndFileOperationsOnTheAgent()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The handler runs in this process with the temporary directory as its base and temp
            // path; the client's instance must be "test".
            var handler = new AgentRequestHandler(new AgentHostSettings { BasePath = dir, ExtensionsPath = Path.Combine(dir, "Extensions"), TempPath = dir, InstanceId = "test" });
            // Exactly one connection is accepted, the client's below.
            _ = Task.Run(async () =>
            {
                var tcp = await listener.AcceptTcpClientAsync();
                new AgentProtocolConnection(new StreamFrameTransport(tcp.GetStream()), handler.HandleAsync).Start();
            });

            using var client = new PrivobexAgentClient(AgentType.Hosted, new AgentEndpoint("127.0.0.1", port, null), "test");
            await client.ConnectAsync();
            // The agent runs in this process, so it reports this machine's platform.
            Assert.Equal(OperatingSystem.IsWindows() ? PrivobexAgentPlatform.Windows : PrivobexAgentPlatform.Linux, client.EnvironmentInfo.Platform);

            var fileOps = new RemoteFileOperationsExecuter(client);
            var file = Path.Combine(dir, "b.txt");
            await using (var s = await fileOps.OpenFileAsync(file, FileMode.Create, FileAccess.Write))
                await s.WriteAsync("from the client"u8.ToArray());
            Assert.Equal("from the client", await File.ReadAllTextAsync(file));
            // "from the client" is 15 bytes in UTF-8.
            Assert.Equal(15, (await fileOps.GetFileInfoAsync(file))!.Size);

            var lines = new List<string>();
            var process = client.CreateProcess(OperatingSystem.IsWindows()
                ? new RemoteProcessStartInfo { FileName = "cmd.exe", Arguments = "/c type b.txt", WorkingDirectory = dir }
                : new RemoteProcessStartInfo { FileName = "/bin/cat", Arguments = "b.txt", WorkingDirectory = dir });
            process.OutputDataReceived += (s, e) => { lock (lines) lines.Add(e.Data); };
            process.Start();
            await process.WaitAsync(CancellationToken.None);

            Assert.Equal(0, process.ExitCode);
            Assert.Equal(["from the client"], lines);
            // The agent runs in this process, so it sees the same PATH.
            Assert.Equal(Environment.GetEnvironmentVariable("PATH"), await client.GetEnvironmentVariableValueAsync("PATH"));
            // The drives are listed on the agent side; on the same machine the names must match.
            Assert.Equal(DriveInfo.GetDrives().Select(d => d.Name), (await RemoteMethodExecuter.InvokeFuncAsync(client, DriveInfo.GetDrives)).Select(d => d.Name));

            // The directory holds a subdirectory, so the delete must remove its contents too.
            Directory.CreateDirectory(Path.Combine(dir, "_E1", "sub"));
            await fileOps.DeleteDirectoryAsync(Path.Combine(dir, "_E1"));
            await fileOps.DeleteFileAsync(file);
            Assert.False(Directory.Exists(Path.Combine(dir, "_E1")) || File.Exists(file));
        }
        finally
        {
            listener.Stop();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task TheAgentProgramServesClientsOfItsInstance()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // LongRunning because Run blocks for as long as the agent serves; the test never stops it.
        _ = Task.Factory.StartNew(() => HostedAgentProcess.Run([$"--port={port}", "--instance=one"]), TaskCreationOptions.LongRunning);

        using var client = new PrivobexAgentClient(AgentType.Otter, new AgentEndpoint("127.0.0.1", port, null), "one");
        // Up to 51 tries 100 ms apart, about 5 seconds, while the agent starts listening.
        for (int i = 0; ; i++)
        {
            try
            {
                await client.ConnectAsync();
                break;
            }
            catch (AgentConnectionException) when (i < 50)
            {
                await Task.Delay(100);
            }
        }

        var status = await client.GetAgentStatusAsync();
        Assert.Contains(status.Assemblies, a => a.StartsWith("Privobex,"));

        using var other = new PrivobexAgentClient(AgentType.Otter, new AgentEndpoint("127.0.0.1", port, null), "two");
        // The agent serves instance "one" only, so any other instance name is refused.
        var ex = await Assert.ThrowsAsync<AgentConnectionException>(other.ConnectAsync);
        Assert.Equal(AgentConnectionError.IncorrectInstance, ex.Reason);

        // This agent was started without a key, so a client that has one fails with an IOException
        // that names the encrypted exchange.
        using var keyed = new PrivobexAgentClient(AgentType.Otter, new AgentEndpoint("127.0.0.1", port, new byte[16]), "one");
        Assert.Contains("encrypted exchange", (await Assert.ThrowsAsync<IOException>(keyed.ConnectAsync)).Message);
    }
}
