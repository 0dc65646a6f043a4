using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Data;

/// <summary>
/// Wraps a provider DbDataReader. Engines can override GetYNIndicator to match how they store the
/// flag.
/// </summary>
public class GenericDbReader<TReader> : IGenericDbReader where TReader : DbDataReader
{
    public GenericDbReader(TReader reader) => this.Reader = reader;

    public TReader Reader { get; }

    public int FieldCount => this.Reader.FieldCount;

    public string GetName(int ordinal) => this.Reader.GetName(ordinal);
    public bool IsDBNull(int ordinal) => this.Reader.IsDBNull(ordinal);
    public object GetValue(int ordinal) => this.Reader.GetValue(ordinal);
    /// <summary>
    /// Reads a CHAR(1) "Y"/"N" column.
    /// </summary>
    public virtual YNIndicator GetYNIndicator(int ordinal)
    {
        // GetString throws on NULL, so callers check IsDBNull first, as RowMapper does.
        var s = this.Reader.GetString(ordinal);
        // Any value other than Y or N becomes a FormatException naming the column and the value.
        return YNIndicator.TryParse(s) ?? throw new FormatException($"Column {this.Reader.GetName(ordinal)} has value \"{s}\", which is not Y or N.");
    }

    public bool Read() => this.Reader.Read();
    public Task<bool> ReadAsync(CancellationToken cancellationToken = default) => this.Reader.ReadAsync(cancellationToken);
    public bool NextResult() => this.Reader.NextResult();
    public Task<bool> NextResultAsync(CancellationToken cancellationToken = default) => this.Reader.NextResultAsync(cancellationToken);

    /// <summary>
    /// Disposes only the provider reader; the command and connection are disposed by their owners.
    /// </summary>
    public void Dispose() => this.Reader.Dispose();
    public ValueTask DisposeAsync() => this.Reader.DisposeAsync();
}
