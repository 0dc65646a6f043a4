// Placeholder until the owner's type lands on main.
using System;

namespace Privobex.Serialization;

[AttributeUsage(AttributeTargets.Class)]
public sealed class SlimSerializableAttribute : Attribute
{
}
