#nullable enable
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace Privobex.Agents;

/// <summary>
/// A connection a pull agent opened to the server, with values the server keeps about it.
/// </summary>
public interface IPullConnection
{
    EndPoint EndPoint { get; }

    void SetValue(string key, object? value);
    bool TryGetValue(string key, [MaybeNullWhen(false)] out object? value);
}
