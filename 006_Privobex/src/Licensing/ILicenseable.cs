namespace Privobex.Licensing;

/// <summary>
/// A handler that decides at run time whether it needs a valid license key.
/// </summary>
public interface ILicenseable
{
    bool LicenseRequired { get; }
}
