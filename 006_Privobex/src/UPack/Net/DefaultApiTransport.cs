using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.UPack.Net;

/// <summary>
/// Sends feed requests over HTTP; <see cref="HttpClientFactory"/> supplies the client for each
/// request (a shared client is used when it is not set).
/// </summary>
public sealed class DefaultApiTransport
{
    private static readonly HttpClient SharedClient = new();

    public Func<HttpRequestMessage, HttpClient>? HttpClientFactory { get; set; }

    internal Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var client = this.HttpClientFactory?.Invoke(request) ?? SharedClient;
        return client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }
}
