using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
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
    /// The web application's messages reach the service in the supervised child: a server added after the service's
    /// start-up check is checked (its agent refuses the connection) as soon as "Refresh Statuses" is clicked on /servers.
    /// </summary>
    [Fact]
    public async Task RefreshStatusesChecksANewServerAtOnce()
    {
        int? serverId = null;
        var agent = $"<Privobex.Otter.Extensions.Agents.Tcp.TcpAgent Assembly=\"OtterCoreEx\"><Properties HostName=\"127.0.0.1\" Port=\"{GetFreePort()}\" /></Privobex.Otter.Extensions.Agents.Tcp.TcpAgent>";
        await RunAsync([], async (client, output) =>
        {
            if (serverId == null)
            {
                lock (output)
                {
                    if (!output.Any(l => l.Contains("Server Checker: Checking servers")))
                        return false;
                }
                serverId = DB.Servers_CreateOrUpdateServer("refresh-" + Guid.NewGuid().ToString("N")[..8], "N", Agent_Configuration: agent, Active_Indicator: Privobex.Data.YNIndicator.Yes);
                await PostAsync(client, "/log-in", "Log In", "Admin");
                await PostAsync(client, "/servers", "Refresh Statuses", null);
            }
            return DB.Servers_GetServerSlim(serverId).AgentStatus_Code == "E";
        });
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
        using var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(10) };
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

    /// <summary>
    /// Posts the page's form back with the named button, as a browser would; text and password boxes get <paramref name="text"/>.
    /// </summary>
    private static async Task PostAsync(HttpClient client, string path, string button, string? text)
    {
        var html = await client.GetStringAsync(path);
        using var content = new MultipartFormDataContent();
        foreach (Match input in Regex.Matches(html, "<input[^>]*name=\"([^\"]+)\"[^>]*>"))
        {
            var type = Regex.Match(input.Value, "type=\"([^\"]*)\"").Groups[1].Value;
            if (type is not ("submit" or "checkbox" or "radio"))
                content.Add(new StringContent(text != null && type is "text" or "password" ? text : WebUtility.HtmlDecode(Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value)), input.Groups[1].Value);
        }
        var clicked = Regex.Match(html, "<button[^>]*name=\"([^\"]+)\"[^>]*value=\"([^\"]*)\"[^>]*>\\s*" + Regex.Escape(button));
        Assert.True(clicked.Success, $"no button '{button}' on {path}");
        content.Add(new StringContent(clicked.Groups[2].Value), clicked.Groups[1].Value);
        (await client.PostAsync(path, content)).EnsureSuccessStatusCode();
    }

    private static int GetFreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
