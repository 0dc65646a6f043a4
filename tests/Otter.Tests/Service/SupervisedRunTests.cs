using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Npgsql;
using Xunit;

namespace Otter.Tests.Service;

/// <summary>
/// Runs the built service as a user does, "otter run" with its supervisor, over a new database of its own (which
/// "otter upgradedb" fills, as a user's first run would).
/// </summary>
public class SupervisedRunTests
{
    [Fact]
    public async Task WebOnlyModeServesTheWebApplication()
    {
        await RunAsync(["--mode=webonly"], null, async (client, _, _) => (await client.GetAsync("/log-in")).IsSuccessStatusCode);
    }

    private const string HighAvailability = "CALL \"Configuration_SetValue\"('Service.HighAvailabilityMode', 'True')";

    /// <summary>
    /// The web application's messages reach the service in the supervised child, through the database in high
    /// availability: a server added after the service's start-up check is checked (its agent refuses the connection)
    /// as soon as "Refresh Statuses" is clicked on /servers.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData(HighAvailability)]
    public async Task RefreshStatusesChecksANewServerAtOnce(string? setUp)
    {
        object? serverId = null;
        var agent = $"<Privobex.Otter.Extensions.Agents.Tcp.TcpAgent Assembly=\"OtterCoreEx\"><Properties HostName=\"127.0.0.1\" Port=\"{GetFreePort()}\" /></Privobex.Otter.Extensions.Agents.Tcp.TcpAgent>";
        await RunAsync([], setUp, async (client, output, db) =>
        {
            if (serverId == null)
            {
                lock (output)
                {
                    if (!output.Any(l => l.Contains("Server Checker: Checking servers")))
                        return false;
                }
                serverId = Sql(db, "SELECT \"@Server_Id\" FROM \"Servers_CreateOrUpdateServer\"('refresh', 'N', NULL, NULL, $1::xml, TRUE, NULL, NULL)", agent);
                await PostAsync(client, "/log-in", "Log In", "Admin");
            }
            await PostAsync(client, "/servers", "Refresh Statuses", null);
            return (string?)Sql(db, "SELECT \"AgentStatus_Code\" FROM \"Servers\" WHERE \"Server_Id\" = $1", serverId) == "E";
        });
    }

    /// <summary>
    /// With high availability on, the node becomes primary, so the primary-only Update Checker runs; its error (the
    /// vendor's update feed does not resolve here) reaches the error log with its detail, from the service alone.
    /// </summary>
    [Fact]
    public async Task HighAvailabilityNodeBecomesPrimaryAndTheServiceLogsItsErrors()
    {
        await RunAsync(["--mode=serviceonly"], HighAvailability, (_, _, db) => Task.FromResult(
            Sql(db, "SELECT 1 FROM \"ClusterNodes\" WHERE \"NodeType_Code\" = 'S' AND \"Primary_Indicator\"") != null
            && Sql(db, "SELECT 1 FROM \"LogMessages\" WHERE \"Category_Name\" = 'Update Checker' AND \"Details_Bytes\" IS NOT NULL") != null));
    }

    /// <summary>
    /// A job runs a script of the Default raft: Get-Asset reads a file of the script's raft on the local server, and a
    /// script that does not compile or is gone is named in the log.
    /// </summary>
    [Theory]
    [InlineData("for server localhost { Get-Asset a.txt; }", "Asset a.txt written.")]
    [InlineData("Log-Information \"unclosed;", "Job script \"b.otter\" compilation errors")]
    [InlineData(null, "^Error processing job script \"b.otter\": Item \"Default::Script::b.otter\" was not found\\.$")]
    public async Task AJobRunsItsScriptOfTheDefaultRaft(string? script, string logged)
    {
        var raftItem = "SELECT \"Rafts_CreateOrUpdateRaftItem\"(\"Raft_Id\", {0}, '{1}', NOW(), 'tests', CONVERT_TO('{2}', 'UTF8'), NULL) FROM \"Rafts\" WHERE \"Raft_Name\" = 'Default';";
        var setUp = "SELECT \"Servers_CreateOrUpdateServer\"('localhost', 'N', NULL, NULL, '<Privobex.Otter.Extensions.Agents.Local.LocalAgent Assembly=\"Otter.Core\"><Properties /></Privobex.Otter.Extensions.Agents.Local.LocalAgent>', TRUE, NULL, NULL);"
            + string.Format(raftItem, 6, "a.txt", "a") + (script == null ? "" : string.Format(raftItem, 2, "b.otter", script))
            + "SELECT \"Jobs_CreateNonRecurringJob\"('b', '<Privobex.Otter.Jobs.JobConfiguration Assembly=\"Otter.Core\"><Properties JobType=\"Orchestration\" ServerTargeting=\"None\"><ScriptId>Default::Script::b.otter</ScriptId></Properties></Privobex.Otter.Jobs.JobConfiguration>', NULL, NOW(), NULL, NULL);";
        await RunAsync(["--mode=serviceonly"], setUp, (_, _, db) => Task.FromResult(
            Sql(db, "SELECT 1 FROM \"ScopedExecutionLogEntries\" WHERE CONVERT_FROM(\"LogEntry_Text\", 'UTF8') ~ $1", logged) != null));
    }

    /// <summary>
    /// After an import request the supervisor starts its child again with "--databaseImportFile": the file, exported
    /// before a server was added, is imported, so the server is gone when the child ends for its restart.
    /// </summary>
    [Fact]
    public async Task RunWithADatabaseImportFileImportsIt()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ahdbexp");
        try
        {
            await RunAsync(["--unsupervised", "--mode=serviceonly", "--databaseImportFile=" + file, "--supervisorPid=" + Environment.ProcessId],
                "SELECT \"Servers_CreateOrUpdateServer\"('after-export', 'N', NULL, NULL, NULL, TRUE, NULL, NULL)",
                (_, _, db) => Task.FromResult(Sql(db, "SELECT 1 FROM \"Servers\" WHERE \"Server_Name\" = 'after-export'") == null),
                ["database", "export", "--file=" + file]);
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// Runs "otter run" with <paramref name="args"/> over a new database, after "otter upgradedb", the otter command
    /// <paramref name="before"/> and the SQL <paramref name="setUp"/>, until <paramref name="done"/> holds; it is asked
    /// once more when the process has ended.
    /// </summary>
    private static async Task RunAsync(string[] args, string? setUp, Func<HttpClient, List<string>, string, Task<bool>> done, string[]? before = null)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Otter.sln")))
            root = Path.GetDirectoryName(root)!;
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var otter = Path.Combine(root, "005_PrivobexOtterService", "bin", config, "net10.0", "otter");
        var server = Environment.GetEnvironmentVariable("OTTER_POSTGRES_CONNECTION_STRING");
        if (!File.Exists(otter) || string.IsNullOrEmpty(server))
            return;

        var name = "otter_test_" + Guid.NewGuid().ToString("N")[..12];
        Sql(server, $"CREATE DATABASE \"{name}\"");
        var db = new NpgsqlConnectionStringBuilder(server) { Database = name }.ConnectionString;
        var url = "http://127.0.0.1:" + GetFreePort();
        var output = new List<string>();
        Process Start(params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(otter, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(otter)! };
            startInfo.Environment["POSTGRES_CONNECTION_STRING"] = db;
            startInfo.Environment["ASPNETCORE_URLS"] = url;
            var process = new Process { StartInfo = startInfo };
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        using (var upgrade = Start("upgradedb"))
            await upgrade.WaitForExitAsync();
        if (before != null)
        {
            using var command = Start(before);
            await command.WaitForExitAsync();
        }
        if (setUp != null)
            Sql(db, setUp);

        using var process = Start(["run", .. args]);
        using var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(20) };
        try
        {
            var until = DateTime.UtcNow.AddMinutes(2);
            var ok = false;
            var exited = false;
            while (!ok && DateTime.UtcNow < until && !exited)
            {
                await Task.Delay(1000);
                exited = process.HasExited;
                try
                {
                    ok = await done(client, output, db);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    lock (output)
                        output.Add(ex.Message);
                }
            }

            lock (output)
                Assert.True(ok, string.Join(Environment.NewLine, output));
        }
        finally
        {
            process.Kill(true);
            await process.WaitForExitAsync();
            NpgsqlConnection.ClearAllPools();
            Sql(server, $"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)");
        }
    }

    private static object? Sql(string connectionString, string sql, object? value = null)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        if (value != null)
            command.Parameters.Add(new NpgsqlParameter { Value = value });
        return command.ExecuteScalar();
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
