#nullable enable
using System;

namespace Privobex.Licensing;

/// <summary>
/// What a verified license key grants.
/// </summary>
public sealed class OtterLicenseKey
{
    /// <summary>
    /// LicenseValidator builds this from a verified key; MaxServers is int.MaxValue for no limit,
    /// ExpiresDate null for no expiry.
    /// </summary>
    internal OtterLicenseKey(OtterLicenseType licenseType, bool isBasicEdition, int maxServers, DateTime issuedDate, DateTime? expiresDate)
    {
        this.LicenseType = licenseType;
        this.IsBasicEdition = isBasicEdition;
        this.MaxServers = maxServers;
        this.IssuedDate = issuedDate;
        this.ExpiresDate = expiresDate;
    }

    public OtterLicenseType LicenseType { get; }
    public bool IsBasicEdition { get; }
    public int MaxServers { get; }
    internal DateTime IssuedDate { get; }
    public DateTime? ExpiresDate { get; }
}
