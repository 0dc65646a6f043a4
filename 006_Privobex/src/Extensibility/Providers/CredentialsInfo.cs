#nullable enable
using System;
using Privobex.Serialization;

namespace Privobex.Extensibility.Providers;

/// <summary>
/// Stored credentials as the application lists them.
/// </summary>
public sealed class CredentialsInfo(int id, string? legacyResourceCredentialTypeName, string name, string? configurationXml, int? environmentId)
{
    /// <summary>
    /// Lazy, so the XML is deserialized only when InstanceType is first read, and at most once.
    /// </summary>
    private readonly Lazy<Type?> instanceType = new(() => PersistedType(configurationXml));

    public int Id { get; } = id;
    public string? LegacyResourceCredentialTypeName { get; } = legacyResourceCredentialTypeName;
    public string Name { get; } = name;
    /// <summary>
    /// The name with the legacy type name in front ("Type::Name") for legacy credentials.
    /// </summary>
    public string QualifiedName => string.IsNullOrEmpty(this.LegacyResourceCredentialTypeName) ? this.Name : this.LegacyResourceCredentialTypeName + "::" + this.Name;
    public string? ConfigurationXml { get; } = configurationXml;
    public int? EnvironmentId { get; } = environmentId;
    public Type? InstanceType => this.instanceType.Value;

    /// <summary>
    /// Null for empty XML or when deserialization throws; every exception is caught, so one
    /// unreadable record gives a null type instead of an exception.
    /// </summary>
    internal static Type? PersistedType(string? configurationXml)
    {
        try
        {
            return string.IsNullOrEmpty(configurationXml) ? null : Persistence.DeserializeFromPersistedObjectXml(configurationXml).GetType();
        }
        catch
        {
            return null;
        }
    }
}
