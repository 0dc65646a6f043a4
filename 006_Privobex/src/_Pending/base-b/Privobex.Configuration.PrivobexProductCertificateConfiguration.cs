// Placeholder until the owner's type lands on main.
#nullable enable
using System.Security.Cryptography.X509Certificates;

namespace Privobex.Configuration;

public sealed class PrivobexProductCertificateConfiguration
{
    public string? CertFile { get; set; }
    public string? KeyFile { get; set; }
    public string? Password { get; set; }
    public string? Thumbprint { get; set; }
    public string? Subject { get; set; }
    public string Store { get; set; } = nameof(StoreName.My);
    public StoreLocation Location { get; set; } = StoreLocation.LocalMachine;
    public bool AllowInvalid { get; set; }
}
