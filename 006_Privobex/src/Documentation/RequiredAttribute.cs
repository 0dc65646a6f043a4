using System;

namespace Privobex.Documentation;

/// <summary>
/// Marks a property that must be given a value.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class RequiredAttribute : Attribute
{
}
