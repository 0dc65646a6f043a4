/*
 * Adds seven persisted permission flags to the web handler API key, which gate infrastructure
 * viewing and updating, job triggering, job status viewing, and the variables, configuration and
 * package container APIs.
 */
using System.Security.Cryptography;
using Privobex.Serialization;
using Privobex.Web.Handlers;

#nullable enable

namespace Privobex.Otter.ApiKeys;

/// <summary>
/// Each flag carries Persistent so that it is saved along with the base key's own persisted data.
/// </summary>
[SlimSerializable]
public sealed class ApiKey : Privobex.Web.Handlers.ApiKey
{
    [Persistent]
    public bool CanViewInfrastructure { get; set; }
    [Persistent]
    public bool CanUpdateInfrastructure { get; set; }
    [Persistent]
    public bool CanTriggerJobs { get; set; }
    [Persistent]
    public bool CanViewJobStatuses { get; set; }
    [Persistent]
    public bool AllowVariablesManagementApi { get; set; }
    [Persistent]
    public bool AllowConfigurationManagementApi { get; set; }
    [Persistent]
    public bool AllowPackageContainerUsageApi { get; set; }
}
