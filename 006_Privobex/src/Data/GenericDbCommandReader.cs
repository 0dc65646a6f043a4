using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Data;

/// <summary>
/// The reader of an executed command; disposing it also disposes the command and, when the context
/// opened one just for this call, the connection.
/// </summary>
public sealed class GenericDbCommandReader : IGenericDbReader
{
    private readonly IGenericDbCommand command;
    private readonly IGenericDbReader reader;
    /// <summary>
    /// Null when the connection belongs to the context, either kept or in a transaction. Such a
    /// connection is left open here.
    /// </summary>
    private readonly DbConnection? ownedConnection;
    /// <summary>
    /// Guards against closing the inner reader twice, since CopyOutputValues closes it before
    /// Dispose runs.
    /// </summary>
    private bool readerClosed;

    internal GenericDbCommandReader(IGenericDbCommand command, IGenericDbReader reader, DbConnection? ownedConnection)
    {
        this.command = command;
        this.reader = reader;
        this.ownedConnection = ownedConnection;
    }

    public int FieldCount => this.reader.FieldCount;

    public string GetName(int ordinal) => this.reader.GetName(ordinal);
    public bool IsDBNull(int ordinal) => this.reader.IsDBNull(ordinal);
    public object GetValue(int ordinal) => this.reader.GetValue(ordinal);
    public YNIndicator GetYNIndicator(int ordinal) => this.reader.GetYNIndicator(ordinal);
    public bool Read() => this.reader.Read();
    public Task<bool> ReadAsync(CancellationToken cancellationToken = default) => this.reader.ReadAsync(cancellationToken);
    public bool NextResult() => this.reader.NextResult();
    public Task<bool> NextResultAsync(CancellationToken cancellationToken = default) => this.reader.NextResultAsync(cancellationToken);

    /// <summary>
    /// Closes the reader (providers fill output parameters only then) and copies the output values
    /// into <paramref name="args"/>.
    /// </summary>
    public void CopyOutputValues(ReadOnlySpan<GenericDbParameter> args)
    {
        this.CloseReader();
        // The reader is closed after this, so all rows must be read before calling it.
        this.command.CopyOutputValues(args);
    }

    public void Dispose()
    {
        // Reader first, then command, then connection: the reader must close before the connection
        // under it.
        this.CloseReader();
        this.command.Dispose();
        this.ownedConnection?.Dispose();
    }
    public async ValueTask DisposeAsync()
    {
        // Same once-only rule as CloseReader.
        if (!this.readerClosed)
        {
            this.readerClosed = true;
            await this.reader.DisposeAsync().ConfigureAwait(false);
        }
        await this.command.DisposeAsync().ConfigureAwait(false);
        if (this.ownedConnection is not null)
            await this.ownedConnection.DisposeAsync().ConfigureAwait(false);
    }

    private void CloseReader()
    {
        if (!this.readerClosed)
        {
            this.readerClosed = true;
            this.reader.Dispose();
        }
    }
}
