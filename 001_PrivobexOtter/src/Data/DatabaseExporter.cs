/*
 * Serializes every base table of the configured database into a header, a 32-byte SHA-256 hash and
 * a Brotli-compressed JSON body. ExportDatabaseAsync writes the fixed prefix and picks the SQL
 * Server or PostgreSQL path. Each path gives ExportTablesAsync two factories, one for the
 * table-list query and one for the per-table query, so the row-to-JSON logic is shared. Once the
 * body is finished, its hash is patched into the reserved slot, so the output stream must be
 * readable and seekable.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace Privobex.Otter.Data;

public static class DatabaseExporter
{
    public static async Task ExportDatabaseAsync(Stream output, CancellationToken cancellationToken)
    {
        output.Write(DatabaseImporter.Header.ToByteArray());
        // Zero placeholder for the SHA-256 digest, overwritten once the compressed body is
        // complete.
        output.Write(new byte[32]); // hash size

        var timestamp = DateTime.UtcNow;

        // leaveOpen keeps output usable afterwards. The writer is disposed first and flushes its
        // JSON into the compressor. Then the compressor is disposed and writes its final block.
        // Both must finish before the hash below is taken.
        using (var brotli = new BrotliStream(output, CompressionLevel.Optimal, leaveOpen: true))
        using (var writer = new Utf8JsonWriter(brotli, new JsonWriterOptions() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();

            writer.WriteStartObject("info");
            writer.WriteString("product", PrivobexLib.ApplicationName);
            writer.WriteString("version", PrivobexLib.ApplicationVersion.ToString());
            writer.WriteString("timestamp", timestamp);
            // This is the same test as the branch below, so the recorded kind matches the exporter
            // that ran: a null or empty PostgresConnectionString means SQL Server.
            writer.WriteString("database", string.IsNullOrEmpty(SharedConfig.PostgresConnectionString) ? "sqlserver" : "postgresql");
            writer.WriteEndObject();

            writer.WriteStartObject("tables");

            if (string.IsNullOrEmpty(SharedConfig.PostgresConnectionString))
            {
                await ExportSqlServerDatabaseAsync(writer, SharedConfig.ConnectionString, cancellationToken);
            }
            else
            {
                await ExportPostgreSqlDatabaseAsync(writer, SharedConfig.PostgresConnectionString, cancellationToken);
            }

            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        // HashData reads from the current position to the end, so the digest covers only the
        // compressed body: 16 header bytes plus 32 reserved bytes puts the body at offset 48.
        output.Position = 48;
        var hash = SHA256.HashData(output);
        output.Position = 16;
        output.Write(hash);
    }

    private static async Task ExportSqlServerDatabaseAsync(Utf8JsonWriter writer, string connectionString, CancellationToken cancellationToken)
    {
        using (var conn = new SqlConnection(connectionString))
        {

            await conn.OpenAsync(cancellationToken);
            // ReadUncommitted lets the reads proceed without waiting on other transactions' locks,
            // at the cost of possibly seeing uncommitted rows. SqlClient requires commands on this
            // connection to enlist in the open transaction, so both factories pass it.
            using var transaction = conn.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);

            await ExportTablesAsync(
                writer,
                () => new SqlCommand(@"SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' ORDER BY TABLE_NAME", conn, transaction),
                t => new SqlCommand(@$"SELECT * FROM [{t.Replace("]", "]]")}]", conn, transaction),
                cancellationToken
            );
        }
    }

    private static async Task ExportPostgreSqlDatabaseAsync(Utf8JsonWriter writer, string connectionString, CancellationToken cancellationToken)
    {
        using (var conn = new NpgsqlConnection(connectionString))
        {
            await conn.OpenAsync(cancellationToken);

            await ExportTablesAsync(
                writer,
                () => new NpgsqlCommand(@"SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' AND TABLE_SCHEMA='public' ORDER BY TABLE_NAME", conn),
                t => new NpgsqlCommand(@$"SELECT * FROM ""{t.Replace("\"", "\"\"")}""", conn),
                cancellationToken
            );
        }
    }

    /// <summary>
    /// The table-list reader is read to the end and closed before any table is queried, so only one
    /// reader is open on the connection at a time. Each table becomes a JSON property with its
    /// column names and CLR type names, such as System.Int32, followed by its rows as arrays in
    /// column order.
    /// </summary>
    private static async Task ExportTablesAsync(Utf8JsonWriter writer, Func<DbCommand> getTablesCommand, Func<string, DbCommand> getCommand, CancellationToken cancellationToken)
    {
        List<string> tables = [];

        using (var getTables = getTablesCommand())
        using (var reader = await getTables.ExecuteReaderAsync(System.Data.CommandBehavior.SequentialAccess, cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
                tables.Add(reader.GetString(0));
        }

        foreach (var table in tables)
        {
            using (var getTables = getCommand(table))
            using (var reader = await getTables.ExecuteReaderAsync(System.Data.CommandBehavior.SequentialAccess, cancellationToken))
            {
                writer.WriteStartObject(table);

                var fields = reader.FieldCount;

                writer.WriteStartArray("columns");
                for (int i = 0; i < fields; i++)
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", reader.GetName(i));
                    writer.WriteString("type", reader.GetFieldType(i).FullName!);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

                writer.WriteStartArray("data");

                while (await reader.ReadAsync(cancellationToken))
                {
                    writer.WriteStartArray();

                    for (int i = 0; i < fields; i++)
                    {
                        var value = reader.GetValue(i);
                        if (value == null || Convert.IsDBNull(value))
                            writer.WriteNullValue();
                        else
                            switch (value)
                            {
                                case int i32:
                                    writer.WriteNumberValue(i32);
                                    break;

                                case long i64:
                                    writer.WriteNumberValue(i64);
                                    break;

                                case string s:
                                    writer.WriteStringValue(s);
                                    break;

                                case DateTime dt:
                                    writer.WriteStringValue(dt);
                                    break;

                                // Binary values are written as Base64, so the bytes 0x01 0x02
                                // become "AQI=".
                                case byte[] bytes:
                                    writer.WriteBase64StringValue(bytes);
                                    break;

                                case Guid guid:
                                    writer.WriteStringValue(guid.ToString());
                                    break;

                                case bool b:
                                    writer.WriteBooleanValue(b);
                                    break;

                                case decimal m:
                                    writer.WriteNumberValue(m);
                                    break;

                                // Any other CLR type, such as short, double or DateTimeOffset,
                                // throws here, which ends the export before the hash is written.
                                default:
                                    throw new NotImplementedException($"Data type {value.GetType().Name} not implemented for export.");
                            }
                    }

                    writer.WriteEndArray(); // end row
                }

                writer.WriteEndArray(); // end data
                writer.WriteEndObject(); // end table
            }
        }
    }
}
