using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.UPack.Net;

/// <summary>
/// Reads a universal package feed: "versions?group=..&amp;name=.." lists versions as a JSON array,
/// "download/{group}/{name}/{version}" returns a package file.
/// </summary>
public sealed class UniversalFeedClient
{
    private readonly DefaultApiTransport transport;

    public UniversalFeedClient(UniversalFeedEndpoint endpoint, DefaultApiTransport transport)
    {
        this.Endpoint = endpoint;
        this.transport = transport;
    }

    public UniversalFeedEndpoint Endpoint { get; }

    /// <summary>
    /// Every version in <paramref name="group"/>, or only those of <paramref name="name"/> when it is given.
    /// </summary>
    public async IAsyncEnumerable<RemoteUniversalPackageVersion> EnumeratePackageVersionsAsync(string? group, string? name = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A null group still sends "group=" with an empty value.
        var query = "versions?group=" + Uri.EscapeDataString(group ?? string.Empty);
        if (!string.IsNullOrEmpty(name))
            query += "&name=" + Uri.EscapeDataString(name);

        // The endpoint always ends in "/", so the query is appended to its path. For a path
        // "/feeds/x/", this requests "/feeds/x/versions?group=...".
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(this.Endpoint.Uri, query));
        using var response = await this.transport.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // The whole body is parsed before the first item is yielded. A root that is not an array
        // throws when it is enumerated.
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        foreach (var item in document.RootElement.EnumerateArray())
        {
            // Array items that are not objects are skipped.
            if (item.ValueKind == JsonValueKind.Object)
                yield return new RemoteUniversalPackageVersion((IReadOnlyDictionary<string, object?>)ToObject(item)!);
        }
    }

    /// <summary>
    /// Returns null when the feed does not have the package version.
    /// </summary>
    public async Task<Stream?> GetPackageStreamAsync(UniversalPackageId id, UniversalPackageVersion version, CancellationToken cancellationToken = default)
    {
        // Each group segment is escaped on its own, so "/" stays a path separator. For group "a/b
        // c", name "p" and version 1.0.0, this gives "download/a/b%20c/p/1.0.0".
        var path = "download/" + (string.IsNullOrEmpty(id.Group) ? string.Empty : string.Join('/', id.Group.Split('/').Select(Uri.EscapeDataString)) + "/")
            + Uri.EscapeDataString(id.Name) + "/" + Uri.EscapeDataString(version.ToString());

        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(this.Endpoint.Uri, path));
        // Not in a using block: on success the returned stream reads from this response, so the
        // response must outlive the method.
        var response = await this.transport.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Only 404 yields null; every other failure status throws.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            response.Dispose();
            return null;
        }

        try
        {
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Integers that fit in a long become long, anything else double: 3 gives 3L, 1.5 gives 1.5d.
    /// Null and undefined become null. An object with a repeated property name throws from
    /// ToDictionary.
    /// </summary>
    private static object? ToObject(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().ToDictionary(p => p.Name, p => ToObject(p.Value)),
        JsonValueKind.Array => element.EnumerateArray().Select(ToObject).ToArray(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };
}
