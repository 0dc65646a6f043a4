#nullable enable
using System;

namespace Privobex.Serialization;

/// <summary>
/// Marks a property that <see cref="Persistence"/> saves and restores.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PersistentAttribute : Attribute
{
    /// <summary>
    /// The value is stored encrypted with the default encrypter (in plain text when no key is configured).
    /// </summary>
    public bool Encrypted { get; set; }
    /// <summary>
    /// A type implementing <see cref="ICustomPersistentSerializer"/> that converts the value.
    /// </summary>
    public Type? CustomSerializer { get; set; }
}
