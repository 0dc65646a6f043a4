#nullable enable

namespace Privobex.Web;

/// <summary>
/// The ordering that a table's client asks its rows in.
/// </summary>
public sealed class AhTableFilter(string? orderBy, bool descending)
{
    public string? OrderBy { get; } = orderBy;
    public bool Descending { get; } = descending;
}
