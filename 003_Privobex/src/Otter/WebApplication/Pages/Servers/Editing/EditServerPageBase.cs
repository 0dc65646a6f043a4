/*
 * Base class for the server editing pages. It looks up the server named by the optional ServerId
 * query argument at most once, on first use. It exposes that server's record and environments, the
 * latter also through IScopedByEnvironments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.DB.Outputs;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.HttpArgs;

namespace Privobex.Otter.WebApplication.Pages.Servers.Editing
{
    internal abstract class EditServerPageBase : OtterSimplePage, IScopedByEnvironments
    {
        private readonly Lazy<Servers_GetServer> getServer;

        public EditServerPageBase()
        {
            // Lazy defers the query until first access, so it sees ServerId as set after
            // construction. Later reads reuse the same result.
            this.getServer = new Lazy<Servers_GetServer>(() => DB.Servers_GetServer(this.ServerId, null));
        }

        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }

        public IList<Environments_Slim> ServerEnvironments => this.getServer.Value.Environments_Slim;
        
        /// <summary>
        /// FirstOrDefault yields null when the result holds no server row.
        /// </summary>
        protected Servers_Extended Server => this.getServer.Value.Servers_Extended.FirstOrDefault();

        IEnumerable<int> IScopedByEnvironments.EnvironmentIds => this.ServerEnvironments.Select(e => e.Environment_Id);
    }
}
