#nullable enable
using System;

namespace Privobex.Web;

/// <summary>
/// The position of a property among the fields of an editor; lower comes first.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DisplayIndexAttribute(int displayIndex) : Attribute
{
    public int DisplayIndex { get; } = displayIndex;
}
