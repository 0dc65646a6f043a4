using System;

namespace Privobex.Licensing;

/// <summary>
/// Marks a page or handler that stays usable without a valid license key (e.g. the pages that enter one).
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = false)]
public sealed class LicenseNotRequiredAttribute : Attribute
{
}
