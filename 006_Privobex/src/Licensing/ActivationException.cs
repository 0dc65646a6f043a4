namespace Privobex.Licensing;

/// <summary>
/// The license key has not been activated on this machine and its grace period is over.
/// </summary>
public sealed class ActivationException(string message) : LicensingException(message)
{
}
