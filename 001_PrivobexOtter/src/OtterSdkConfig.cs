/*
 * Connects Otter to the Privobex SDK by registering a Config subclass that answers SDK queries
 * from the Otter database, the current HTTP request and the default raft. Initialize must run
 * before any HTTP client is created: it stores the client factory that CreateHttpClientInternal
 * depends on, then hands a new Config to PrivobexSdkConfig.Initialize. Later calls to Initialize
 * return early. Most lookups read rows through DB helpers and map each row to an SDK info record.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Runtime.Caching;
using Privobex.Configuration;
using Privobex.Data;
using Privobex.Extensibility.Providers;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Rafts;
using Privobex.Security;
using Privobex.Web;
using static Privobex.SDK;

namespace Privobex.Otter;

public static class OtterSdkConfig
{
    /// <summary>
    /// Set only after both assignments, so once a call completes, later calls change neither the
    /// factory nor the SDK configuration.
    /// </summary>
    private static bool initialized;
    /// <summary>
    /// Null until Initialize runs; the null-forgiving uses below mean creating a client before then
    /// throws NullReferenceException.
    /// </summary>
    private static IHttpClientFactory? httpClientFactory;

    public static void Initialize(IHttpClientFactory httpClientFactory)
    {
        if (initialized)
            return;

        OtterSdkConfig.httpClientFactory = httpClientFactory;
        // The factory is stored first, so the Config has a factory to create clients from as soon
        // as the SDK receives it.
        PrivobexSdkConfig.Initialize(new Config());

        initialized = true;
    }

    private static HttpClient CreateHttpClientInternal(HttpClientCreationOptions? options)
    {
        // A null options object or a false flag selects the factory's default client; only an
        // explicit true selects the client registered as "no-cert-check".
        var client = options?.IgnoreServerCertificateErrors == true
            ? httpClientFactory!.CreateClient("no-cert-check")
            : httpClientFactory!.CreateClient();

        // clear to get rid of the User-Agent added by Microsoft.Extensions.Http.
        client.DefaultRequestHeaders.UserAgent.Clear();
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(PrivobexLib.ApplicationName, PrivobexLib.ApplicationVersion.ToString()));
        // The second value is a comment, so the header reads as the application name and version
        // followed by the OS version in parentheses.
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue($"({Environment.OSVersion})"));

        return client;
    }

    public sealed class Config : PrivobexSdkConfig
    {
        /// <summary>
        /// Key in the current request's Items where GetCurrentUser looks for the signed-in user.
        /// </summary>
        public const string UserKey = "OtterUserInfo";

        public override string BaseUrl
        {
            get
            {
                // When DatabaseMan.DatabaseUninclused is true the configured URL is not read, so
                // the URL always comes from the request or falls back to "/".
                var baseUrl = DatabaseMan.DatabaseUninclused ? "" : OtterConfig.Web.BaseUrl;

                if (string.IsNullOrEmpty(baseUrl))
                {
                    var request = AhHttpContext.Current?.Request;
                    if (request != null)
                    {
                        var url = request.Url;
                        var forwardedHost = request.Headers["X-Forwarded-Host"];
                        // Proxy headers win over the request's own values, and each of host,
                        // scheme and port falls back on its own; a forwarded port of 8443 keeps
                        // ":8443" in the URL.
                        var forwardedPort = AH.ParseInt(request.Headers["X-Forwarded-Port"]);
                        var forwardedProto = request.Headers["X-Forwarded-Proto"];

                        var host = AH.CoalesceString(forwardedHost, url.Host);
                        var scheme = AH.CoalesceString(forwardedProto, url.Scheme);
                        var port = forwardedPort ?? url.Port;

                        var builder = new UriBuilder(scheme, host, port);
                        if (builder.Uri.IsDefaultPort)
                            builder.Port = -1; // ensures that the port is an empty string when it's the default port

                        baseUrl = builder.ToString();
                        if (!baseUrl.EndsWith("/"))
                            baseUrl += "/";
                    }
                    else
                    {
                        // With no configured URL and no current request, the result is the
                        // relative root "/".
                        baseUrl = "/";
                    }
                }
                else
                {
                    baseUrl = baseUrl.TrimEnd('/') + "/";
                }

                return baseUrl;
            }
        }
        public override string ProductName => "Otter";
        /// <summary>
        /// The version comes from the assembly that defines Factory.
        /// </summary>
        public override Version ProductVersion => typeof(Factory).Assembly.GetName().Version!;
        public override Type SecuredTaskType => typeof(OtterSecuredTask);
        public override string DefaultRaftName => "Default";
        public override string CommonTempPath => OtterConfig.Execution.DefaultWorkingDirectory;

        public override ITaskChecker GetCurrentTaskChecker() => new Web.Security.TaskChecker();

        public override IUserDirectoryUser GetCurrentUser()
        {
            try
            {
                // A missing context, missing Items, a missing entry or a value that is not a user
                // all resolve to the anonymous user.
                return AhHttpContext.Current?.Items?[UserKey] as IUserDirectoryUser ?? UserDirectory.AnonymousUser;
            }
            catch (ObjectDisposedException)
            {
                // A disposed context yields null despite the non-null return type, so callers must
                // handle null.
                return null!;
            }
        }

        /// <summary>
        /// Loads every configuration row and returns the first whose key matches ignoring case, or
        /// null when none matches.
        /// </summary>
        public override string? GetConfigValue(string configKey) => DB.Configuration_GetConfiguration().FirstOrDefault(c => c.Key_Name.Equals(configKey, StringComparison.OrdinalIgnoreCase))?.Value_Text;
        /// <summary>
        /// A null parent environment is reported as 0.
        /// </summary>
        public override IEnumerable<EnvironmentInfo> GetEnvironments() => DB.Environments_GetEnvironments().Select(e => new EnvironmentInfo(e.Environment_Id, e.Environment_Name, e.Parent_Environment_Id.GetValueOrDefault()));
        public override IEnumerable<ServerRoleInfo> GetServerRoles() => DB.ServerRoles_GetServerRolesSlim().Select(r => new ServerRoleInfo(r.ServerRole_Id, r.ServerRole_Name));
        public override IEnumerable<ServerInfo> GetServers(bool includeInactive) => DB.Servers_GetServersSlim((YNIndicator)includeInactive).Select(s => new ServerInfo(s.Server_Id, s.Server_Name, s.Active_Indicator));
        public override IEnumerable<ServerInfo> GetServersInEnvironment(int environmentId) => DB.Servers_SearchServers(In_Environment_Id: environmentId).Servers_Extended.Select(s => new ServerInfo(s.Server_Id, s.Server_Name, s.Active_Indicator));
        public override IEnumerable<ServerInfo> GetServersInRole(int roleId)
        {
            // The context serves both queries; the collection expression at the end materializes
            // the servers before the context is disposed, whereas a lazy Select would run after
            // disposal.
            using (var db = new DB.Context())
            {
                var role = db.ServerRoles_GetServerRole(roleId);
                // An unknown role id yields an empty list instead of an error.
                if (role == null)
                    return [];

                return [.. db.Servers_GetServersByRoleName(role.ServerRole_Name).Select(s => new ServerInfo(s.Server_Id, s.Server_Name, s.Active_Indicator))];
            }
        }
        /// <summary>
        /// Always empty; no applications are reported.
        /// </summary>
        public override IEnumerable<ApplicationInfo> GetApplications() => [];
        /// <summary>
        /// Lazy iterator over the default raft only; context is ignored and each item's text is
        /// read as the caller enumerates.
        /// </summary>
        public override IEnumerable<RaftItemInfo> GetRaftItems(RaftItemType type, object? context)
        {
            foreach (var i in Rafts.RaftItems.GetItems(RaftId.DefaultRaftId, type))
            {
                var id = i.RaftItemId;
                yield return new RaftItemInfo(id.ToString(), id.ToScopedString(), id.ItemType, i.Item.ReadAllText());
            }
        }
        public override RaftItemInfo? GetRaftItem(RaftItemType type, string itemId, object? context)
        {
            // An id that cannot be parsed for this type, or an item that does not exist, returns
            // null rather than throwing.
            var id = RaftItemId.TryParse(type, itemId);
            if (id == null)
                return null;

            var i = Rafts.RaftItems.GetItem(id);
            if (!i.Exists)
            {
                return null;
            }

            return new RaftItemInfo(id.ToString(), id.ToScopedString(), id.ItemType, i.Item.ReadAllText());
        }

        public override IEnumerable<CredentialsInfo> GetCredentials() => DB.Credentials_GetCredentials().Select(GetCredentialsInfo);
        public override IEnumerable<SecureResourceInfo> GetSecureResources() => DB.SecureResources_GetSecureResources().Select(GetResourceInfo);
        /// <summary>
        /// Only the name is compared, ignoring case; the type argument plays no part in the match.
        /// </summary>
        public override SecureResourceInfo? GetSecureResource(IResourceResolutionContext context, string name, SecureResourceType type) => GetSecureResources(context).FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        private static CredentialsInfo GetCredentialsInfo(Credentials_Extended c) => new(c.Credential_Id, c.LegacyResourceCredentialType_Name, c.Credential_Name, c.Configuration_Xml, c.Environment_Id);
        private static SecureResourceInfo GetResourceInfo(SecureResources s) => new(s.SecureResource_Id, s.SecureResource_Name, null, s.Credential_Name, s.Configuration_Xml, s.ResourceType);
        /// <summary>
        /// A missing id throws ArgumentOutOfRangeException rather than returning null;
        /// GetSecureResourceById does the same.
        /// </summary>
        public override CredentialsInfo GetCredentialById(int id) => GetCredentialsInfo(DB.Credentials_GetCredential(id) ?? throw new ArgumentOutOfRangeException($"Credential (ID={id}) does not exist.", nameof(id)));
        public override SecureResourceInfo GetSecureResourceById(int id) => GetResourceInfo(DB.SecureResources_GetSecureResource(id) ?? throw new ArgumentOutOfRangeException($"Resource (ID={id}) does not exist.", nameof(id)));

        /// <summary>
        /// Without options the factory's default client is used.
        /// </summary>
        public override HttpClient CreateHttpClient() => CreateHttpClient(null);
        public override HttpClient CreateHttpClient(HttpClientCreationOptions? options) => CreateHttpClientInternal(options);
    }
}
