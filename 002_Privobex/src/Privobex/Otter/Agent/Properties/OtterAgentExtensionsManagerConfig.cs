/*
 * Supplies the extensions manager with its folder locations by forwarding both paths from the
 * hosted agent process.
 */
using Privobex.Extensibility;
using Privobex.Agents.Hosting;

namespace Privobex.Otter.Agent.Properties
{
    internal sealed class OtterAgentExtensionsManagerConfig : IExtensionsManagerHost
    {
        /// <summary>
        /// Evaluated on every access rather than cached at construction.
        /// </summary>
        public string ExtensionsPath => HostedAgentProcess.ExtensionsPath;
        public string ExtensionsTempPath => HostedAgentProcess.ExtensionsTempPath;
    }
}
