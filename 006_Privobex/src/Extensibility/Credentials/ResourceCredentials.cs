#nullable enable
using System;
using System.Linq;
using Privobex.Extensibility.Providers;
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
    /// <summary>
    /// The stored legacy credentials of type <paramref name="typeName"/> named <paramref name="name"/> in the environment
    /// (null: not environment-specific), or null when there are none.
    /// </summary>
    public static ResourceCredentials? Create(string? typeName, string name, int? environmentId)
    {
        var info = PrivobexSdkConfig.Current.GetCredentials().FirstOrDefault(c =>
            string.Equals(c.LegacyResourceCredentialTypeName, typeName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
            && c.EnvironmentId == environmentId);
        if (info == null || string.IsNullOrEmpty(info.ConfigurationXml))
            return null;

        var credentials = Persistence.DeserializeFromPersistedObjectXml(info.ConfigurationXml) as ResourceCredentials;
        if (credentials != null)
            credentials.Name = info.Name;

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
