using System;

namespace Privobex.UPack.Net;

/// <summary>
/// The address of a universal package feed.
/// </summary>
public sealed class UniversalFeedEndpoint
{
    public UniversalFeedEndpoint(string url)
    {
        ArgumentException.ThrowIfNullOrEmpty(url);
        this.Uri = new Uri(url.EndsWith('/') ? url : url + "/", UriKind.Absolute);
    }

    public Uri Uri { get; }
}
