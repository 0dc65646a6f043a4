using System;

namespace Privobex.Data;

/// <summary>
/// Marks a class whose constants are the codes a database column may hold.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class DbDataDomainAttribute : Attribute
{
}
