#nullable enable
using System;

namespace Privobex.Licensing;

/// <summary>
/// The result of checking a license key and its activation code.
/// </summary>
public sealed class LicenseDetails<TKey> where TKey : class
{
    internal LicenseDetails(string? rawLicenseKey, string? activationCode, TKey? licenseKey, string licenseKeyStatusDescription, bool isLicenseKeyExpired, bool isActivationCodeValid, bool inActivationGracePeriod, string activationCodeStatusDescription)
    {
        this.RawLicenseKey = rawLicenseKey;
        this.ActivationCode = activationCode;
        this.LicenseKey = licenseKey;
        this.LicenseKeyStatusDescription = licenseKeyStatusDescription;
        this.IsLicenseKeyExpired = isLicenseKeyExpired;
        this.IsActivationCodeValid = isActivationCodeValid;
        this.InActivationGracePeriod = inActivationGracePeriod;
        this.ActivationCodeStatusDescription = activationCodeStatusDescription;
    }

    public string? RawLicenseKey { get; }
    public string? ActivationCode { get; }
    /// <summary>
    /// The verified key, or null when there is no key or it could not be verified.
    /// </summary>
    public TKey? LicenseKey { get; }
    public bool IsLicenseKeyValid => this.LicenseKey != null;
    public bool IsLicenseKeyExpired { get; }
    public string LicenseKeyStatusDescription { get; }
    public bool IsActivationCodeValid { get; }
    public bool InActivationGracePeriod { get; }
    public string ActivationCodeStatusDescription { get; }
    /// <summary>
    /// True for a verified, unexpired key that is activated or still within its activation grace period.
    /// </summary>
    public bool IsValid => this.IsLicenseKeyValid && !this.IsLicenseKeyExpired && (this.IsActivationCodeValid || this.InActivationGracePeriod);
}
