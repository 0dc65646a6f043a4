using System.Management.Automation.Runspaces;
using Privobex.Agents;
using Privobex.Agents.PowerShell;
using Xunit;

namespace Otter.Tests.Agents;

/// <summary>
/// The PowerShell agent client's scripts, run in a runspace on this machine (WinRM remoting needs a Windows host), and
/// the PowerShell agent's nested agents.
/// </summary>
public class PowerShellAgentClientTests
{
    [Fact]
    public async Task ProcessesStreamTheirOutputAndTakeInputZipsRoundTripAndDirectoriesWithFilesDelete()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var runspace = RunspaceFactory.CreateRunspace();
        runspace.Open();
        using var client = new PowerShellAgentClient(new AgentRunspacePool(runspace, null), dir);
        try
        {
            var lines = new List<string>();
            using var process = ((IRemoteProcessExecuter)client).CreateProcess(OperatingSystem.IsWindows()
                ? new RemoteProcessStartInfo { FileName = "findstr.exe", Arguments = "x*" }
                : new RemoteProcessStartInfo { FileName = "/bin/cat" });
            process.OutputDataReceived += (s, e) => { lock (lines) lines.Add(e.Data); };
            process.Start();
            await process.SendInputAsync("first");
            await process.SendInputAsync("second");
            for (int i = 0; i < 100 && lines.Count < 2; i++)
                await Task.Delay(100);
            Assert.Equal(["first", "second"], lines);
            process.Terminate();

            var echo = ((IRemoteProcessExecuter)client).CreateProcess(OperatingSystem.IsWindows()
                ? new RemoteProcessStartInfo { FileName = "cmd.exe", Arguments = "/c exit 3" }
                : new RemoteProcessStartInfo { FileName = "/bin/sh", Arguments = "-c \"exit 3\"" });
            echo.Start();
            await echo.WaitAsync(CancellationToken.None);
            Assert.Equal(3, echo.ExitCode);

            var fileOps = client.GetFileOps();
            Directory.CreateDirectory(Path.Combine(dir, "src", "sub"));
            File.WriteAllText(Path.Combine(dir, "src", "sub", "a.txt"), "zipped");
            await fileOps.CreateZipFileAsync(Path.Combine(dir, "src"), Path.Combine(dir, "a.zip"));
            await fileOps.ExtractZipFileAsync(Path.Combine(dir, "a.zip"), Path.Combine(dir, "out"), true);
            Assert.Equal("zipped", File.ReadAllText(Path.Combine(dir, "out", "sub", "a.txt")));
            await fileOps.DeleteDirectoryAsync(Path.Combine(dir, "out"));
            Assert.False(Directory.Exists(Path.Combine(dir, "out")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ProcessEndedAfterItsClientIsDisposedClosesItsRunspace()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var runspace = RunspaceFactory.CreateRunspace();
        runspace.Open();
        try
        {
            var client = new PowerShellAgentClient(new AgentRunspacePool(runspace, null), dir);
            using var process = ((IRemoteProcessExecuter)client).CreateProcess(OperatingSystem.IsWindows()
                ? new RemoteProcessStartInfo { FileName = "findstr.exe", Arguments = "x*" }
                : new RemoteProcessStartInfo { FileName = "/bin/cat" });
            process.Start();
            client.Dispose();

            process.Terminate();
            process.Dispose();

            Assert.Equal(RunspaceState.Closed, runspace.RunspaceStateInfo.State);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// A simulated PowerShell agent's nested agent (another user's) is simulated too, so a simulation connects nowhere.
    /// </summary>
    [Fact]
    public void NestedAgentOfASimulatedAgentIsSimulated()
    {
        var agent = new Privobex.Otter.Extensions.Agents.PowerShell.PowerShellAgent(simulated: true) { ServerName = "web01" };

        Assert.True(agent.GetNestedAgent(false, "deploy", null).Simulated);
    }
}
