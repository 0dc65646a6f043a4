#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Providers;
using Privobex.Serialization;

namespace Privobex.Extensibility.SecureResources;

/// <summary>
/// A named outside resource (a server, a repository...) with the name of the credentials it is accessed with.
/// </summary>
[Serializable]
public abstract class SecureResource
{
    public string? CredentialName { get; set; }
    /// <summary>
    /// The credential types this resource can be accessed with.
    /// </summary>
    public virtual IReadOnlyList<Type> CompatibleCredentials => [typeof(SecureCredentials)];

    public static SecureResource? TryCreate(string? name, IResourceResolutionContext? context) => TryCreate(SecureResourceType.General, name, context);
    /// <summary>
    /// Finds the resource named <paramref name="name"/>; null when there is none or it is not of <paramref name="type"/>
    /// (<see cref="SecureResourceType.General"/> and <see cref="SecureResourceType.Credentials"/> take any type).
    /// </summary>
    public static SecureResource? TryCreate(SecureResourceType type, string? name, IResourceResolutionContext? context)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        var info = PrivobexSdkConfig.Current.GetSecureResource(context ?? ResourceResolutionContext.None, name, type);
        if (info == null || string.IsNullOrEmpty(info.ConfigurationXml))
            return null;
        if (type is not SecureResourceType.General and not SecureResourceType.Credentials && info.ResourceType != type)
            return null;

        var resource = Persistence.DeserializeFromPersistedObjectXml(info.ConfigurationXml) as SecureResource;
        if (resource != null)
            resource.CredentialName = info.CredentialName;

        return resource;
    }

    /// <summary>
    /// The credentials named by <see cref="CredentialName"/>; null when there is no name or no such credentials.
    /// </summary>
    public virtual SecureCredentials? GetCredentials(ICredentialResolutionContext context) => SecureCredentials.TryCreate(this.CredentialName, context);
}
