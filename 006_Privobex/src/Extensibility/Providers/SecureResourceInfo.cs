#nullable enable
using System;
using Privobex.Extensibility.SecureResources;

namespace Privobex.Extensibility.Providers;

public sealed class SecureResourceInfo(int id, string name, int? applicationId, string? credentialName, string? configurationXml, SecureResourceType resourceType)
{
    /// <summary>
    /// Same rule as credentials: null for empty or unreadable XML, computed once on first read.
    /// </summary>
    private readonly Lazy<Type?> instanceType = new(() => CredentialsInfo.PersistedType(configurationXml));

    public int Id { get; } = id;
    public string Name { get; } = name;
    /// <summary>
    /// Null means the resource is not tied to an application and every context sees it.
    /// </summary>
    public int? ApplicationId { get; } = applicationId;
    public string? CredentialName { get; } = credentialName;
    public string? ConfigurationXml { get; } = configurationXml;
    public SecureResourceType ResourceType { get; } = resourceType;
    public Type? InstanceType => this.instanceType.Value;

}
