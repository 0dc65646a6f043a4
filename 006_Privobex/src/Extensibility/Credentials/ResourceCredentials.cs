#nullable enable
using System;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.Extensibility.Credentials;

/// <summary>
/// Credentials of the older kind, stored with a type name. Some also describe the resource they were for; converting them
/// splits them into secure credentials and a secure resource.
/// </summary>
[Serializable]
public abstract class ResourceCredentials : SecureCredentials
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
    /// The credentials part, or null when these credentials hold none.
    /// </summary>
    public virtual SecureCredentials? ToSecureCredentials() => this;
    /// <summary>
    /// The resource part, or null when these credentials describe no resource.
    /// </summary>
    public virtual SecureResource? ToSecureResource() => null;
}
