using System;

namespace Privobex.Web;

/// <summary>
/// Inherited, so subclasses of a marked class count as marked too.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class AuthenticationNotRequiredAttribute : Attribute
{
}
