/*
 * Returns a server previously acquired from a role's resource pool back to that pool. ExecuteAsync
 * hands the server name, the optional role and the execution context to the shared
 * ResourcePoolManager. With verbose logging on, it records the pool's acquisitions before and
 * after the release.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Otter.Execution.ResourcePools;
using Privobex.Web;

namespace Privobex.Otter.Extensibility.Operations.Servers
{
    [DisplayName("Release Server")]
    [Description("Releases a server from a resource pool if acquired previously in the execution.")]
    [DefaultProperty(nameof(ServerName))]
    [ScriptAlias("Release-Server")]
    [Tag("servers")]
    [Example(@"
# releases a server acquired earlier in a plan
Acquire-Server( 
   Role: build-servers,
   ServerName => $AcquiredServerName
);

# ...

Release-Server( 
   Role: build-servers,
   Server: $AcquiredServerName
);
")]
    public sealed class ReleaseServerOperation : ExecuteOperation
    {
        [Required]
        [ScriptAlias("Server")]
        [DisplayName("Server name")]
        public string ServerName { get; set; }

        /// <summary>
        /// Optional; the editor shows "global" when no role is given, and the value is passed to
        /// the manager unchanged, possibly null.
        /// </summary>
        [ScriptAlias("Role")]
        [DisplayName("Server role")]
        [PlaceholderText("global")]
        [SuggestableValue(typeof(ServerRoleNameSuggestionProvider))]
        public string RoleName { get; set; }
        [Category("Advanced")]
        [ScriptAlias("Verbose")]
        [DisplayName("Log verbose")]
        public bool LogVerbose { get; set; }

        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            this.LogInformation($"Releasing server '{this.ServerName}'...");
            if (this.LogVerbose)
            {
                this.LogDebug("Before release...");
                ResourcePoolManager.Instance.LogAcquisitions(this);
            }
            try
            {
                // A ServerReleaseException is only logged as an error, so the operation still logs
                // "Server released." and completes; any other exception propagates to the caller.
                ResourcePoolManager.Instance.ReleaseServer(this.ServerName, this.RoleName, context);
            }
            catch (ServerReleaseException ex)
            {
                this.LogError(ex.Message);
            }
            finally
            {
                // Because this runs in finally, the after-release listing is logged even when the
                // release throws an exception that is not caught here.
                if (this.LogVerbose)
                {
                    this.LogDebug("After release...");
                    ResourcePoolManager.Instance.LogAcquisitions(this);
                }
            }
            this.LogInformation("Server released.");
            // The release runs synchronously, so an already completed task is returned instead of
            // awaiting anything.
            return Complete;
        }
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
               new RichDescription("Release Server ", new Hilite(config[nameof(ServerName)]))
            );
        }
    }
}
