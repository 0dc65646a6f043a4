#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;

namespace Privobex.Extensibility.Providers;

/// <summary>
/// What the application tells the SDK about itself and its data; the application installs its implementation once with
/// <see cref="Initialize"/>.
/// </summary>
public abstract class PrivobexSdkConfig
{
    /// <summary>
    /// One process-wide instance, shared by every caller; the last Initialize call wins.
    /// </summary>
    private static PrivobexSdkConfig? current;

    /// <summary>
    /// Throws until Initialize has run; check IsInitialized where the SDK may be used without a
    /// host.
    /// </summary>
    public static PrivobexSdkConfig Current => current ?? throw new InvalidOperationException("The SDK has not been initialized.");
    public static bool IsInitialized => current != null;

    /// <summary>
    /// Null is rejected, so after this call Current never throws; a second call replaces the first
    /// config.
    /// </summary>
    public static void Initialize(PrivobexSdkConfig config) => current = config ?? throw new ArgumentNullException(nameof(config));

    public abstract string BaseUrl { get; }
    public abstract string ProductName { get; }
    public abstract Version ProductVersion { get; }
    public abstract Type SecuredTaskType { get; }
    public abstract string DefaultRaftName { get; }
    public abstract string CommonTempPath { get; }

    public abstract ITaskChecker GetCurrentTaskChecker();
    public abstract IUserDirectoryUser GetCurrentUser();
    public abstract string? GetConfigValue(string configKey);
    public abstract IEnumerable<EnvironmentInfo> GetEnvironments();
    public abstract IEnumerable<ServerRoleInfo> GetServerRoles();
    public abstract IEnumerable<ServerInfo> GetServers(bool includeInactive);
    public abstract IEnumerable<ServerInfo> GetServersInEnvironment(int environmentId);
    public abstract IEnumerable<ServerInfo> GetServersInRole(int roleId);
    public abstract IEnumerable<ApplicationInfo> GetApplications();
    public abstract IEnumerable<RaftItemInfo> GetRaftItems(RaftItemType type, object? context);
    public abstract RaftItemInfo? GetRaftItem(RaftItemType type, string itemId, object? context);
    public abstract IEnumerable<CredentialsInfo> GetCredentials();
    public abstract CredentialsInfo GetCredentialById(int id);
    public abstract IEnumerable<SecureResourceInfo> GetSecureResources();
    public abstract SecureResourceInfo GetSecureResourceById(int id);
    public abstract SecureResourceInfo? GetSecureResource(IResourceResolutionContext context, string name, SecureResourceType type);
    public abstract HttpClient CreateHttpClient();
    public abstract HttpClient CreateHttpClient(HttpClientCreationOptions? options);

    /// <summary>
    /// The credentials <paramref name="context"/> can see: unscoped ones and those of its environment.
    /// </summary>
    public IEnumerable<CredentialsInfo> GetCredentials(ICredentialResolutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Null EnvironmentId means unscoped and visible everywhere; a scoped credential matches
        // only the context's exact environment id, and parent environments are not searched. The
        // filter runs when the result is enumerated.
        return this.GetCredentials().Where(c => c.EnvironmentId == null || c.EnvironmentId == context.EnvironmentId);
    }
    /// <summary>
    /// The resources <paramref name="context"/> can see: unscoped ones and those of its application.
    /// </summary>
    public IEnumerable<SecureResourceInfo> GetSecureResources(IResourceResolutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Same rule for applications: a null ApplicationId is visible to every context, otherwise
        // the ids must be equal. The Where is deferred, so filtering happens on enumeration.
        return this.GetSecureResources().Where(r => r.ApplicationId == null || r.ApplicationId == context.ApplicationId);
    }
}
