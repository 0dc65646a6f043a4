using System.Diagnostics;
using System.Net.Sockets;
using Otter.Tests.Core;
using Privobex.Otter;
using Privobex.Otter.Data;
using Xunit;

namespace Otter.Tests.Service;

/// <summary>
/// Runs the built service as a user does, "otter run" with its supervisor, over the fixture's new database.
/// </summary>
[Collection(DatabaseCollection.Name)]
public class SupervisedRunTests
{
    [Fact]
    public async Task WebOnlyModeServesTheWebApplication()
    {
        await RunAsync(["--mode=webonly"], async (client, _) => (await client.GetAsync("/log-in")).IsSuccessStatusCode);
    }

    /// <summary>
    /// With high availability on, the node becomes primary, so the primary-only Update Checker runs; its error (the
    /// vendor's update feed does not resolve here) reaches the error log with its detail, from the service alone.
    /// </summary>
    [Fact]
    public async Task HighAvailabilityNodeBecomesPrimaryAndTheServiceLogsItsErrors()
    {
        OtterConfig.Service.HighAvailabilityMode = true;
        try
        {
            await RunAsync(["--mode=serviceonly"], (_, _) => Task.FromResult(
                DB.ClusterNodes_GetNodes("S").Any(n => n.Primary_Indicator == true)
                && DB.LogMessages_GetMessages(10, Category_Name: "Update Checker").Any(m => DB.LogMessages_GetMessage(m.LogMessage_Id).Details_Bytes != null)));
        }
        finally
        {
            OtterConfig.Service.HighAvailabilityMode = false;
        }
    }

    private static async Task RunAsync(string[] args, Func<HttpClient, List<string>, Task<bool>> done)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Otter.sln")))
            root = Path.GetDirectoryName(root)!;
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var otter = Path.Combine(root, "005_PrivobexOtterService", "bin", config, "net10.0", "otter");
        if (!File.Exists(otter))
            return;

        var url = "http://127.0.0.1:" + GetFreePort();
        var startInfo = new ProcessStartInfo(otter) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(otter)! };
        startInfo.ArgumentList.Add("run");
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        startInfo.Environment["ASPNETCORE_URLS"] = url;

        var output = new List<string>();
        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var client = new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(10) };
        try
        {
            var until = DateTime.UtcNow.AddMinutes(2);
            var ok = false;
            while (!ok && DateTime.UtcNow < until && !process.HasExited)
            {
                await Task.Delay(1000);
                try
                {
                    ok = await done(client, output);
                }
                catch (HttpRequestException)
                {
                }
            }

            lock (output)
                Assert.True(ok, string.Join(Environment.NewLine, output));
        }
        finally
        {
            process.Kill(true);
            await process.WaitForExitAsync();
        }
    }

    private static int GetFreePort()
    {
        using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }
}
