using System;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Data;

/// <summary>
/// Forward-only access to the result sets of a command.
/// </summary>
public interface IGenericDbReader : IDisposable, IAsyncDisposable
{
    int FieldCount { get; }
    string GetName(int ordinal);
    bool IsDBNull(int ordinal);
    object GetValue(int ordinal);
    /// <summary>
    /// Engine-specific, because engines store Y/N flags differently.
    /// </summary>
    YNIndicator GetYNIndicator(int ordinal);
    bool Read();
    Task<bool> ReadAsync(CancellationToken cancellationToken = default);
    bool NextResult();
    /// <summary>
    /// False when there is no further result set.
    /// </summary>
    Task<bool> NextResultAsync(CancellationToken cancellationToken = default);
}
