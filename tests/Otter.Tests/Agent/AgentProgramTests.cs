using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Otter.Extensions.Agents.Tcp;
using Xunit;

namespace Otter.Tests.Agent;

/// <summary>
/// The agent program (Otter.Agent) as a child process, reached the ways the service reaches it.
/// </summary>
public class AgentProgramTests
{
    [Fact]
    public async Task TcpAgentWithAKeyRunsAProcessAndAFileOperationOnTheProgram()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // 16 random bytes, passed to the agent as 32 hex digits.
        var key = RandomNumberGenerator.GetBytes(16);
        // The port is only known to be unused when probed; the agent takes it afterwards.
        var port = FreePort();
        using var agentProcess = StartAgent(null, $"--port={port}", $"--key={AgentEndpoint.FormatEncryptionKey(key)}", $"--temp={dir}");
        var errors = new ConcurrentQueue<string>();
        // Kept so the agent's report of a key mismatch can be checked below.
        agentProcess.ErrorDataReceived += (s, e) => errors.Enqueue(e.Data);
        try
        {
            var agent = new TcpAgent { HostName = "127.0.0.1", Port = port, EncryptionKey = key };
            using var client = new PrivobexAgentClient(AgentType.Otter, agent.GetEndpoint(), null);
            // Retried because the agent process needs time before it listens.
            await ConnectWithRetryAsync(client.ConnectAsync);
            var status = await client.GetAgentStatusAsync();
            // An assembly named Otter.Agent shows the client reached the agent program.
            Assert.Contains(status.Assemblies, a => a.StartsWith("Otter.Agent,"));

            var file = Path.Combine(dir, "a.txt");
            var fileOps = new RemoteFileOperationsExecuter(client);
            await using (var s = await fileOps.OpenFileAsync(file, FileMode.Create, FileAccess.Write))
                await s.WriteAsync("written through the agent"u8.ToArray());
            await using (var s = await fileOps.OpenFileAsync(file, FileMode.Open, FileAccess.Read))
                Assert.Equal("written through the agent", await new StreamReader(s).ReadToEndAsync());

            // The process reads the file written through the agent, by a name relative to its
            // working directory.
            Assert.Equal(["written through the agent"], await RunAsync(client, "a.txt", dir));

            // A fresh random key cannot match the agent's, so connecting must fail and the agent
            // must say so on stderr within 5 seconds.
            using var wrongKey = new PrivobexAgentClient(AgentType.Otter, new AgentEndpoint("127.0.0.1", port, RandomNumberGenerator.GetBytes(16)), null);
            await Assert.ThrowsAnyAsync<Exception>(wrongKey.ConnectAsync);
            Assert.True(SpinWait.SpinUntil(() => errors.Any(l => l?.Contains("different encryption keys") == true), 5000));
        }
        finally
        {
            // Killed in finally so a failed assertion does not leave the agent running with the
            // directory in use.
            agentProcess.Kill();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task PullAgentProgramDialsTheServersListener()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        // The certificate names both localhost and 127.0.0.1.
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // Valid from a day ago to a day ahead, so small clock differences do not reject it.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var trusted = Path.Combine(dir, "trusted.pem");
        // Given to the agent through SSL_CERT_FILE in StartAgent, so it accepts the test server's
        // certificate.
        File.WriteAllText(trusted, certificate.ExportCertificatePem());

        var key = RandomNumberGenerator.GetBytes(16);
        var port = FreePort();
        // The PFX round trip gives the server a certificate loaded together with its private key.
        using var server = new TestPullServer(port, X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null), key);
        server.Start();
        // The agent's id is the key in base64; the server accepts only that identifier.
        using var agentProcess = StartAgent(trusted, $"--server=localhost:{port}", $"--id={Convert.ToBase64String(key)}", $"--temp={dir}");
        try
        {
            PrivobexAgentClient client = null;
            await ConnectWithRetryAsync(async () =>
            {
                // Looked up inside the retry, because the agent may not have dialled in yet.
                client = server.GetAgent(AgentType.Otter, new PullAgentHostIdentifier(key));
                await client.ConnectAsync();
            });

            File.WriteAllText(Path.Combine(dir, "b.txt"), "pulled");
            Assert.Equal(["pulled"], await RunAsync(client, "b.txt", dir));
        }
        finally
        {
            agentProcess.Kill();
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// An agent of another build is sent the service's agent build and exits for its restart; started again, it puts
    /// every file in place, its running launcher too, which stays executable.
    /// </summary>
    [Fact]
    public async Task AnUpdatedAgentReplacesItsRunningLauncher()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Otter.sln")))
            root = Path.GetDirectoryName(root)!;
        // The name of the test's configuration folder, such as Debug, picks the same configuration
        // of the service's build.
        var build = Path.Combine(root, "005_PrivobexOtterService", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "agents", "linux-x64");
        // On Windows, or without a built agent, the test ends without checking anything.
        if (OperatingSystem.IsWindows() || !Directory.Exists(build))
            return;

        var dir = Directory.CreateTempSubdirectory().FullName;
        var files = Directory.GetFiles(build, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(build, f)).ToList();
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file))!);
            File.Copy(Path.Combine(build, file), Path.Combine(dir, file));
        }
        var launcher = Path.Combine(dir, "Otter.Agent");
        // Appending text makes the launcher differ from the build's, so the running agent counts
        // as another build.
        File.AppendAllText(launcher, "another build");
        var port = FreePort();
        Process agent = null;
        // Every start is kept in agent, so the finally kills whichever instance is running.
        Process Start() => agent = Process.Start(launcher, [$"--port={port}", $"--temp={Path.Combine(dir, "temp")}"]);
        try
        {
            using (var meta = new MetaAgentClient(new AgentEndpoint("127.0.0.1", port, null)))
            {
                Start();
                await ConnectWithRetryAsync(meta.ConnectAsync);
                await meta.UpdateAgentAsync(AgentType.Otter, AgentUpdatePackage.FromDeduplicatedDirectory(build, build, null), [], []);
                await agent.WaitForExitAsync();
                // 75 is the exit code expected when the agent exits so it can be restarted.
                Assert.Equal(75, agent.ExitCode);
            }

            Start();
            using var client = new PrivobexAgentClient(AgentType.Otter, new AgentEndpoint("127.0.0.1", port, null), null);
            await ConnectWithRetryAsync(client.ConnectAsync);
            // Every file, the launcher that was running included, must now match the build byte
            // for byte.
            Assert.All(files, f => Assert.Equal(File.ReadAllBytes(Path.Combine(build, f)), File.ReadAllBytes(Path.Combine(dir, f))));
            Assert.True(File.GetUnixFileMode(launcher).HasFlag(UnixFileMode.UserExecute));
        }
        finally
        {
            agent?.Kill();
            Directory.Delete(dir, true);
        }
    }

    private static async Task<List<string>> RunAsync(PrivobexAgentClient client, string fileName, string dir)
    {
        var lines = new List<string>();
        using var process = client.CreateProcess(OperatingSystem.IsWindows()
            ? new RemoteProcessStartInfo { FileName = "cmd.exe", Arguments = "/c type " + fileName, WorkingDirectory = dir }
            : new RemoteProcessStartInfo { FileName = "/bin/cat", Arguments = fileName, WorkingDirectory = dir });
        // Output lines may arrive on other threads, hence the lock.
        process.OutputDataReceived += (s, e) => { lock (lines) lines.Add(e.Data); };
        process.Start();
        await process.WaitAsync(CancellationToken.None);
        Assert.Equal(0, process.ExitCode);
        return lines;
    }

    private static Process StartAgent(string trustedCertificates, params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Otter.Agent.dll"));
        foreach (var a in args)
            startInfo.ArgumentList.Add(a);
        if (trustedCertificates != null)
            startInfo.Environment["SSL_CERT_FILE"] = trustedCertificates;

        var process = Process.Start(startInfo)!;
        // Reading starts at once so the redirected pipes never fill and block the agent; callers
        // add their own handlers.
        process.OutputDataReceived += (s, e) => { };
        process.ErrorDataReceived += (s, e) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static async Task ConnectWithRetryAsync(Func<Task> connect)
    {
        // Up to 151 tries 200 ms apart, about 30 seconds; only AgentConnectionException is
        // retried, and the last one is thrown.
        for (int i = 0; ; i++)
        {
            try
            {
                await connect();
                return;
            }
            catch (AgentConnectionException) when (i < 150)
            {
                await Task.Delay(200);
            }
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private sealed class TestPullServer(int port, X509Certificate2 certificate, byte[] key) : PrivobexPullAgentServer(IPAddress.Loopback, port)
    {
        /// <summary>
        /// Messages from the server are dropped.
        /// </summary>
        public override void Log(IMessage message)
        {
        }
        protected override X509Certificate GetCertificate() => certificate;
        /// <summary>
        /// Only the identifier made from this test's key is accepted.
        /// </summary>
        protected override Task ValidateConnectionAsync(PullAgentHostIdentifier hostIdentifier, IPullConnection connection, CancellationToken cancellationToken)
            => hostIdentifier.Equals(new PullAgentHostIdentifier(key)) ? Task.CompletedTask : throw new UnauthorizedAccessException();
    }
}
