using System;

namespace Privobex.Licensing;

/// <summary>
/// The license key is missing, invalid, expired, or does not cover what is in use.
/// </summary>
public class LicensingException(string message) : Exception(message)
{
}
