#nullable enable
using System;

namespace Privobex.Serialization;

/// <summary>
/// Lets persisted XML saved under an older type name ("Namespace.Type,Assembly") be read as the marked type.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class PersistFromAttribute(string typeName) : Attribute
{
    public string TypeName { get; } = typeName;
}
