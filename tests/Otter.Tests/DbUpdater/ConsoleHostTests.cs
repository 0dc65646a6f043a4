using Xunit;
using System.IO.Compression;
using Npgsql;
using Privobex.DbUpdater;

namespace Otter.Tests.DbUpdater;

public class ConsoleHostTests
{
    /// <summary>
    /// Runs in a schema of its own (through the search path), which is dropped afterwards.
    /// </summary>
    [Fact]
    public async Task UpdateAppliesEachScriptOnceInNameOrder()
    {
        var connectionString = Environment.GetEnvironmentVariable("OTTER_POSTGRES_CONNECTION_STRING");
        if (string.IsNullOrEmpty(connectionString))
            return;

        var schema = "dbupdater_test_" + Guid.NewGuid().ToString("N");
        var zipPath = Path.Combine(Path.GetTempPath(), schema + ".zip");
        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync();
        await new NpgsqlCommand($"CREATE SCHEMA {schema}", conn).ExecuteNonQueryAsync();
        try
        {
            // The entries are written out of name order, so the run itself must sort them: 0002
            // inserts into the table that 0001 creates. The function body holds a semicolon inside
            // its dollar quotes.
            WriteZip(zipPath, ("0002-insert.sql", "INSERT INTO t (x) VALUES (1);"), ("0001-create.sql", "CREATE TABLE t (x INT); CREATE FUNCTION f() RETURNS INT AS $$ SELECT 1; $$ LANGUAGE sql;"));
            var scoped = connectionString + ";Search Path=" + schema;

            Assert.Equal(0, await ConsoleHost.RunAsync(["update", zipPath, "--platform=pgsql", "--connection-string=" + scoped]));
            // The second run must apply nothing. One row in t and two history rows show that each
            // script ran exactly once.
            Assert.Equal(0, await ConsoleHost.RunAsync(["update", zipPath, "--platform=pgsql", "--connection-string=" + scoped]));
            Assert.Equal(1L, await new NpgsqlCommand($"SELECT COUNT(*) FROM {schema}.t", conn).ExecuteScalarAsync());
            Assert.Equal(2L, await new NpgsqlCommand($"SELECT COUNT(*) FROM {schema}.\"__ScriptHistory\"", conn).ExecuteScalarAsync());

            WriteZip(zipPath, ("0001-create.sql", ""), ("0002-insert.sql", ""), ("0003-bad.sql", "INSERT INTO t (x) VALUES (2); SELECT * FROM missing;"));
            Assert.NotEqual(0, await ConsoleHost.RunAsync(["update", zipPath, "--platform=pgsql", "--connection-string=" + scoped]));
            // The failing script's insert must not remain, so its statements succeed or fail
            // together.
            Assert.Equal(1L, await new NpgsqlCommand($"SELECT COUNT(*) FROM {schema}.t", conn).ExecuteScalarAsync());
        }
        finally
        {
            File.Delete(zipPath);
            // CASCADE drops the table, the function and the history table along with the schema.
            await new NpgsqlCommand($"DROP SCHEMA {schema} CASCADE", conn).ExecuteNonQueryAsync();
        }
    }

    private static void WriteZip(string path, params (string Name, string Text)[] entries)
    {
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }
    }
}
