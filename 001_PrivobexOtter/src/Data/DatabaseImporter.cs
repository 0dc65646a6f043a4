/*
 * Restores a PostgreSQL database from an export archive laid out as a 16-byte header GUID, a
 * 32-byte SHA-256 of the remaining bytes, then a Brotli-compressed JSON document with an info
 * object followed by a tables object. BeginImport opens the file and connection and checks the
 * header. ImportInternal verifies the hash and the product and version, then, inside one
 * transaction, switches to replica mode, empties every public base table, streams each table's
 * rows through a binary COPY, resets identity sequences and commits. ColumnInfo subclasses, chosen
 * from the type names stored in the archive, turn each JSON cell into the typed value written to
 * COPY. Progress lines go to LogMessageHandler and to a shared buffer that GetLog reads.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.IO;
using Npgsql;

namespace Privobex.Otter.Data;

public static class DatabaseImporter
{
    /// <summary>
    /// Compared against the first 16 bytes of the file reinterpreted in Guid's in-memory layout,
    /// not against text.
    /// </summary>
    public static readonly Guid Header = new("16B6EE9D-6364-49AA-BA3D-BD61A21ECB2B");

    public static bool ImportInProgress { get; private set; }

    /// <summary>
    /// Sets a delegate that should receive text output of the installation.
    /// </summary>
    public static Action<string>? LogMessageHandler { get; set; }

    /// <summary>
    /// Holds every line logged so far; it is locked because Log can run on the background task
    /// while GetLog is called from another thread.
    /// </summary>
    static readonly StringBuilder log = new();

    public static string GetLog()
    {
        lock (log)
            return log.ToString();
    }

    /// <summary>
    /// Ownership of the opened stream and connection passes to ImportInternal, which disposes both.
    /// With runDirect false the call returns as soon as the task is queued, and the process is
    /// restarted when that task ends.
    /// </summary>
    public static void BeginImport(string fileName, bool runDirect = false)
    {
        FileStream archive = File.OpenRead(fileName);

        // IncludeErrorDetail makes PostgreSQL's error details part of exceptions raised during
        // COPY and the other commands.
        var npgsqlConnection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(SharedConfig.PostgresConnectionString) { IncludeErrorDetail = true }.ToString());
        npgsqlConnection.Open();

        Guid header = default;
        // Fills the Guid's storage straight from the stream; ReadExactly throws
        // EndOfStreamException if fewer than 16 bytes remain.
        archive.ReadExactly(MemoryMarshal.AsBytes(new Span<Guid>(ref header)));

        if (header != Header)
            throw new FormatException("File is not a valid database export.");

        ImportInProgress = true;
        if (runDirect)
            ImportInternal(archive, npgsqlConnection, runDirect);
        else
            _ = Task.Factory.StartNew(() => ImportInternal(archive, npgsqlConnection, runDirect));
    }

    /// <summary>
    /// Expects the stream positioned just after the 16-byte header, and the stream must be seekable
    /// because it is read twice.
    /// </summary>
    private static void ImportInternal(Stream archive, NpgsqlConnection npgsqlConnection, bool runDirect)
    {
        try
        {
            // verify archive integrity before doing any real work
            {
                byte[] expectedHash = new byte[32];
                // The hash covers everything after the 48-byte prefix. HashData reads to the end
                // of the stream, so the position is set back to 48 before decompression starts.
                archive.ReadExactly(expectedHash);
                var actualHash = SHA256.HashData(archive);
                if (!expectedHash.AsSpan().SequenceEqual(actualHash))
                    throw new FormatException("Database export is corrupt: content hash mismatch.");

                archive.Position = 32 + 16; // skip header ID and hash
            }

            // leaveOpen keeps the archive open so the finally block stays its only owner.
            using var brotli = new BrotliStream(archive, CompressionMode.Decompress, leaveOpen: true);
            var reader = new Utf8JsonStreamReader(brotli);
            // The JSON is walked token by token, and the order is fixed: the root object's first
            // property must be info, the second tables.
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                throw new FormatException("Expected root JSON object.");

            if (!reader.Read() || reader.TokenType != JsonTokenType.PropertyName || !reader.ValueTextEquals("info"u8))
                throw new FormatException("Expected info property on root JSON object.");
            var info = reader.ParseValue();
            if (info.ValueKind != JsonValueKind.Object)
                throw new FormatException("Expected object in info property.");

            var product = info.GetProperty("product").ToString();
            var version = Version.Parse(info.GetProperty("version").ToString());
            // Read only to require that timestamp is present and parses as a date; the value
            // itself is discarded.
            _ = info.GetProperty("timestamp").GetDateTime();
            var databaseType = info.GetProperty("database").ToString();

            // Both values must match exactly. For example, an archive version "1.2.0" does not
            // equal an application version 1.2, because Version equality also compares the
            // undefined build component (-1 against 0).
            if (product != PrivobexLib.ApplicationName || version != PrivobexLib.ApplicationVersion)
                throw new InvalidOperationException($"Archive product/version mismatch: expected {PrivobexLib.ApplicationName} {PrivobexLib.ApplicationVersion}, archive is {product} {version}");

            if (!reader.Read() || reader.TokenType != JsonTokenType.PropertyName || !reader.ValueTextEquals("tables"u8))
                throw new FormatException("Expected tables property on root JSON object.");
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                throw new FormatException("Expected object in tables property.");

            // Every later step shares this transaction. If anything throws, disposal without
            // Commit rolls back the truncation and any partial loads.
            using var transaction = npgsqlConnection.BeginTransaction();

            Log("Disabling foreign keys and triggers...");
            // The replica role stops ordinary triggers, including those enforcing foreign keys, so
            // tables load in whatever order the archive lists them. A SET made inside a
            // transaction that is rolled back is undone with it.
            ToggleReplicaMode(npgsqlConnection, transaction, enabled: true);
            Log("Truncating tables...");
            // Tables the archive does not mention are emptied too.
            TruncateTables(npgsqlConnection, transaction);

            // Each table property holds an object whose columns property must come before its data
            // property. The loop stops at the EndObject closing tables.
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var table = reader.GetString();
                Log("Importing " + table + "...");

                if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                    throw new FormatException("Expected object in \"" + table + "\" property.");
                if (!reader.Read() || reader.TokenType != JsonTokenType.PropertyName || !reader.ValueTextEquals("columns"u8))
                    throw new FormatException("Missing \"columns\" property on \"" + table + "\" table.");
                var columns = ColumnInfo.Read(reader.ParseValue(), databaseType == "sqlserver");

                // Names of archive columns that are read from every row but never sent to
                // PostgreSQL; empty unless the case below applies.
                FrozenSet<string> uninclusedColumns = [];

                // Applies only to sqlserver exports of tables with explicit migrated definitions.
                // For example, archive columns A, B, C against a definition of A and C leave B
                // excluded: COPY lists A and C, and each row's B cell is read and dropped.
                if (databaseType == "sqlserver" && MigratedColumn.ExplicitDefinitions.TryGetValue(table, out var migratedColumns))
                {
                    // for migrated tables, make sure we don't have more columns than expected
                    uninclusedColumns = columns.ExceptBy(migratedColumns.Select(e => e.Name), c => c.Name)
                        .Select(c => c.Name)
                        .ToFrozenSet();
                }

                // The column list keeps archive order minus excluded names. This must match the
                // order of writes in the row loop, since binary COPY expects exactly these columns
                // in this order for every row.
                using var importer = npgsqlConnection.BeginBinaryImport($"COPY {QuoteIdentifier(table)} ({string.Join(',', columns.Where(c => !uninclusedColumns.Contains(c.Name)).Select(c => QuoteIdentifier(c.Name)))}) FROM STDIN (FORMAT BINARY)");

                {
                    if (!reader.Read() || reader.TokenType != JsonTokenType.PropertyName || !reader.ValueTextEquals("data"u8))
                        throw new FormatException("Missing \"data\" property on \"" + table + "\" table.");
                    if (!reader.Read() || reader.TokenType != JsonTokenType.StartArray)
                        throw new FormatException("Expected array in \"data\" property.");
                    // Each row is a JSON array with one cell per archive column, excluded ones
                    // included.
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    {
                        if (reader.TokenType != JsonTokenType.StartArray)
                            throw new FormatException("Expected array in \"data\" array.");

                        importer.StartRow();

                        foreach (var column in columns)
                        {
                            // One Read moves past exactly one token, so every cell must be a
                            // scalar or null. An excluded cell is skipped simply by not using it.
                            if (!reader.Read())
                                throw new FormatException("Missing column data.");

                            if (uninclusedColumns.Contains(column.Name))
                                continue;

                            // A JSON null becomes SQL NULL for any column type, so Copy is reached
                            // only with non-null tokens.
                            if (reader.TokenType == JsonTokenType.Null)
                                importer.WriteNull();
                            else
                                column.Copy(ref reader, importer);
                        }

                        if (!reader.Read() || reader.TokenType != JsonTokenType.EndArray)
                            throw new FormatException("Expected end array after row.");
                    }
                    // Complete finishes the COPY. Disposing the importer without it cancels the
                    // copy, so a failed table throws out of the loop instead.
                    importer.Complete();
                    // Steps past the EndObject of this table, which requires data to be the
                    // table's last property.
                    reader.Read();
                }
            }

            Log("Resetting identity columns...");
            // Must follow the loads: COPY writes explicit identity values, while the sequences
            // still sit where TRUNCATE RESTART IDENTITY left them.
            ResetIdentityColumns(npgsqlConnection, transaction);

            Log("Enabling foreign keys and triggers...");
            // Restores normal trigger and foreign-key behaviour for the session before the commit.
            ToggleReplicaMode(npgsqlConnection, transaction, enabled: false);

            Log("Committing transaction...");
            transaction.Commit();

            Log("Import complete.");
        }
        finally
        {
            // Runs after success and failure alike. Disposing the connection with the transaction
            // uncommitted discards the import, and in background mode the restart still happens.
            archive.Dispose();
            npgsqlConnection.Dispose();
            if (!runDirect)
                RestartMan.RestartProcess();
        }
    }


    /// <summary>
    /// The handler runs outside the lock. If it throws, the exception propagates into the import
    /// and the line is not buffered.
    /// </summary>
    private static void Log(string s)
    {
        LogMessageHandler?.Invoke(s);
        lock (log)
            log.AppendLine(s);
    }

    /// <summary>
    /// Doubles embedded quotes, so my"tab becomes "my""tab"; a null name yields an empty quoted
    /// identifier.
    /// </summary>
    private static string QuoteIdentifier(string? name) => "\"" + name?.Replace("\"", "\"\"") + "\"";

    private static void ToggleReplicaMode(NpgsqlConnection conn, NpgsqlTransaction transaction, bool enabled)
    {
        using var command = new NpgsqlCommand("SET session_replication_role = " + (enabled ? "replica" : "origin"), conn, transaction);
        command.ExecuteNonQuery();
    }

    private static void TruncateTables(NpgsqlConnection conn, NpgsqlTransaction transaction)
    {
        // Only base tables of the public schema are listed, so views are left alone.
        List<string> getTables()
        {
            var result = new List<string>();
            using (var command = new NpgsqlCommand("SELECT table_name FROM INFORMATION_SCHEMA.TABLES WHERE table_schema = 'public' and table_type = 'BASE TABLE'", conn, transaction))
            using (var reader = command.ExecuteReader(CommandBehavior.Default))
            {
                while (reader.Read())
                    result.Add(reader.GetString(0));

                return result;
            }
        }

        // Collected first because the reader must be closed before another command can run on the
        // same connection.
        var tables = getTables();

        using var batch = new NpgsqlBatch(conn, transaction);
        foreach (var table in tables)
            batch.BatchCommands.Add(new NpgsqlBatchCommand($"TRUNCATE TABLE {QuoteIdentifier(table)} RESTART IDENTITY CASCADE"));

        // All TRUNCATE statements are sent in one round trip.
        batch.ExecuteNonQuery();
    }

    /// <summary>
    /// Moves each identity column's sequence to one past the current maximum, so later inserts
    /// don't collide with imported keys.
    /// </summary>
    private static void ResetIdentityColumns(NpgsqlConnection nconn, NpgsqlTransaction transaction)
    {
        void set(string table, string column, long next)
        {
            using var sql = new NpgsqlCommand($"ALTER TABLE {QuoteIdentifier(table)}\nALTER COLUMN {QuoteIdentifier(column)}\nRESTART WITH {next}", nconn, transaction);
            sql.ExecuteNonQuery();
        }

        long? max(string table, string column)
        {
            // An empty table yields null, and the column is then left as TRUNCATE reset it.
            using var sql = new NpgsqlCommand($"SELECT MAX({QuoteIdentifier(column)}) FROM {QuoteIdentifier(table)} ", nconn, transaction);
            // An empty table yields null, and the column is then left as TRUNCATE reset it.
            var value = sql.ExecuteScalar();
            // Convert accepts both int and bigint results; a maximum of 41 leads to RESTART WITH
            // 42.
            return value is null or DBNull ? null : Convert.ToInt64(value);
        }

        static IEnumerable<(string table, string column)> getIdentityColumns(NpgsqlConnection nconn, NpgsqlTransaction transaction)
        {
            using var sql = new NpgsqlCommand(
                """
                SELECT table_name,
                       column_name
                  FROM information_schema.columns
                 WHERE is_identity = 'YES'
                """, nconn, transaction);

            using var reader = sql.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                yield return (
                    reader.GetString(0),
                    reader.GetString(1)
                );
            }
        }

        // ToList drains and closes the reader before max and set issue commands on the same
        // connection.
        foreach ((var table, var column) in getIdentityColumns(nconn, transaction).ToList())
        {
            var max_a = max(table, column);
            if (max_a.HasValue)
                set(table, column, max_a.Value + 1);
        }
    }

    private delegate void ColumnCopier(ref Utf8JsonReader reader, NpgsqlBinaryImporter importer);

    /// <summary>
    /// One instance exists per archive column. Copy converts the reader's current token and writes
    /// one value to the open row.
    /// </summary>
    abstract class ColumnInfo
    {
        public abstract Type Type { get; }
        public abstract void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer);

        protected ColumnInfo(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Expects an array of objects, each with string name and type properties, and keeps their
        /// order, which fixes both the COPY column list and the cell order of each row.
        /// </summary>
        public static ColumnInfo[] Read(JsonElement element, bool sqlserver)
        {
            if (element.ValueKind != JsonValueKind.Array)
                throw new FormatException("Expected array in \"columns\" property.");

            var list = new List<ColumnInfo>();
            foreach (var columnElement in element.EnumerateArray())
            {
                if (columnElement.ValueKind != JsonValueKind.Object)
                    throw new FormatException("Expected object in \"columns\" array.");

                list.Add(Create(
                    columnElement.GetProperty("name").GetString()!,
                    columnElement.GetProperty("type").GetString()!,
                    sqlserver));
            }

            return list.ToArray();
        }

        /// <summary>
        /// Type names are .NET full names. In sqlserver exports, string columns whose names end in
        /// _Indicator become booleans. Any unlisted type throws before any row of that table is
        /// read.
        /// </summary>
        private static ColumnInfo Create(string name, string type, bool sqlserver)
        {
            return type switch
            {
                "System.Int32" => new Int32ColumnInfo(name),
                "System.Int64" => new Int64ColumnInfo(name),
                "System.String" => sqlserver && name.EndsWith("_Indicator")
                    ? new YNIndicatorColumnInfo(name)
                    : new StringColumnInfo(name, sqlserver),
                "System.Byte[]" => new BinaryColumnInfo(name),
                "System.Boolean" => new BoolColumnInfo(name),
                "System.DateTime" => new DateTimeColumnInfo(name),
                "System.Decimal" => new DecimalColumnInfo(name),
                "System.Guid" => new GuidColumnInfo(name),
                _ => throw new NotImplementedException(type + " column importer not implemented.")
            };
        }

        private sealed class Int32ColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(int);
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer) => importer.Write(reader.GetInt32());
        }
        private sealed class Int64ColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(long);
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer) => importer.Write(reader.GetInt64());
        }
        private sealed class StringColumnInfo(string name, bool sqlServer) : ColumnInfo(name)
        {
            private readonly bool sqlServer = sqlServer;
            public override Type Type => typeof(string);
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer)
            {
                // For sqlserver exports, a one-character value in a column whose name ends with
                // "Code" is upper-cased, so "a" becomes "A". Other values have NUL characters
                // removed, since PostgreSQL text cannot store them.
                var str = reader.GetString();
                if (this.sqlServer)
                {
                    if (this.Name.EndsWith("Code") && str?.Length == 1)
                        importer.Write(str.ToUpperInvariant());
                    else
                        importer.Write(str?.Replace("\0", ""));
                }
                else
                {
                    importer.Write(str);
                }
            }
        }
        private sealed class BinaryColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(byte[]);
            /// <summary>
            /// Binary cells are stored as base64 strings.
            /// </summary>
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer) => importer.Write(reader.GetBytesFromBase64());
        }
        private sealed class BoolColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(bool);
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer) => importer.Write(reader.GetBoolean());
        }
        private sealed class DateTimeColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(DateTime);
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer) => importer.Write(reader.GetDateTime().SetKind(DateTimeKind.Utc));
        }
        private sealed class DecimalColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(decimal);
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer) => importer.Write(reader.GetDecimal());
        }
        private sealed class GuidColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(Guid);
            /// <summary>
            /// GUID cells are JSON strings parsed with Guid.Parse, which throws on malformed text.
            /// </summary>
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer) => importer.Write(Guid.Parse(reader.GetString()!));
        }
        private sealed class YNIndicatorColumnInfo(string name) : ColumnInfo(name)
        {
            public override Type Type => typeof(bool);
            /// <summary>
            /// Compares the unescaped token text with "Y" exactly, so "y", "N" or any other string
            /// is written as false.
            /// </summary>
            public override void Copy(ref Utf8JsonStreamReader reader, NpgsqlBinaryImporter importer) => importer.Write(reader.ValueTextEquals("Y"u8));
        }
    }
}
