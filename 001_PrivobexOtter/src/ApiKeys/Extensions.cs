/*
 * Extension methods let code holding only the base web API key ask about this application's
 * permissions. Each method downcasts the key to the derived ApiKey and reads one flag. Callers
 * therefore need no type checks of their own.
 */
using System.Web;
using Privobex.Web.Handlers;

#nullable enable

namespace Privobex.Otter.ApiKeys;

public static class Extensions
{
    /// <summary>
    /// A null key, or a key of the base type or any other subclass, fails the cast and yields
    /// false. Access is denied by default, so only a derived key with the flag set grants
    /// permission.
    /// </summary>
    public static bool CanViewInfrastructure(this Privobex.Web.Handlers.ApiKey? key)
    {
        return (key as ApiKey)?.CanViewInfrastructure ?? false;
    }
    public static bool CanUpdateInfrastructure(this Privobex.Web.Handlers.ApiKey? key)
    {
        return (key as ApiKey)?.CanUpdateInfrastructure ?? false;
    }
    public static bool CanTriggerJobs(this Privobex.Web.Handlers.ApiKey? key)
    {
        return (key as ApiKey)?.CanTriggerJobs ?? false;
    }
    public static bool CanViewJobStatuses(this Privobex.Web.Handlers.ApiKey? key)
    {
        return (key as ApiKey)?.CanViewJobStatuses ?? false;
    }

    public static bool AllowVariablesManagementApi(this Privobex.Web.Handlers.ApiKey? key)
    {
        return (key as ApiKey)?.AllowVariablesManagementApi ?? false;
    }
    public static bool AllowConfigurationManagementApi(this Privobex.Web.Handlers.ApiKey? key)
    {
        return (key as ApiKey)?.AllowConfigurationManagementApi ?? false;
    }
    public static bool AllowPackageContainerUsageApi(this Privobex.Web.Handlers.ApiKey? key)
    {
        return (key as ApiKey)?.AllowPackageContainerUsageApi ?? false;
    }
}
