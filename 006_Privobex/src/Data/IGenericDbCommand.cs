using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Data;

/// <summary>
/// A prepared stored procedure call on one engine.
/// </summary>
public interface IGenericDbCommand : IDisposable, IAsyncDisposable
{
    string Name { get; }
    DbConnection? Connection { get; set; }
    DbTransaction? Transaction { get; set; }

    void Cancel();
    /// <summary>
    /// Writes the values of output and input/output parameters back into <paramref name="args"/>.
    /// </summary>
    void CopyOutputValues(ReadOnlySpan<GenericDbParameter> args);
    IGenericDbReader ExecuteReader();
    Task<IGenericDbReader> ExecuteReaderAsync(CancellationToken cancellationToken = default);
}
