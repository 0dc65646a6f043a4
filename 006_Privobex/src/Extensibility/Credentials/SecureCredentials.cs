#nullable enable
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.Documentation;
using Privobex.Extensibility.Providers;
using Privobex.Serialization;

namespace Privobex.Extensibility.Credentials;

/// <summary>
/// Credentials stored by name; the stored configuration is this object's persistent properties.
/// </summary>
[Serializable]
public abstract class SecureCredentials
{
    /// <summary>
    /// Finds the credentials named <paramref name="name"/> that <paramref name="context"/> can see (environment-scoped ones
    /// win over unscoped ones); null when there are none.
    /// </summary>
    public static SecureCredentials? TryCreate(string? name, ICredentialResolutionContext? context)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        var info = PrivobexSdkConfig.Current.GetCredentials(context ?? CredentialResolutionContext.None)
            .Where(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(c.QualifiedName, name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(c => c.EnvironmentId.HasValue)
            .FirstOrDefault();

        if (info == null || string.IsNullOrEmpty(info.ConfigurationXml))
            return null;

        return Persistence.DeserializeFromPersistedObjectXml(info.ConfigurationXml) as SecureCredentials;
    }

    public virtual RichDescription GetDescription() => new(this.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.GetType().Name);
}
