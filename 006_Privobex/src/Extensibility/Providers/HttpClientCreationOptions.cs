namespace Privobex.Extensibility.Providers;

/// <summary>
/// Settings for CreateHttpClient(HttpClientCreationOptions?), whose signature also accepts null
/// options.
/// </summary>
public sealed class HttpClientCreationOptions
{
    public bool IgnoreServerCertificateErrors { get; set; }
}
