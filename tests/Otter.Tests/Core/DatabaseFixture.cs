using Npgsql;
using Privobex.Otter;
using Xunit;

namespace Otter.Tests.Core;

/// <summary>
/// A new PostgreSQL database with the product's schema scripts applied, reached through
/// SharedConfig as the service reaches it; dropped when the tests end.
/// </summary>
public sealed class DatabaseFixture : IDisposable
{
    private const string Variable = "POSTGRES_CONNECTION_STRING";
    /// <summary>
    /// Captured at construction so Dispose can put the variable back as it was.
    /// </summary>
    private readonly string? previousConnectionString = Environment.GetEnvironmentVariable(Variable);
    private readonly string serverConnectionString;
    /// <summary>
    /// Twelve hex characters of a GUID give each run its own database.
    /// </summary>
    private readonly string databaseName = "otter_test_" + Guid.NewGuid().ToString("N")[..12];

    public DatabaseFixture()
    {
        this.serverConnectionString = Environment.GetEnvironmentVariable("OTTER_POSTGRES_CONNECTION_STRING") ?? "Host=127.0.0.1;Port=5432;Database=postgres;Username=otter;Password=otter";
        // Runs against the server connection, since the new database does not exist yet.
        Execute(this.serverConnectionString, $"CREATE DATABASE \"{this.databaseName}\"");

        var connectionString = new NpgsqlConnectionStringBuilder(this.serverConnectionString) { Database = this.databaseName }.ConnectionString;
        // Scripts run in ordinal file-name order, so a script's name decides when it runs.
        foreach (var script in Directory.GetFiles(FindScriptsDirectory(), "*.sql").Order(StringComparer.Ordinal))
            Execute(connectionString, File.ReadAllText(script));

        Environment.SetEnvironmentVariable(Variable, connectionString);
        // force makes SharedConfig read the variable that was just set.
        SharedConfig.Initialize(force: true);
    }

    public void Dispose()
    {
        // Pooled connections to the test database are cleared first. FORCE ends any sessions that
        // remain, so the drop does not fail.
        NpgsqlConnection.ClearAllPools();
        Execute(this.serverConnectionString, $"DROP DATABASE IF EXISTS \"{this.databaseName}\" WITH (FORCE)");
        // A null saved value removes the variable again.
        Environment.SetEnvironmentVariable(Variable, this.previousConnectionString);
        SharedConfig.Initialize(force: true);
    }

    private static void Execute(string connectionString, string sql)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    private static string FindScriptsDirectory()
    {
        // Walks up from the output directory until a folder holding the scripts is found. If none
        // is found, it throws.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, "001_PrivobexOtter", "SqlScriptsPostgres");
            if (Directory.Exists(path))
                return path;
        }

        throw new DirectoryNotFoundException("001_PrivobexOtter/SqlScriptsPostgres was not found above " + AppContext.BaseDirectory);
    }
}

/// <summary>
/// Tests that use the database or change the process's connection settings run one at a time.
/// </summary>
[CollectionDefinition(Name)]
public sealed class DatabaseCollection : ICollectionFixture<DatabaseFixture>
{
    public const string Name = "Database";
}
