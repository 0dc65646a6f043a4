// Placeholder until the owner's type lands on main.
using System;

namespace Privobex.Serialization;

[AttributeUsage(AttributeTargets.Property)]
public sealed class PersistentAttribute : Attribute
{
}
