/*
 * Exposes a script function, AcquiredServers, that returns the names of the servers currently
 * acquired for one role, as recorded by the process-wide resource pool manager.
 */
using System.Collections;
using System.ComponentModel;
using System.Linq;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Otter.Execution.ResourcePools;

namespace Privobex.Otter.Extensibility.VariableFunctions.Servers
{
    [Tag("servers")]
    [ScriptAlias("AcquiredServers")]
    [Description("list of all of the servers acquired for a specified role")]
    public sealed class AcquiredServersVariableFunction : VectorVariableFunction
    {
        /// <summary>
        /// Bound from the function's first positional argument (index 0).
        /// </summary>
        [VariableFunctionParameter(0)]
        [Description("The name of the server role.")]
        [DisplayName("roleName")]
        public string Role { get; set; }

        /// <summary>
        /// The Select projection runs only when the vector is enumerated, and each acquisition
        /// becomes its Name, so scripts get strings rather than server objects.
        /// </summary>
        protected override IEnumerable EvaluateVector(IVariableFunctionContext context) =>
            ResourcePoolManager.Instance.GetAcquisitionsForRole(this.Role)
                .Select(s => s.Name);
    }
}
