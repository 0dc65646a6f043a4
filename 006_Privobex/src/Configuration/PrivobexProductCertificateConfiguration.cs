using System.Security.Cryptography.X509Certificates;

namespace Privobex.Configuration;

/// <summary>
/// The HTTPS certificate of the integrated web server: a PEM/PFX file, or a certificate in a
/// Windows store found by thumbprint or subject.
/// </summary>
public sealed class PrivobexProductCertificateConfiguration
{
    public string CertFile { get; set; }
    public string KeyFile { get; set; }
    public string Password { get; set; }
    public string Store { get; set; } = nameof(StoreName.My);
    public StoreLocation Location { get; set; } = StoreLocation.LocalMachine;
    public string Thumbprint { get; set; }
    public string Subject { get; set; }
    public bool AllowInvalid { get; set; }
}
