#nullable enable
using System;
using Privobex.Serialization;

namespace Privobex.Extensibility.Credentials;

/// <summary>
/// Credentials of the older kind, stored with a type name; they are converted to <see cref="SecureCredentials"/> in use.
/// </summary>
[Serializable]
public abstract class ResourceCredentials
{
    public static ResourceCredentials Create(string configurationXml)
    {
        ArgumentException.ThrowIfNullOrEmpty(configurationXml);
        return Persistence.DeserializeFromPersistedObjectXml(configurationXml) as ResourceCredentials
            ?? throw new InvalidOperationException("The configuration is not of a resource credential type.");
    }
    public static ResourceCredentials Create(Type type, string name, string? configurationXml)
    {
        ArgumentNullException.ThrowIfNull(type);
        var credentials = string.IsNullOrEmpty(configurationXml) ? (ResourceCredentials)Activator.CreateInstance(type)! : Create(configurationXml);
        credentials.Name = name;
        return credentials;
    }

    public string? Name { get; set; }

    /// <summary>
    /// The same credentials as <see cref="SecureCredentials"/>, or null when there is no such type.
    /// </summary>
    public virtual SecureCredentials? ToSecureCredentials() => null;
}
