#nullable enable
using System.Reflection;
using Npgsql;

namespace Privobex.Otter.Data;

/// <summary>
/// Reads the tables of the database with their row counts and sizes, for the database tables page.
/// </summary>
internal sealed class DbCleanupMan : IDisposable
{
    private readonly NpgsqlConnection connection;

    private DbCleanupMan(NpgsqlConnection connection) => this.connection = connection;

    public static DbCleanupMan Create() => new(new NpgsqlConnection(SharedConfig.PostgresConnectionString));

    /// <summary>
    /// Tables of the public schema with their estimated row count and total size, indexes included.
    /// A table the current schema has no type for in <see cref="Tables"/> was left by an older
    /// version and is marked legacy; the schema updater's own "__" tables are not.
    /// </summary>
    public async Task<List<TableInfo>> GetAllTableRowsAsync(CancellationToken cancellationToken)
    {
        await this.connection.OpenAsync(cancellationToken);
        await using var cmd = new NpgsqlCommand("""
            SELECT relname, n_live_tup, pg_total_relation_size(relid)
              FROM pg_stat_user_tables
             WHERE schemaname = 'public'
            """, this.connection);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);

        var tables = new List<TableInfo>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var name = reader.GetString(0);
            var legacy = !name.StartsWith("__") && typeof(Tables).GetNestedType(name, BindingFlags.Public) == null;
            tables.Add(new TableInfo(name, reader.GetInt64(1), reader.GetInt64(2), legacy));
        }

        return tables;
    }

    public void Dispose() => this.connection.Dispose();

    public sealed record TableInfo(string Name, long Rows, long Size, bool Legacy);
}
