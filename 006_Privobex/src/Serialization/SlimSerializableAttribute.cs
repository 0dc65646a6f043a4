using System;

namespace Privobex.Serialization;

/// <summary>
/// On a class, allows <see cref="SlimBinaryFormatter"/> to create it; on a property, includes the property in what it writes.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public sealed class SlimSerializableAttribute : Attribute
{
}
