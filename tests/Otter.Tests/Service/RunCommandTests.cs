using System.Diagnostics;
using Xunit;

namespace Otter.Tests.Service;

public class RunCommandTests
{
    /// <summary>
    /// Each name must appear with "started" on the same output line, spelled exactly as the service
    /// writes it.
    /// </summary>
    private static readonly string[] RunnerNames =
    [
        "Job Dispatcher", "Routine Configuration", "Server Checker", "Execution Dispatcher",
        "Update Checker", "Infrastrucure Sync", "Log Retention", "Raft Analyzer",
        "Failover Detection", "Service Heartbeat", "Proxy Configuration"
    ];

    /// <summary>
    /// Runs the built service as "otter run --unsupervised --mode=serviceonly" with this process as its supervisor, so it
    /// ends with the test at the latest.
    /// </summary>
    [Fact]
    public async Task RunStartsEachTaskRunner()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OTTER_POSTGRES_CONNECTION_STRING")))
            return;

        var root = AppContext.BaseDirectory;
        // Walks up from the test output to the folder that holds Otter.sln.
        while (!File.Exists(Path.Combine(root, "Otter.sln")))
            root = Path.GetDirectoryName(root)!;
        // The output folder's parent is the build configuration, so the service is taken from the
        // same configuration as the tests.
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var otter = Path.Combine(root, "005_PrivobexOtterService", "bin", config, "net10.0", "otter.dll");
        // Skips when the service has not been built.
        if (!File.Exists(Path.ChangeExtension(otter, ".runtimeconfig.json")))
            return;

        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // --supervisorPid names this process, so the service ends with the test at the latest.
        foreach (var arg in new[] { otter, "run", "--unsupervised", "--mode=serviceonly", "--supervisorPid=" + Environment.ProcessId })
            startInfo.ArgumentList.Add(arg);

        var output = new List<string>();
        var allStarted = new TaskCompletionSource();
        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null)
                return;
            lock (output)
            {
                output.Add(e.Data);
                // Output handlers run on other threads, so the check is made under the same lock
                // as the list.
                if (RunnerNames.All(n => output.Any(l => l.Contains(n) && l.Contains("started"))))
                    allStarted.TrySetResult();
            }
        };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            // Ends when everything has started, when the service exits, or after two minutes; only
            // the first case passes.
            await Task.WhenAny(allStarted.Task, process.WaitForExitAsync(), Task.Delay(TimeSpan.FromMinutes(2)));
            lock (output)
                Assert.True(allStarted.Task.IsCompleted, string.Join(Environment.NewLine, output));
        }
        finally
        {
            // true kills the whole process tree.
            process.Kill(true);
        }
    }
}
