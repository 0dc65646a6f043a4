using System;

namespace Privobex.Extensibility.Operations;

/// <summary>
/// Marked an operation that ran inside the execution engine; such operations are no longer supported.
/// </summary>
[Obsolete("Intrinsic operations are no longer supported.")]
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class IntrinsicOperationAttribute : Attribute
{
}
