/*
 * Acquires a server from the resource pool of a server role and returns its name through an output
 * variable, so later statements can target that server. ExecuteAsync asks the shared
 * ResourcePoolManager instance for a server and awaits its answer. With verbose logging on, it
 * records the pool's acquisitions before and after the request.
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
    [DisplayName("Acquire Server")]
    [Description("Acquires a server from a resource pool defined by a server role.")]
    [ScriptAlias("Acquire-Server")]
    [Tag("servers")]
    [Example(@"
# acquires a server associated with the build-servers role
Acquire-Server( 
   Role: build-servers,
   ServerName => $AcquiredServerName
);

for server $AcquiredServerName
{
    Log-Information Acquired server: $ServerName;
}
")]
    public sealed class AcquireServerOperation : ExecuteOperation
    {
        [ScriptAlias("Role")]
        [DisplayName("Server role")]
        [SuggestableValue(typeof(ServerRoleNameSuggestionProvider))]
        [Description("A server role that defines the list of servers to be used as the source of the pool.")]
        public string Role { get; set; }
        [Output]
        [ScriptAlias("ServerName")]
        [DisplayName("Server name output")]
        [DefaultValue("$AcquiredServerName")]
        public string ServerName { get; set; }

        [Category("Advanced")]
        [ScriptAlias("Verbose")]
        [DisplayName("Log verbose")]
        public bool LogVerbose { get; set; }

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            this.LogInformation("Acquiring server...");
            if (this.LogVerbose)
            {
                this.LogDebug("Before acquisition...");
                ResourcePoolManager.Instance.LogAcquisitions(this);
            }
            // ConfigureAwait(false) lets the continuation run on any thread; of the returned
            // information only its Name is kept.
            var info = await ResourcePoolManager.Instance.AcquireServerAsync(this.Role, context).ConfigureAwait(false);
            if(this.LogVerbose)
            {
                this.LogDebug("After acquisition...");
                ResourcePoolManager.Instance.LogAcquisitions(this);
            }
            this.LogDebug("Setting " + ServerName + " output variable...");
            // The acquired name reaches the plan only through this output property, which is
            // assigned after the awaited acquisition returns; if that call throws, the output
            // stays unassigned.
            this.ServerName = info.Name;
            this.LogInformation("Server '" + info.Name + "' acquired.");
        }
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            // The second line shows the configured Role value, looked up by property name so the
            // lookup stays in step if the property is renamed.
            return new ExtendedRichDescription(
                new RichDescription("Acquire Server"),
                new RichDescription("from ", new Hilite(config[nameof(Role)]))
            );
        }
    }
}
