/*
 * Provides the shared base for server pages, identified by the ServerName query-string argument.
 * Server info, packages and containers are each loaded lazily and at most once per page instance.
 * Packages and containers are looked up by the id of the loaded server. InitializeAsync rejects
 * the request when no server matches the name. The permission helpers grant a task when the user
 * holds it in any of the server's environments.
 */
using static Privobex.Otter.Data.DB.Outputs;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers;

internal abstract class ServerPageBase : OtterSimplePage, IScopedByEnvironments
{
    /// <summary>
    /// Packages and containers both read Server in their loaders, so using either one first
    /// triggers the server lookup.
    /// </summary>
    private readonly Lazy<Servers_GetServer> getServerInfo;
    private readonly Lazy<IList<ServerPackages_Extended>> getPackages;
    private readonly Lazy<IList<ServerContainers_Extended>> getContainers;

    public ServerPageBase()
    {

        // ServerName is read when Value is first used, not in the constructor, so the query-string
        // argument must already be bound by then.
        this.getServerInfo = new Lazy<Servers_GetServer>(() =>
        {
            var serverName = this.ServerName;
            return Otter.Data.DB.Servers_GetServer(Server_Name: serverName);
        });

        this.getPackages = new Lazy<IList<ServerPackages_Extended>>(() =>
        {
            return Otter.Data.DB.ServerPackages_GetPackages(Server_Id: this.Server.Server_Id);
        });


        this.getContainers = new Lazy<IList<ServerContainers_Extended>>(() =>
        {
            return Otter.Data.DB.ServerContainers_GetContainers(Server_Id: this.Server.Server_Id);
        });
    }

    /// <summary>
    /// Being sealed, this check cannot be bypassed by subclasses. It throws before base
    /// initialization when the lookup returns no row.
    /// </summary>
    protected sealed override Task InitializeAsync()
    {
        if (this.Server == null)
            throw new HttpArgumentException(nameof(ServerName), $"Server \"{this.ServerName}\" not found.");

        return base.InitializeAsync();
    }

    [QueryStringArgument]
    public string ServerName { get; set; }


    public IEnumerable<int> EnvironmentIds => this.ServerInfo.Environments_Slim.Select(e => e.Environment_Id);

    protected bool UserCanViewServer => WebUserContext.CanPerformTaskInAnyEnvironments(Privobex.Security.OtterSecuredTask.Servers_View, this.EnvironmentIds);
    protected bool UserCanManageServers => WebUserContext.CanPerformTaskInAnyEnvironments(Privobex.Security.OtterSecuredTask.Servers_Manage, this.EnvironmentIds);
    /// <summary>
    /// Remediation is allowed with ConfigurationPlans_Manage in any of the server's environments,
    /// or with Servers_Manage.
    /// </summary>
    protected bool UserCanRemediateServer => WebUserContext.CanPerformTaskInAnyEnvironments(Privobex.Security.OtterSecuredTask.ConfigurationPlans_Manage, this.EnvironmentIds) || this.UserCanManageServers;

    public Servers_GetServer ServerInfo => this.getServerInfo.Value;

    /// <summary>
    /// FirstOrDefault gives null for an unknown name, and InitializeAsync relies on that to reject
    /// the request.
    /// </summary>
    public Servers_Extended Server => this.ServerInfo.Servers_Extended.FirstOrDefault();
    public IList<ServerPackages_Extended> Packages => this.getPackages.Value;
    public IList<ServerContainers_Extended> Containers => this.getContainers.Value;
}
