using System;

namespace Privobex.Extensibility;

/// <summary>
/// Marks an operation property whose value the operation sets, read into a variable after it runs (<c>Name => $Variable</c>).
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class OutputAttribute : Attribute
{
}
