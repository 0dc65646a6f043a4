/*
 * Backs a server file browser with JSON listings. ValidatePrivileges admits users who can view
 * servers globally or in any environment. ProcessRequestAsync then narrows the check to the
 * environments that contain the requested server before connecting through an agent. At the root
 * path it lists the server's drives when the agent offers remote method calls, and otherwise lists
 * the directory through file operations. The nested ServerListHandler supplies the server choices.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.IO;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using static Privobex.Otter.Data.DB;

namespace Privobex.Otter.WebApplication.SimpleHandlers;

[CanonicalUrl("/_h/file-browser")]
internal sealed class FileBrowserHandler : SimpleAsyncHandler, Security.IPrivilegesValidator
{
    protected override string? ResponseContentType => "application/json";

    /// <summary>
    /// Returns a stream listing files at a given path and server.
    /// </summary>
    /// <param name="context">A standard <see cref="AhHttpContext"/> object that represents the current HTTP request.</param>
    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        // An absent path, and further down a blank one, are both treated as the root "/".
        var path = AH.CoalesceString(context.Request.Form["path"], "/");
        int? serverId = AH.ParseInt(context.Request.Form["serverId"]);
        if (!serverId.HasValue)
            throw new InvalidOperationException("ServerId parameter is not a valid integer.");

        // validate the user has access to view servers in the environment(s) containing the server
        var serverEnvironments = Environments_GetEnvironmentsForContext(serverId).Select(e => e.Environment_Id);
        // The broad gate in ValidatePrivileges is not enough here: a user allowed only in some
        // environments must hold Servers_View in one that contains this server.
        if (!WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Servers_View, serverEnvironments))
            throw new SecuredTaskDeniedException(OtterSecuredTask.Servers_View, WebUserContext.UserInfo.Name);

        var includeFiles = string.Equals(context.Request.Form["files"], "true", StringComparison.OrdinalIgnoreCase);

        // An empty set of extended rows means the server id is unknown.
        var server = (await Servers_GetServerAsync(serverId)).Servers_Extended.FirstOrDefault() ?? throw new InvalidOperationException($"Server (ID={serverId}) was not found.");

        if (string.IsNullOrWhiteSpace(path))
            path = "/";

        // The agent is disposed when the request ends, after both the drive listing and the
        // directory listing have used it.
        using var agent = OtterAgent.Create(server);
        var fileOps = agent.GetService<IFileOperationsExecuter>();


        object? listing = null;

        if (path == "/")
        {
            // When the agent offers no remote method executer, listing stays null and the root
            // falls through to the ordinary directory listing below.
            var remoteMethodExecuter = agent.TryGetService<IRemoteMethodExecuter>();
            if (remoteMethodExecuter != null)
            {
                // DriveInfo.GetDrives is invoked through the executer, so the names are the agent
                // server's drives. Each drive is reported as a directory.
                var drives = await RemoteMethodExecuter.InvokeFuncAsync(remoteMethodExecuter, System.IO.DriveInfo.GetDrives);
                listing = drives.Select(e => new { value = e.Name, text = e.Name, dir = true });
            }
        }

        if (listing == null)
        {
            var items = await fileOps.GetFileSystemInfosAsync(path, MaskingContext.Default);
            // Directories are always kept, and files only when the form's files flag is "true".
            // value holds the short name and text the full name, and cls marks files as "file" and
            // everything else as "default".
            listing = items
                .Where(e => includeFiles || e is SlimDirectoryInfo)
                .Select(e => new
                {
                    value = e.Name,
                    text = e.FullName,
                    dir = e is SlimDirectoryInfo,
                    cls = e is SlimFileInfo ? "file" : "default"
                });
        }

        JsonSerializer.CreateDefault().Serialize(context.Response.Output, listing);
    }

    /// <summary>
    /// Runs as a coarse gate before the request. A global Servers_View grant passes at once;
    /// otherwise holding the task in any environment is enough, and failing both denies the
    /// request.
    /// </summary>
    public void ValidatePrivileges()
    {
        if (WebUserContext.CanPerformTask(OtterSecuredTask.Servers_View))
            return;

        var allEnvironments = Environments_GetEnvironments().Select(e => e.Environment_Id);
        if (WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Servers_View, allEnvironments))
            return;

        throw new SecuredTaskDeniedException(OtterSecuredTask.Servers_View, WebUserContext.UserInfo.Name);
    }

    /// <summary>
    /// Returns a list of servers for file browsing
    /// </summary>
    [CanonicalUrl("/_h/file-browser/servers")]
    [SecuredTaskRequired(OtterSecuredTask.Servers_Manage)]
    internal sealed class ServerListHandler : SimpleAsyncHandler
    {
        protected override string? ResponseContentType => "application/json";

        /// <summary>
        /// Returns a json array containing value and text properties for each server.
        /// </summary>
        /// <param name="context">A standard <see cref="AhHttpContext"/> object that represents the current HTTP request.</param>
        protected override async Task ProcessRequestAsync(AhHttpContext context)
        {
            // Each server becomes a pair: its id as value and its name as text.
            var servers = from s in await Servers_GetServersAsync()
                select new
                {
                    value = s.Server_Id,
                    text = s.Server_Name
                };

            JsonSerializer.CreateDefault().Serialize(context.Response.Output, servers);
        }
    }
}
