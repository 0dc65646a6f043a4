using System.Diagnostics;
using Npgsql;
using Xunit;

namespace Otter.Tests.Service;

public class RunCommandTests
{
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
        while (!File.Exists(Path.Combine(root, "Otter.sln")))
            root = Path.GetDirectoryName(root)!;
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var otter = Path.Combine(root, "005_PrivobexOtterService", "bin", config, "net10.0", "otter.dll");
        if (!File.Exists(Path.ChangeExtension(otter, ".runtimeconfig.json")))
            return;

        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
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
            await Task.WhenAny(allStarted.Task, process.WaitForExitAsync(), Task.Delay(TimeSpan.FromMinutes(2)));
            lock (output)
                Assert.True(allStarted.Task.IsCompleted, string.Join(Environment.NewLine, output));
        }
        finally
        {
            process.Kill(true);
        }
    }

    /// <summary>
    /// The supervisor starts the service again with "--databaseImportFile" after an import was asked for: the file, an
    /// export of a new database, is imported (so a server added after the export is gone), and the process then ends for
    /// its restart.
    /// </summary>
    [Fact]
    public async Task RunWithADatabaseImportFileImportsIt()
    {
        var server = Environment.GetEnvironmentVariable("OTTER_POSTGRES_CONNECTION_STRING");
        if (string.IsNullOrEmpty(server))
            return;

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Otter.sln")))
            root = Path.GetDirectoryName(root)!;
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var otter = Path.Combine(root, "005_PrivobexOtterService", "bin", config, "net10.0", "otter.dll");
        if (!File.Exists(Path.ChangeExtension(otter, ".runtimeconfig.json")))
            return;

        var name = "otter_test_" + Guid.NewGuid().ToString("N")[..12];
        var db = new NpgsqlConnectionStringBuilder(server) { Database = name }.ConnectionString;
        var file = Path.Combine(Path.GetTempPath(), name + ".ahdbexp");
        var output = new List<string>();
        Process Start(params string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args.Prepend(otter))
                startInfo.ArgumentList.Add(arg);
            startInfo.Environment["POSTGRES_CONNECTION_STRING"] = db;
            var process = new Process { StartInfo = startInfo };
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        Sql(server, $"CREATE DATABASE \"{name}\"");
        try
        {
            using (var upgrade = Start("upgradedb"))
                await upgrade.WaitForExitAsync();
            using (var export = Start("database", "export", "--file=" + file))
                await export.WaitForExitAsync();
            Sql(db, "SELECT \"Servers_CreateOrUpdateServer\"('after-export', 'N', NULL, NULL, NULL, TRUE, NULL, NULL)");

            using var process = Start("run", "--unsupervised", "--mode=serviceonly", "--databaseImportFile=" + file, "--supervisorPid=" + Environment.ProcessId);
            try
            {
                await Task.WhenAny(process.WaitForExitAsync(), Task.Delay(TimeSpan.FromMinutes(1)));
            }
            finally
            {
                process.Kill(true);
            }

            lock (output)
                Assert.True(Sql(db, "SELECT COUNT(*) FROM \"Servers\" WHERE \"Server_Name\" = 'after-export'") is 0L, string.Join(Environment.NewLine, output));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            Sql(server, $"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)");
            File.Delete(file);
        }
    }

    private static object? Sql(string connectionString, string sql)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        return command.ExecuteScalar();
    }
}
