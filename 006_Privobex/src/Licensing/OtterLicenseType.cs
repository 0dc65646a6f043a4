namespace Privobex.Licensing;

/// <summary>
/// A key's byte 1 must be one of these values; renumbering breaks issued keys.
/// </summary>
public enum OtterLicenseType
{
    Free = 1,
    Trial = 2,
    Express = 3,
    Enterprise = 4,
    Embedded = 5,
    Full = 6,
    Licensed = 7
}
