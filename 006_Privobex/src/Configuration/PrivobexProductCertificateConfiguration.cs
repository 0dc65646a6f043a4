#nullable enable
using System.Security.Cryptography.X509Certificates;

namespace Privobex.Configuration;

/// <summary>
/// Where the web server's HTTPS certificate comes from: a certificate file (with an optional key file and password), or a
/// certificate store searched by thumbprint or subject.
/// </summary>
public sealed class PrivobexProductCertificateConfiguration
{
    public string? CertFile { get; set; }
    public string? KeyFile { get; set; }
    public string? Password { get; set; }
    public string Store { get; set; } = nameof(StoreName.My);
    public StoreLocation Location { get; set; } = StoreLocation.LocalMachine;
    public string? Subject { get; set; }
    public string? Thumbprint { get; set; }
    /// <summary>
    /// Accept a store certificate that does not validate (e.g. self-signed).
    /// </summary>
    public bool AllowInvalid { get; set; }
}
