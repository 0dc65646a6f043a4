using Xunit;
using Privobex.Agents;

namespace Otter.Tests.Agents;

public class LocalExecutersTests
{
    [Fact]
    public async Task LocalProcessRunsAndReturnsOutputAndExitCode()
    {
        var lines = new List<string>();
        // Each shell expands GREETING from the child's environment and exits with 3, so output and
        // exit code both come from the child process.
        var psi = OperatingSystem.IsWindows()
            ? new RemoteProcessStartInfo { FileName = "cmd.exe", Arguments = "/c echo %GREETING% & exit 3" }
            : new RemoteProcessStartInfo { FileName = "/bin/sh", Arguments = "-c \"echo $GREETING; exit 3\"" };
        psi.EnvironmentVariables["GREETING"] = "hello agent";

        using var process = new LocalProcess(psi);
        // Output events can arrive on another thread, hence the lock. Trim drops the space cmd
        // echoes before "&".
        process.OutputDataReceived += (s, e) => { lock (lines) lines.Add(e.Data.Trim()); };
        process.Start();
        await process.WaitAsync(CancellationToken.None);

        Assert.Equal(3, process.ExitCode);
        Assert.Contains("hello agent", lines);
    }

    [Fact]
    public async Task SimulatedFileOperationsReadButDoNotWrite()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var file = Path.Combine(dir, "a.txt");
            await File.WriteAllTextAsync(file, "original");
            // The simulated executer wraps the local one. Writes and deletes are expected to have
            // no effect, while reads still reach the disk.
            var ops = new SimulatedFileOperationsExecuter(new LocalFileOperationsExecuter());

            await using (var s = await ops.OpenFileAsync(file, FileMode.Create, FileAccess.Write))
                await s.WriteAsync("changed"u8.ToArray());
            await ops.DeleteFilesAsync([file]);

            Assert.True(await ops.FileExistsAsync(file));
            Assert.Equal("original", await File.ReadAllTextAsync(file));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
