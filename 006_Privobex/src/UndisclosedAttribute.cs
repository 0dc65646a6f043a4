#nullable enable
using System;

namespace Privobex;

/// <summary>
/// Marks a member or type that is kept out of user-facing listings (settings pages, generated documentation, editors).
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Enum | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method)]
public sealed class UndisclosedAttribute : Attribute
{
}
